using Microsoft.Win32;
using System;
using VelvaBex.Data;

namespace BriroRio.SystemInfo
{
    /// <summary>
    /// Collects the details of this machine that are sent on activation and device sync.
    /// </summary>
    public static class SystemInfoBuilder
    {
        public static UpdateDeviceRequest.System Build(string version)
        {
            return new UpdateDeviceRequest.System
            {
                agentVersion = version,
                machineName = Environment.MachineName,
                os = Environment.OSVersion.Platform.ToString(),
                osName = Environment.OSVersion.VersionString,
                osVersion = Environment.OSVersion.Version.ToString(),
                model = GetMachineValue(@"HARDWARE\DESCRIPTION\System\BIOS", "SystemProductName"),
                vendor = GetMachineValue(@"HARDWARE\DESCRIPTION\System\BIOS", "SystemManufacturer"),
                serialNumber = GetMachineValue(@"SOFTWARE\Microsoft\Cryptography", "MachineGuid")
            };
        }

        /// <summary>
        /// Returns null when the key or the value is absent.
        /// </summary>
        private static string GetMachineValue(string keyName, string valueName)
        {
            using (RegistryKey hklm_64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey key = hklm_64.OpenSubKey(keyName))
            {
                return key == null ? null : key.GetValue(valueName) as string;
            }
        }
    }
}
