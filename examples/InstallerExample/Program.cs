/*
 * Runs one installer job chosen by the first command-line argument, passing a logger that prints
 * each line to the console. Install copies the provider files and then adds the registry settings.
 * Uninstall deletes the files and then removes the settings. Check prints the installer's status,
 * and settings saves the given values. A known job returns 0; anything else prints the usage text
 * and returns 1.
 */
using BriroRio.Installation;
using System;

namespace InstallerExample
{
    /// <summary>
    /// Runs one job of CredentialProviderInstaller:
    ///   install &lt;dir64&gt; &lt;dir32&gt; &lt;system64Folder&gt; &lt;system32Folder&gt;
    ///   check
    ///   settings &lt;serverUrl&gt; &lt;clientId&gt; &lt;secret&gt; &lt;version&gt;
    ///   uninstall &lt;system64Folder&gt; &lt;system32Folder&gt;
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            var installer = new CredentialProviderInstaller();
            Func<string, bool> log = line => { Console.WriteLine(line); return true; };
            // With no arguments the empty string matches no case, so the default branch prints the
            // usage and returns 1.
            switch (args.Length > 0 ? args[0] : "")
            {
                case "install":
                    // The arguments are the 64-bit source, 32-bit source, 64-bit system folder and
                    // 32-bit system folder, in that order; the installer test passes them the same
                    // way and finds each DLL in its matching system folder.
                    installer.CopyFiles(args[1], args[2], args[3], args[4], log);
                    installer.AddRegistrySettings(true, log);
                    return 0;
                case "check":
                    // After an install this prints "OK", as InstallerTests expects.
                    Console.WriteLine(installer.TextSettingsExistance());
                    Console.WriteLine("Registered: " + installer.Registered());
                    Console.WriteLine("Enabled: " + installer.Enabled());
                    return 0;
                case "settings":
                    // Every string is protected on saving: "" stands for a value not known yet.
                    installer.SaveObroMexSettings(new CredentialProviderInstaller.CredentialProviderSettings
                    {
                        TWServerUrl = args[1],
                        TWClientID = args[2],
                        TWSecret = args[3],
                        TWVersion = args[4],
                        MachineID = "",
                        MachineUserID = ""
                    }, log);
                    return 0;
                case "uninstall":
                    installer.DeleteFiles(args[1], args[2], log);
                    installer.RemoveRegistrySettings(log);
                    return 0;
                default:
                    Console.WriteLine("usage: install <dir64> <dir32> <system64Folder> <system32Folder> | check | settings <serverUrl> <clientId> <secret> <version> | uninstall <system64Folder> <system32Folder>");
                    return 1;
            }
        }
    }
}
