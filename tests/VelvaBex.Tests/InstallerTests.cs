/*
 * Exercises CredentialProviderInstaller against the machine's registry and fresh temporary
 * folders. The shared Install helper clears the provider's keys, writes marker DLLs, copies them
 * and adds the registry settings. The tests then check the copies, the status methods,
 * uninstalling, and how saved settings read back through both CredentialProviderInstaller and
 * CustomTWCPInstaller. The last test inspects ObromexServiceInstaller's child installers and calls
 * its protected OnAfterInstall by reflection.
 */
using BriroRio.Installation;
using Microsoft.Win32;
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using VelvaBex.Util;
using Xunit;

namespace VelvaBex.Tests
{
    /// <summary>
    /// The credential-provider installer's jobs, with kernel32's WOW64 calls from the library in
    /// stubs/kernel32 (LD_PRELOAD) and Mono's ClassesRoot linked to HKLM\SOFTWARE\Classes, and the
    /// service's installer.
    /// </summary>
    public class InstallerTests
    {
        /// <summary>
        /// Discards every line and answers true.
        /// </summary>
        static readonly Func<string, bool> Log = line => true;

        /// <summary>
        /// Makes the provider's DLLs in two source folders and installs them into two others, on
        /// a registry without the provider's keys.
        /// </summary>
        static string[] Install(CredentialProviderInstaller installer)
        {
            // Clearing the keys first keeps keys left by an earlier run from being present when
            // this install begins.
            installer.RemoveRegistrySettings(Log);
            // A new GUID folder on each call (format "N", 32 hex digits, no hyphens) keeps
            // repeated or concurrent tests from sharing files.
            string root = Path.Combine(Path.GetTempPath(), "velvabex-cp-" + Guid.NewGuid().ToString("N"));
            string[] folders = { root + "/src64", root + "/src32", root + "/sys64", root + "/sys32" };
            foreach (string folder in folders)
            {
                Directory.CreateDirectory(folder);
            }
            // The contents "64" and "32" let the asserts tell which source file reached which
            // system folder.
            File.WriteAllText(Path.Combine(folders[0], CredentialProviderInstaller.TWCpProviderDllName), "64");
            File.WriteAllText(Path.Combine(folders[1], CredentialProviderInstaller.TWCpProviderDllName), "32");
            installer.CopyFiles(folders[0], folders[1], folders[2], folders[3], Log);
            installer.AddRegistrySettings(true, Log);
            return folders;
        }

        [Fact]
        public void InstallThenCheckAnswersOk()
        {
            var installer = new CredentialProviderInstaller();
            string[] folders = Install(installer);

            Assert.Equal("64", File.ReadAllText(Path.Combine(folders[2], CredentialProviderInstaller.TWCpProviderDllName)));
            Assert.Equal("32", File.ReadAllText(Path.Combine(folders[3], CredentialProviderInstaller.TWCpProviderDllName)));
            // Installed settings give "OK"; once they are removed the uninstall test expects the
            // not-specified message instead.
            Assert.Equal("OK", installer.TextSettingsExistance());
            Assert.True(installer.Registered());
            Assert.True(installer.Enabled());

            // A Disabled value other than 0 turns the provider off.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(CredentialProviderInstaller.ProviderKey, true))
            {
                // Writing through Registry.LocalMachine with write access changes the same key
                // Enabled() reads, so the next assert sees the new value.
                key.SetValue("Disabled", 1, RegistryValueKind.DWord);
            }
            Assert.False(installer.Enabled());
        }

        [Fact]
        public void UninstallRemovesFilesAndKeys()
        {
            var installer = new CredentialProviderInstaller();
            string[] folders = Install(installer);

            installer.DeleteFiles(folders[2], folders[3], Log);
            installer.RemoveRegistrySettings(Log);

            Assert.Empty(Directory.GetFiles(folders[2]));
            Assert.Empty(Directory.GetFiles(folders[3]));
            Assert.False(installer.Registered());
            Assert.Equal("Credential Provider Authorization Key is not specifed.", installer.TextSettingsExistance());
        }

