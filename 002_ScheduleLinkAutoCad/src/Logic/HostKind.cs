using System;

namespace ScheduleLink.AutoCad.Logic
{
    /// <summary>
    /// Tells the console host apart from full AutoCAD: by its process name, or by
    /// acmgd not being available.
    /// </summary>
    public static class HostKind
    {
        public static bool IsCoreConsole(string processName, bool hasAcMgd)
        {
            return IsCoreConsole(processName, () => hasAcMgd);
        }

        /// <summary>
        /// The check on acmgd is a delegate so it runs only when the process name is not the
        /// console host's; the bool overload wraps an already known answer.
        /// </summary>
        public static bool IsCoreConsole(string processName, Func<bool> hasAcMgd)
        {
            // A null name reads as empty, so the result then rests on hasAcMgd alone.
            var name = (processName ?? string.Empty).Trim();
            if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                name = name.Substring(0, name.Length - 4);

            return string.Equals(name, "accoreconsole", StringComparison.OrdinalIgnoreCase)
                || !hasAcMgd();
        }
    }
}
