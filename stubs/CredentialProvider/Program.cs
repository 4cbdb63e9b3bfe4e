// STAND-IN for the Windows credential provider, the other program that talks to the service's pipe
// and isn't here. It connects to the pipe "VelvaBex", sends each argument as one line and prints
// each reply line. After a LoginActivateRequest reply it does what the credential provider does
// with it: it stores the returned client id and secret, already protected, as TWClientID and
// TWSecret, and TWRegistrationStatus "true", under the settings key that the service reads.
using Microsoft.Win32;
using System;
using System.IO;
using System.IO.Pipes;
using VelvaBex.Util;

namespace CredentialProvider
{
    static class Program
    {
        static void Main(string[] args)
        {
            using (var pipe = new NamedPipeClientStream(".", "VelvaBex", PipeDirection.InOut))
            {
                pipe.Connect(5000);
                var writer = new StreamWriter(pipe) { AutoFlush = true };
                var reader = new StreamReader(pipe);
                foreach (string request in args)
                {
                    writer.WriteLine(request);
                    string reply = reader.ReadLine();
                    Console.WriteLine(reply);
                    // "<protected client id>,<protected secret>,<machineId>,<machineUserId>,<state>"
                    string[] parts = (reply ?? "").Split(',');
                    if (request.StartsWith("LoginActivateRequest,") && parts.Length == 5 && !reply.StartsWith("Error"))
                    {
                        using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                        using (RegistryKey settings = hklm.CreateSubKey(CustomTWCPInstaller.SETTINGS_KEY))
                        {
                            settings.SetValue("TWClientID", parts[0]);
                            settings.SetValue("TWSecret", parts[1]);
                            settings.SetValue("TWRegistrationStatus", "true");
                        }
                    }
                }
            }
        }
    }
}
