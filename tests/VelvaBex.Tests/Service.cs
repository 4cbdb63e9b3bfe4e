using BriroRio.Installation;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using Xunit;

// The tests share one pipe server, one registry and one ini file: run them one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VelvaBex.Tests
{
    /// <summary>
    /// The service as the program joins it: ObroMexServiceHost.PreStart opens the pipe "VelvaBex".
    /// </summary>
    internal static class Service
    {
        public const string IniPath = @"C:\\tini\\obromex.ini";

        static Service()
        {
            new ObroMexServiceHost().PreStart();
        }

        /// <summary>
        /// Sends each request as one line on one connection and reads one reply line for each.
        /// The server serves one connection at a time: a connection made while it closes the last
        /// one is reset before it is read, and is made again.
        /// </summary>
        public static string[] Send(params string[] requests)
        {
            for (int attempt = 1; ; attempt++)
            {
                using (var client = new NamedPipeClientStream(".", "VelvaBex", PipeDirection.InOut))
                {
                    client.Connect(5000);
                    var writer = new StreamWriter(client) { AutoFlush = true };
                    var reader = new StreamReader(client);
                    string first;
                    try
                    {
                        writer.WriteLine(requests[0]);
                        first = reader.ReadLine();
                    }
                    catch (IOException) when (attempt < 10)
                    {
                        Thread.Sleep(100);
                        continue;
                    }
                    return new[] { first }.Concat(requests.Skip(1).Select(request =>
                    {
                        writer.WriteLine(request);
                        return reader.ReadLine();
                    })).ToArray();
                }
            }
        }

        public static void SaveSettings(string serverUrl, string clientId, string secret, bool registered)
        {
            new CredentialProviderInstaller().SaveObroMexSettings(new CredentialProviderInstaller.CredentialProviderSettings
            {
                TWServerUrl = serverUrl,
                TWClientID = clientId,
                TWSecret = secret,
                MachineID = "",
                MachineUserID = "",
                TWRegistrationStatus = registered,
                TWVersion = "1.0"
            });
        }
    }
}
