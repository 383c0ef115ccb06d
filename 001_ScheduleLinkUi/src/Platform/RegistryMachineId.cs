using ScheduleLink.Core.Licensing;
using Microsoft.Win32;

namespace ScheduleLink.Ui.Platform
{
    /// <summary>
    /// Reads the machine fingerprint: HKLM\SOFTWARE\Microsoft\Cryptography\MachineGuid, the value
    /// Windows stamps at install.
    /// </summary>
    public sealed class RegistryMachineId : IMachineIdSource
    {
        public const string KeyPath = @"SOFTWARE\Microsoft\Cryptography";

        public string? ReadMachineGuid()
        {
            // The 64-bit view is opened explicitly so that a 32-bit process is not redirected to
            // WOW6432Node, where this value is not found.
            using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = root.OpenSubKey(KeyPath);
            // Returns null when the key or the value is missing or the value is not a string.
            return key?.GetValue("MachineGuid") as string;
        }

        /// <summary>Installs this source as the default. Call once at startup, before any licence check.</summary>
        public static void Install()
        {
            MachineIdSources.Default = new RegistryMachineId();
        }
    }
}