        [Fact]
        public void SettingsAreReadBackAsSaved()
        {
            var installer = new CredentialProviderInstaller();
            installer.SaveObroMexSettings(new CredentialProviderInstaller.CredentialProviderSettings
            {
                TWServerUrl = @"https://localhost:5443\",
                TWClientID = "client-1",
                TWSecret = "",
                MachineID = "",
                MachineUserID = "",
                TWRegistrationStatus = true,
                TWVersion = "2.1"
            }, Log);

            var saved = installer.GetObroMexSettings();
            // A second installer type reads the same registry values, so the two readers must
            // agree on decoding.
            var read = new CustomTWCPInstaller().GetObroMexSettings();
            // One trailing backslash is dropped; an empty value comes back empty.
            foreach (var settings in new[] { new { saved.TWServerUrl, saved.TWClientID, saved.TWSecret, saved.TWVersion, saved.TWRegistrationStatus },
                                             new { read.TWServerUrl, read.TWClientID, read.TWSecret, read.TWVersion, read.TWRegistrationStatus } })
            {
                // Both anonymous objects have the same property names and types, so they share one
                // anonymous type whose Equals compares every property; this one assert checks all
                // five values of each reader.
                Assert.Equal(new { TWServerUrl = "https://localhost:5443", TWClientID = "client-1", TWSecret = "", TWVersion = "2.1", TWRegistrationStatus = true }, settings);
            }

            // A value left null is saved as empty; both readers decrypt the machine's ids.
            installer.SaveObroMexSettings(new CredentialProviderInstaller.CredentialProviderSettings
            {
                TWServerUrl = "https://localhost:6443", TWClientID = "client-2", TWSecret = "secret-2", MachineID = "m", MachineUserID = "u"
            });
            saved = installer.GetObroMexSettings();
            read = new CustomTWCPInstaller().GetObroMexSettings();
            Assert.Equal(new[] { "https://localhost:6443", "client-2", "secret-2", "m", "u", "" },
                new[] { saved.TWServerUrl, saved.TWClientID, saved.TWSecret, saved.MachineID, saved.MachineUserID, saved.TWVersion });
            // Only the two ids are compared for CustomTWCPInstaller here.
            Assert.Equal(new[] { "m", "u" }, new[] { read.MachineID, read.MachineUserID });
            // TWRegistrationStatus is left out of the second save, so it holds bool's default,
            // false, and reads back false.
            Assert.False(saved.TWRegistrationStatus);
        }

        [Fact]
        public void ServiceInstallerDescribesTheServiceAndStartsItAfterInstall()
        {
            var installer = new ObromexServiceInstaller();
            // The test expects exactly this order: the ServiceInstaller first and the
            // ServiceProcessInstaller second.
            var service = Assert.IsType<ServiceInstaller>(installer.Installers[0]);
            var process = Assert.IsType<ServiceProcessInstaller>(installer.Installers[1]);
            Assert.Equal("VelvaBex", service.ServiceName);
            Assert.Equal(ServiceStartMode.Automatic, service.StartType);
            Assert.Equal("ObroMex Authentication Network Service", service.Description);
            Assert.Equal(ServiceAccount.NetworkService, process.Account);

            // After install the handler starts the service; Mono has no Service Control Manager,
            // so the start goes as far as ServiceController.Start.
            var afterInstall = typeof(Installer).GetMethod("OnAfterInstall", BindingFlags.Instance | BindingFlags.NonPublic);
            // MethodInfo.Invoke wraps whatever the handler throws in TargetInvocationException, so
            // the real exception is InnerException.
            var thrown = Assert.Throws<TargetInvocationException>(() => afterInstall.Invoke(service, new object[] { new Hashtable() }));
            Assert.IsType<NotImplementedException>(thrown.InnerException);
            // The stack trace check shows the failure came from the start call itself, not from
            // earlier in the handler.
            Assert.Contains("ServiceController.Start", thrown.InnerException.StackTrace);
        }
    }
}
