/*
 * Reads the settings that CredentialProviderInstaller encrypts into the registry, decrypting them
 * with the same DPAPI machine scope, entropy and Base64 format. GetObroMexSettings is the entry
 * point, and ToUnprotectedString, GetObroMexSetting and Unprotect handle each read exactly as the
 * installer's methods do. The two classes must therefore change together.
 */
using log4net;
using Microsoft.Win32;
using System;
using System.Security.Cryptography;
using System.Text;

namespace VelvaBex.Util
{
    public class CustomTWCPInstaller
    {
        public CustomTWCPInstaller()
        {
            this.log = LogManager.GetLogger("ObroMexComms");
        }

        /// <summary>
        /// value must not be null, because it goes straight to Encoding.UTF8.GetBytes, which throws
        /// on null. An empty string is stored as the unencrypted space byte.
        /// </summary>
        public string ToProtectedString(string value)
        {
            return Convert.ToBase64String(Protect(Encoding.UTF8.GetBytes(value)));
        }

        public string ToUnprotectedString(string value)
        {
            return Encoding.UTF8.GetString(Unprotect(Convert.FromBase64String(value)));
        }

        /// <summary>
        /// When the key is missing, returns an object with null strings and a false flag. A missing
        /// value becomes "" through the one-byte space and Trim. A value that fails DPAPI
        /// decryption throws out of this method.
        /// </summary>
        public CustomTWCPSettings GetObroMexSettings()
        {
            CustomTWCPSettings cpSettings = new CustomTWCPSettings();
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
                    // Case-sensitive match against the "true" that the installer writes.
                    cpSettings.TWRegistrationStatus = statusValue == "true";
                }
            }
            return cpSettings;
        }

        public class CustomTWCPSettings
        {
            public CustomTWCPSettings() { }
            public string TWServerUrl { get; set; }
            public string TWSecret { get; set; }
            public string TWClientID { get; set; }
            public string MachineID { get; set; }
            public string MachineUserID { get; set; }
            public bool TWRegistrationStatus { get; set; }
            public string TWVersion { get; set; }
        }

        /// <summary>
        /// Trims like the installer's copy: at most one trailing backslash is removed.
        /// </summary>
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


        public string GetObroMexSetting(RegistryKey key, string subKey)
        {
            // Returns "" for missing or non-string values, so FromBase64String never receives
            // null.
            string value = key.GetValue(subKey, "") as string;
            return string.IsNullOrEmpty(value) ? "" : value;
        }

        public byte[] Protect(byte[] data)
        {
            // Must mirror CredentialProviderInstaller.Protect exactly, including the space
            // placeholder for empty input.
            return data == null || data.Length < 1 ? Encoding.UTF8.GetBytes(" ") : ProtectedData.Protect(data, Encoding.UTF8.GetBytes(CustomTWCPInstaller.OBROMEX_SUBKEY), DataProtectionScope.LocalMachine);
        }

        public byte[] Unprotect(byte[] data)
        {
            // The two-byte limit returns the one-byte placeholder as a space instead of passing it
            // to DPAPI.
            return data == null || data.Length < 2 ? Encoding.UTF8.GetBytes(" ") : ProtectedData.Unprotect(data, Encoding.UTF8.GetBytes(CustomTWCPInstaller.OBROMEX_SUBKEY), DataProtectionScope.LocalMachine);
        }

        ILog log;

        public static readonly string PROVIDER_KEY_BASE = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\Credential Providers";
        public static readonly string SETTINGS_KEY = @"SOFTWARE\ObroMex\ObroMexAuthentication\Settings";
        public static readonly string WINDIR = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        /// <summary>
        /// Has to match CredentialProviderInstaller.OBROMEX_SUBKEY, or decryption of the stored
        /// settings fails.
        /// </summary>
        public static readonly string OBROMEX_SUBKEY = @"!ObroMexCredentialAppKey!";
    }
}
