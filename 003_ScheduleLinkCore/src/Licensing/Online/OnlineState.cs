namespace ScheduleLink.Core.Licensing.Online
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    /// <summary>
    /// The online state file: one "name=value" line per remembered fact (a notice to show, the latest release, the
    /// day a reminder was last shown). A missing file holds nothing.
    /// </summary>
    internal static class OnlineState
    {
        public static Dictionary<string, string> Read(string path)
        {
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            if (!File.Exists(path))
                return values;
            foreach (var line in File.ReadAllLines(path))
            {
                var equals = line.IndexOf('=');
                if (equals > 0)
                    values[line.Substring(0, equals)] = line.Substring(equals + 1);
            }
            return values;
        }

        public static string Get(string path, string name)
        {
            return Read(path).TryGetValue(name, out var value) ? value : string.Empty;
        }

        /// <summary>Sets one value, or removes it when the value is null.</summary>
        public static void Set(string path, string name, string? value)
        {
            var values = Read(path);
            if (value == null)
                values.Remove(name);
            else
                values[name] = value.Replace('\r', ' ').Replace('\n', ' ');
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var lines = new List<string>();
            foreach (var pair in values)
                lines.Add(pair.Key + "=" + pair.Value);
            File.WriteAllLines(path, lines);
        }

        /// <summary>True once per day: the first call on a day records it, later calls that day are false.</summary>
        public static bool TakeDay(string path, string name, DateTime today)
        {
            var day = LicenseData.FormatDate(today);
            if (Get(path, name) == day)
                return false;
            Set(path, name, day);
            return true;
        }
    }
}
