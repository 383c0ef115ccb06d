using ScheduleLink.Core.Licensing.Online;
using Microsoft.Win32;

namespace ScheduleLink.Ui.Platform
{
    /// <summary>
    /// The centrally managed offline override, read on every check so flipping it takes effect
    /// without restarting.
    ///
    /// All three name the same key, so a key in ANY of the views or hives counts as set.
    /// </summary>
    public sealed class RegistryOfflineSwitch : IOfflineSwitchSource
    {
        /// <summary>
        /// Any one of the three locations being set is enough; the checks short-circuit in this
        /// order.
        /// </summary>
        public bool IsSet() { return Read(RegistryHive.LocalMachine, RegistryView.Registry64)
                                  || Read(RegistryHive.LocalMachine, RegistryView.Registry32)
                                  || Read(RegistryHive.CurrentUser, RegistryView.Default); }

        private static bool Read(RegistryHive hive, RegistryView view)
        {
            using (var root = RegistryKey.OpenBaseKey(hive, view))
            using (var key = root.OpenSubKey(@"SOFTWARE\VelviFen\ScheduleLink"))
            {
                object? value = key?.GetValue("Offline");
                // A missing key or a missing value means the switch is off.
                if (value == null) return false;
                // Any representation a .reg file, reg.exe or script writes that still reads as '1'.
                if (value is int) return (int)value == 1;
                if (value is long) return (long)value == 1L;
                if (value is string) return OfflineSwitch.IsOn((string)value);
                // Any other value type counts as on only when it prints as "1" in the invariant
                // culture.
                return System.Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) == "1";
            }
        }

        public static void Install()
        {
            OfflineSwitch.Registry = new RegistryOfflineSwitch();
        }
    }
}
