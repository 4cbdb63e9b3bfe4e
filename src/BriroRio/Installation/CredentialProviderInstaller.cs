/*
 * Installs, checks and removes a Windows credential provider COM DLL, and keeps its settings
 * encrypted in the registry. CopyFiles and DeleteFiles place or remove the DLL in the 64-bit
 * system folder and in SysWOW64 with WOW64 file redirection turned off. AddRegistrySettings and
 * RemoveRegistrySettings write or delete the provider registration and CLSID keys in both the
 * 64-bit and 32-bit registry views. SaveObroMexSettings and GetObroMexSettings pass every setting
 * except the registration flag through machine-scope DPAPI encryption plus Base64.
 * TextSettingsExistance, Registered and Enabled only read the registry to report state.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace BriroRio.Installation
{
    public class CredentialProviderInstaller
    {
        /// <summary>
        /// Provider registration path, e.g. ...\Credential Providers\{2429F4A2-...}.
        /// RemoveRegistrySettings builds the same braced GUID by itself, so both places must change
        /// together.
        /// </summary>
        public static string ProviderKey
        {
            get
            {
                return PROVIDER_KEY_BASE + "\\{" + TWCpProviderGuid + "}";
            }
        }

        /// <summary>
        /// Relative path CLSID\{GUID}. AddRegistrySettings prefixes it with SOFTWARE\Classes under
        /// HKLM, while TextSettingsExistance opens it directly under HKEY_CLASSES_ROOT, which
        /// merges machine classes with per-user classes.
        /// </summary>
        public static string ClsidRoot
        {
            get
            {
                return CLSID_BASE + "\\{" + TWCpProviderGuid + "}";
            }
        }

        public CredentialProviderInstaller() { }

        private string GetWindowsSysPath()
        {
            return Path.Combine(CredentialProviderInstaller.WINDIR, "System32");
        }

        private string GetWindowsSysPath6432()
        {
            return Path.Combine(CredentialProviderInstaller.WINDIR, "Syswow64");
        }

        /// <summary>
        /// A null or empty sysPath falls back to System32 under the Windows folder, so callers can
        /// pass "" to get the default. The file name is always TWCpProviderDllName.
        /// </summary>
        private string GetCpDllPath(string sysPath)
        {
            return Path.Combine(string.IsNullOrEmpty(sysPath) ? GetWindowsSysPath() : sysPath, TWCpProviderDllName);
        }

        /// <summary>
        /// Same as GetCpDllPath, but the default folder is SysWOW64, which holds the 32-bit DLL on
        /// 64-bit Windows.
        /// </summary>
        private string GetCpDllPath6432(string sysPath)
        {
            return Path.Combine(string.IsNullOrEmpty(sysPath) ? GetWindowsSysPath6432() : sysPath, TWCpProviderDllName);
        }

        /// <summary>
        /// Copies the 64-bit DLL from SourcePath64 and, when SourcePath32 is non-empty, the 32-bit
        /// DLL from SourcePath32, overwriting any existing copy. A failed copy, including a missing
        /// source file, is only logged, so the method returns normally and the caller learns the
        /// outcome only from the log.
        /// </summary>
        public void CopyFiles(string SourcePath64, string SourcePath32, string system64Folder, string system32Folder, Func<string, bool> log)
        {

            IntPtr OldValue = new IntPtr();

            // With redirection on, a 32-bit process writing to System32 lands in SysWOW64. Turning
            // it off lets the 64-bit copy reach the real System32; the old state is restored at
            // the end of the method.
            Wow64DisableWow64FsRedirection(ref OldValue);

            log($"Installing credential provider {TWCpProviderClassName} {{{TWCpProviderGuid}}}");

            FileInfo fiDll64 = new FileInfo(Path.Combine(SourcePath64, TWCpProviderDllName));

            // FileInfo does not check that the file exists, so fiDll64 is always set here. A
            // missing source file only shows up when File.Copy throws below.
            FileInfo fiDll32 = string.IsNullOrEmpty(SourcePath32) ? null : new FileInfo(Path.Combine(SourcePath32, TWCpProviderDllName));

            string cpDll64FilePath = GetCpDllPath(system64Folder);

            string cpDll32FilePath = GetCpDllPath6432(system32Folder);

            // This throws only when both DLLs are null, and fiDll64 is never null.
            if (fiDll64 == null && fiDll32 == null)
            {
                throw new Exception("No 64 or 32 bit DLL found in: " + SourcePath64);
            }

            if (fiDll64 != null)
            {
                log($"Found 64 bit DLL: {fiDll64.FullName} : copying to: {cpDll64FilePath}");
                try
                {
                    File.Copy(fiDll64.FullName, cpDll64FilePath, true);
                    if (File.Exists(cpDll64FilePath))
                    {
                        log($"File copied.");
                    }
                }
                catch (Exception ex0)
                {
                    // The error is swallowed so that the 32-bit copy is still attempted.
                    log($"Failed to copy: {ex0.Message}");
                }
            }
            else
            {
                log($"WARNING: No 64 bit DLL found.");
            }

            if (fiDll32 != null)
            {
                log($"Found 32 bit DLL: {fiDll32.FullName} copying to : {cpDll32FilePath}");
                try
                {
                    File.Copy(fiDll32.FullName, cpDll32FilePath, true);
                    if (File.Exists(cpDll32FilePath))
                    {
                        log($"File copied.");
                    }
                }
                catch (Exception ex0)
                {
                    log($"Failed to copy: {ex0.Message}");
                }
            }
            else
            {
                log($"WARNING: No 32 bit DLL found.");
            }

            Wow64RevertWow64FsRedirection(OldValue);
        }

        /// <summary>
        /// Encrypts the UTF-8 bytes and returns Base64 text suitable for a registry string value;
        /// null is kept as empty.
        /// </summary>
        public string ToProtectedString(string value)
        {
            // Worked example: "" gives zero bytes, which Protect turns into the plain byte for a
            // space, so the stored text is "IA==".
            return Convert.ToBase64String(Protect(Encoding.UTF8.GetBytes(value ?? "")));
        }

        public string ToUnprotectedString(string value)
        {
            // Reverses ToProtectedString. "" decodes to zero bytes and "IA==" to one byte; both
            // are under Unprotect's two-byte limit, so both come back as a single space, which
            // GetObroMexSettings trims to "". Text that is not valid Base64 makes
            // Convert.FromBase64String throw.
            return Encoding.UTF8.GetString(Unprotect(Convert.FromBase64String(value)));
        }

        /// <summary>
        /// Writes each settings field as a string value under SETTINGS_KEY in the 64-bit view,
        /// creating the key if needed and replacing existing values. The log receives each value
        /// after encryption, so it shows Base64 ciphertext rather than plain settings, except for
        /// the registration flag.
        /// </summary>
        public void SaveObroMexSettings(CredentialProviderSettings ObroMexSettings, Func<string, bool> log)
        {
            using (RegistryKey hklm_64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey subKeyCP = hklm_64.CreateSubKey(SETTINGS_KEY))
            {
                // At most one trailing backslash is removed from the URL before it is encrypted.
                SaveObroMexSetting(subKeyCP, "TWServerUrl", ToProtectedString(stripTrailingBackSlash(ObroMexSettings.TWServerUrl)), log);
                SaveObroMexSetting(subKeyCP, "TWClientID", ToProtectedString(ObroMexSettings.TWClientID), log);
                SaveObroMexSetting(subKeyCP, "TWSecret", ToProtectedString(ObroMexSettings.TWSecret), log);
                SaveObroMexSetting(subKeyCP, "MachineID", ToProtectedString(ObroMexSettings.MachineID), log);
                SaveObroMexSetting(subKeyCP, "MachineUserID", ToProtectedString(ObroMexSettings.MachineUserID), log);
                // The flag is stored as plain "true" or "false", and GetObroMexSettings compares
                // against exactly "true".
                SaveObroMexSetting(subKeyCP, "TWRegistrationStatus", ObroMexSettings.TWRegistrationStatus ? "true" : "false", log);
                SaveObroMexSetting(subKeyCP, "TWVersion", ToProtectedString(ObroMexSettings.TWVersion), log);
            }
        }
        /// <summary>
        /// Performs the same writes as the overload above, without logging. The two overloads must
        /// be kept in step when a field is added.
        /// </summary>
        public void SaveObroMexSettings(CredentialProviderSettings ObroMexSettings)
        {
            using (RegistryKey hklm_64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey subKeyCP = hklm_64.CreateSubKey(SETTINGS_KEY))
            {
                SaveObroMexSetting(subKeyCP, "TWServerUrl", ToProtectedString(stripTrailingBackSlash(ObroMexSettings.TWServerUrl)));
                SaveObroMexSetting(subKeyCP, "TWClientID", ToProtectedString(ObroMexSettings.TWClientID));
                SaveObroMexSetting(subKeyCP, "TWSecret", ToProtectedString(ObroMexSettings.TWSecret));
                SaveObroMexSetting(subKeyCP, "MachineID", ToProtectedString(ObroMexSettings.MachineID));
                SaveObroMexSetting(subKeyCP, "MachineUserID", ToProtectedString(ObroMexSettings.MachineUserID));
                SaveObroMexSetting(subKeyCP, "TWRegistrationStatus", ObroMexSettings.TWRegistrationStatus ? "true" : "false");
                SaveObroMexSetting(subKeyCP, "TWVersion", ToProtectedString(ObroMexSettings.TWVersion));
            }
        }

        /// <summary>
        /// When the key is missing, returns an object with all strings null and the flag false.
        /// Otherwise each missing value reads as "", decrypts to a space and is trimmed to "".
        /// Machine scope lets any account on the same machine decrypt, but a value copied from
        /// another machine makes ProtectedData.Unprotect throw.
        /// </summary>
        public CredentialProviderSettings GetObroMexSettings()
        {
            CredentialProviderSettings cpSettings = new CredentialProviderSettings();
            using (RegistryKey hklm_64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey subKey = hklm_64.OpenSubKey(SETTINGS_KEY))
            {
                if (subKey != null)
                {
                    cpSettings.TWServerUrl = ToUnprotectedString(GetObroMexSetting(subKey, "TWServerUrl")).Trim();
                    cpSettings.TWClientID = ToUnprotectedString(GetObroMexSetting(subKey, "TWClientID")).Trim();
                    cpSettings.TWSecret = ToUnprotectedString(GetObroMexSetting(subKey, "TWSecret")).Trim();
                    cpSettings.MachineID = ToUnprotectedString(GetObroMexSetting(subKey, "MachineID")).Trim();
                    cpSettings.MachineUserID = ToUnprotectedString(GetObroMexSetting(subKey, "MachineUserID")).Trim();
                    cpSettings.TWVersion = ToUnprotectedString(GetObroMexSetting(subKey, "TWVersion")).Trim();
                    string statusValue = GetObroMexSetting(subKey, "TWRegistrationStatus").Trim();
                    // The comparison is case-sensitive, so "True" or "1" reads as false.
                    cpSettings.TWRegistrationStatus = statusValue == "true";
                }
            }
            return cpSettings;
        }

        /// <summary>
        /// Plain data holder. The registry value names are fixed in the save and load methods and
        /// do not come from these property names.
        /// </summary>
        public class CredentialProviderSettings
        {
            public CredentialProviderSettings() { }
            public string TWServerUrl { get; set; }
            public string TWSecret { get; set; }
            public string TWClientID { get; set; }
            public string MachineID { get; set; }
            public string MachineUserID { get; set; }
            public bool TWRegistrationStatus { get; set; }
            public string TWVersion { get; set; }
        }

        protected string stripTrailingBackSlash(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }
            else if (value.EndsWith("\\"))
            {
                if (value.Length == 1) return string.Empty;
                return value.Substring(0, value.Length - 1);
            }
            return value;
        }

        /// <summary>
        /// Returns "OK" when both the provider key and the CLSID key exist in the 64-bit view with
        /// a default value equal to TWCpProviderClassName; otherwise returns the message of the
        /// first failed check. Registry exceptions such as denied access are caught and their
        /// messages returned the same way, so the method does not throw.
        /// </summary>
        public string TextSettingsExistance()
        {
            try
            {
                // check cp has been allowed.
                using (RegistryKey hklm_64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey subKey = hklm_64.OpenSubKey(ProviderKey))
                {
                    // A missing key, a non-string default value and a different name are all
                    // treated as the same failure.
                    if (subKey == null || (subKey.GetValue("") as string) != TWCpProviderClassName)
                    {
                        throw new Exception("Credential Provider Authorization Key is not specifed.");
                    }
                }

                // check cp clsid has been registered.
                using (RegistryKey hkcr_64 = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Registry64))
                using (RegistryKey subKey = hkcr_64.OpenSubKey(ClsidRoot))
                {
                    if (subKey == null || (subKey.GetValue("") as string) != TWCpProviderClassName)
                    {
                        throw new Exception("Credential Provider ClassID Key is not specifed.");
                    }
                }
            }
            catch (Exception ex0)
            {
                return ex0.Message;
            }

            return "OK";
        }

        public void SaveObroMexSetting(RegistryKey key, string subKey, string value, Func<string, bool> log)
        {
            // Logs the key path, value name and value before writing. SetValue with a string
            // stores a REG_SZ value.
            log($"{key.ToString()}\\{subKey} @=> ({value})");
            key.SetValue(subKey, value);
        }

        public void SaveObroMexSetting(RegistryKey key, string subKey, string value)
        {
            key.SetValue(subKey, value);
        }

        public string GetObroMexSetting(RegistryKey key, string subKey)
        {
            // Missing values and non-string values both come back as "", never null, so
            // ToUnprotectedString always receives a string it can decode.
            string value = key.GetValue(subKey, "") as string;
            return string.IsNullOrEmpty(value) ? "" : value;
        }


        public byte[] Protect(byte[] data)
        {
            // Null or empty input is not encrypted; it returns the single byte for a space. Other
            // data is encrypted with DPAPI in LocalMachine scope, using OBROMEX_SUBKEY as extra
            // entropy, which Unprotect and CustomTWCPInstaller must pass identically.
            return data == null || data.Length < 1 ? Encoding.UTF8.GetBytes(" ") : ProtectedData.Protect(data, Encoding.UTF8.GetBytes(CredentialProviderInstaller.OBROMEX_SUBKEY), DataProtectionScope.LocalMachine);
        }

        public byte[] Unprotect(byte[] data)
        {
            // Input shorter than two bytes, including the one-byte space from Protect, comes back
            // as a space without decryption. Longer input goes to ProtectedData.Unprotect, which
            // throws CryptographicException when the entropy, machine or data do not match.
            return data == null || data.Length < 2 ? Encoding.UTF8.GetBytes(" ") : ProtectedData.Unprotect(data, Encoding.UTF8.GetBytes(CredentialProviderInstaller.OBROMEX_SUBKEY), DataProtectionScope.LocalMachine);
        }

        /// <summary>
        /// Registers three keys in both the 64-bit and 32-bit views: the provider key under
        /// PROVIDER_KEY_BASE, the CLSID key under SOFTWARE\Classes, and its InprocServer32 subkey.
        /// CreateSubKey opens an existing key or creates a new one, so a second run only rewrites
        /// the same values.
        /// </summary>
        public void AddRegistrySettings(bool for64Bit, Func<string, bool> log)
        {
            log("Writing registry entries...");

            using (RegistryKey hklm_64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey subKeyCP = hklm_64.CreateSubKey(ProviderKey))
            {
                log($"{subKeyCP.ToString()} @=> {TWCpProviderClassName}");
                subKeyCP.SetValue("", TWCpProviderClassName);
            }


            using (RegistryKey hklm_64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey subKeyClassMap = hklm_64.CreateSubKey(MACHINE_CLASSES_BASE + "\\" + ClsidRoot))
            {
                log($"{subKeyClassMap.ToString()} @=> {TWCpProviderClassName}");
                subKeyClassMap.SetValue("", TWCpProviderClassName);
            }

            using (RegistryKey hklm_64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey subKeyClassMap = hklm_64.CreateSubKey(MACHINE_CLASSES_BASE + "\\" + ClsidRoot + "\\InprocServer32"))
            {
                log($"{subKeyClassMap.ToString()} @=> {TWCpProviderDllName}");
                // Only the file name is stored, with no folder. CopyFiles places the 64-bit and
                // 32-bit copies in the two system folders.
                subKeyClassMap.SetValue("", TWCpProviderDllName);
                log($"{subKeyClassMap.ToString()} ThreadingModel => Apartment");
                // Apartment tells COM that the DLL expects its objects to be called from
                // single-threaded apartments.
                subKeyClassMap.SetValue("ThreadingModel", "Apartment");
            }

            // Writes the same three keys again in the 32-bit view, which 32-bit processes read.
            using (RegistryKey hklm_32 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            using (RegistryKey subKeyCP = hklm_32.CreateSubKey(ProviderKey))
            {
                log($"{subKeyCP.ToString()} @=> {TWCpProviderClassName}");
                subKeyCP.SetValue("", TWCpProviderClassName);
            }


            using (RegistryKey hklm_32 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            using (RegistryKey subKeyClassMap = hklm_32.CreateSubKey(MACHINE_CLASSES_BASE + "\\" + ClsidRoot))
            {
                log($"{subKeyClassMap.ToString()} @=> {TWCpProviderClassName}");
                subKeyClassMap.SetValue("", TWCpProviderClassName);
            }

            using (RegistryKey hklm_32 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            using (RegistryKey subKeyClassMap = hklm_32.CreateSubKey(MACHINE_CLASSES_BASE + "\\" + ClsidRoot + "\\InprocServer32"))
            {
                log($"{subKeyClassMap.ToString()} @=> {TWCpProviderDllName}");
                subKeyClassMap.SetValue("", TWCpProviderDllName);
                log($"{subKeyClassMap.ToString()} ThreadingModel => Apartment");
                subKeyClassMap.SetValue("ThreadingModel", "Apartment");
            }
        }

        /// <summary>
        /// Deletes the DLLs if they are present; a locked file makes File.Delete throw, and
        /// redirection is turned back on all the same.
        /// </summary>
        public void DeleteFiles(string system64Folder, string system32Folder, Func<string, bool> log)
        {
            log($"Uninstalling credential provider {TWCpProviderClassName} {{{TWCpProviderGuid}}}");

            IntPtr OldValue = new IntPtr();

            // Redirection is turned off before the paths are checked, so in a 32-bit process
            // File.Exists sees the real System32 rather than SysWOW64.
            Wow64DisableWow64FsRedirection(ref OldValue);

            string cpDll64FilePath = GetCpDllPath(system64Folder);

            string cpDll32FilePath = GetCpDllPath6432(system32Folder);

            try
            {
                if (File.Exists(cpDll64FilePath))
                {
                    log($"Deleting: {cpDll64FilePath}");
                    File.Delete(cpDll64FilePath);
                }

                if (File.Exists(cpDll32FilePath))
                {
                    log($"Deleting: {cpDll32FilePath}");
                    File.Delete(cpDll32FilePath);
                }
            }
            finally
            {
                Wow64RevertWow64FsRedirection(OldValue);
            }
        }

        /// <summary>
        /// Deletes the provider key and the CLSID key tree in both registry views. Keys that are
        /// already missing are skipped, so this also works after a partial install.
        /// </summary>
        public void RemoveRegistrySettings(Func<string, bool> log)
        {
            string guid = "{" + TWCpProviderGuid + "}";

            using (RegistryKey hklm_64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey hklm_32 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            {
                DeleteRegistryKey(hklm_64, CredentialProviderInstaller.PROVIDER_KEY_BASE, guid, log);
                DeleteRegistryKey(hklm_32, CredentialProviderInstaller.PROVIDER_KEY_BASE, guid, log);
                DeleteRegistryKey(hklm_64, MACHINE_CLASSES_BASE + "\\" + CredentialProviderInstaller.CLSID_BASE, guid, log);
                DeleteRegistryKey(hklm_32, MACHINE_CLASSES_BASE + "\\" + CredentialProviderInstaller.CLSID_BASE, guid, log);
            }
        }

        private void DeleteRegistryKey(RegistryKey baseKey, string parentSubKey, string childSubKey, Func<string, bool> log)
        {
            // Opens the parent writable and deletes the child with all its subkeys. A missing
            // parent is skipped, and the false argument stops a missing child from throwing.
            using (RegistryKey subKey = baseKey.OpenSubKey(parentSubKey, true))
            {
                if (subKey != null)
                {
                    log($"Deleting {subKey.ToString()}\\{childSubKey}");
                    subKey.DeleteSubKeyTree(childSubKey, false);
                }
            }
        }

        public bool Registered()
        {
            bool registered = false;
            // Registry.LocalMachine uses the view of the running process, so a 32-bit process
            // checks the 32-bit copy written by AddRegistrySettings. Only the key's presence
            // counts, not its values.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(CredentialProviderInstaller.ProviderKey))
            {
                if (key != null)
                {
                    registered = true;
                }
            }
            return registered;
        }

        public bool Enabled()
        {
            // Reads the same process-bitness view as Registered.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(CredentialProviderInstaller.ProviderKey))
            {
                if (key == null)
                {
                    // Not enabled if there's no CP key registered
                    return false;
                }

                object disabled = key.GetValue("Disabled");
                if (disabled == null)
                {
                    // The "Disabled" setting does not exist, implying that the CP is enabled.
                    return true;
                }
                else
                {
                    // If this is 0, then the CP is enabled.  If it is 1, then the CP is disabled.  If
                    // it is any other value, then the behavior is undefined.  We'll assume that the
                    // if it is not zero, it is disabled to be safe.
                    return (int)disabled == 0;
                }
            }
        }

        /// <summary>
        /// CLSID of the provider; every registry path uses it in braces.
        /// </summary>
        public const string TWCpProviderGuid = "2429F4A2-328A-4402-9720-C2813ADFDDBD";
        public const string TWCpProviderClassName = "ObroMexCredentialProvider";
        public const string TWCpProviderDllName = "ObroMexCredentialProvider.dll";
        public static readonly string PROVIDER_KEY_BASE = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\Credential Providers";
        public static readonly string MACHINE_CLASSES_BASE = @"SOFTWARE\Classes";
        public static readonly string SETTINGS_KEY = @"SOFTWARE\ObroMex\ObroMexAuthentication\Settings";
        public static readonly string CLSID_BASE = "CLSID";
        /// <summary>
        /// Resolved once when the class loads; both default DLL folders are built from it.
        /// </summary>
        public static readonly string WINDIR = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        /// <summary>
        /// Used as DPAPI entropy, not as a registry path. Changing it makes existing encrypted
        /// settings unreadable.
        /// </summary>
        public static readonly string OBROMEX_SUBKEY = @"!ObroMexCredentialAppKey!";

        /// <summary>
        /// Disable stores the previous redirection state in ptr, and Revert must receive that same
        /// value. Redirection is a per-thread setting, so both calls must run on the same thread.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool Wow64DisableWow64FsRedirection(ref IntPtr ptr);
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool Wow64RevertWow64FsRedirection(IntPtr ptr);
    }
}
