using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using ScheduleLink.Ui.Diagnostics;

namespace ScheduleLink.Ui.Settings
{
    /// <summary>
    /// Remembers each window's size between sessions. One small plain text file, UTF-8, no BOM.
    /// Lines are 'key=width,height,pane'; an unknown or malformed line is skipped, and a missing file
    /// just means nothing is remembered yet.
    /// </summary>
    public static class WindowMemory
    {
        /// <summary>Where the sizes go, beside the other files under '<see cref="AppPaths.Root"/>'.</summary>
        public static string File { get { return System.IO.Path.Combine(AppPaths.Root, "windows.txt"); } }

        /// <summary>Reads the stored sizes, one per line. Anything that is not a usable size is skipped.</summary>
        public static Dictionary<string, WindowSize> Parse(string? text)
        {
            // Keys are compared ordinally, so two windows whose keys differ only in case are
            // remembered separately.
            var sizes = new Dictionary<string, WindowSize>(StringComparer.Ordinal);
            if (string.IsNullOrEmpty(text))
                return sizes;
            // Splitting on '\n' alone still reads a file saved with CRLF endings, because the Trim
            // below strips the trailing '\r'.
            foreach (var raw in text!.Split('\n'))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                // A line with no '=' or with an empty key (equals at 0) names no window and is
                // skipped.
                if (equals <= 0)
                    continue;
                double width, height, pane;
                string[] parts = line.Substring(equals + 1).Split(',');
                // Not above 20000 either: a size that would never be used should not be returned at all.
                if (parts.Length == 3
                    && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out width) && width > 0 && width <= 20000
                    && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out height) && height > 0 && height <= 20000
                    && double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out pane) && !(pane < 0) && !(pane > 20000))
                {
                    // When a key appears twice, the later line wins.
                    sizes[line.Substring(0, equals)] = new WindowSize(width, height, pane);
                }
            }
            return sizes;
        }

        /// <summary>Writes the sizes back out, one 'key=width,height,pane' per line, ordered by key.</summary>
        public static string Format(IDictionary<string, WindowSize> sizes)
        {
            var keys = new List<string>(sizes.Keys);
            // The keys are sorted so that the same sizes always produce the same file text.
            keys.Sort(StringComparer.Ordinal);
            var text = new StringBuilder();
            foreach (var key in keys)
            {
                var size = sizes[key];
                text.Append(key).Append('=').Append(N(size.Width)).Append(',').Append(N(size.Height))
                    .Append(',').Append(N(size.Pane)).Append('\n');
            }
            return text.ToString();
        }

        /// <summary>
        /// Clamps a remembered size to the screen it is being shown on. A window sized for a big monitor
        /// opens off-screen on a small one, with nothing left visible to grab; so it is shrunk to fit the
        /// work area, and never below its minimums. Everything is in device-independent units.
        /// </summary>
        public static WindowSize? Fit(WindowSize? remembered, double workWidth, double workHeight,
                                      double minWidth, double minHeight)
        {
            if (remembered == null)
                return null;
            var size = remembered.Value;
            // A work width of 0 or less means the screen size is unknown, so the remembered width
            // is kept; the minimum still wins over a smaller work area. For example, a remembered
            // 2400 wide on a 1280 work area with a minimum of 600 becomes 1280.
            double width = Math.Max(minWidth, Math.Min(size.Width, workWidth > 0 ? workWidth : size.Width));
            double height = Math.Max(minHeight, Math.Min(size.Height, workHeight > 0 ? workHeight : size.Height));
            // The pane is carried over unchanged; only the outer size is fitted.
            return new WindowSize(width, height, size.Pane);
        }

        /// <summary>Reads one window's remembered size, or null if there is none.</summary>
        public static WindowSize? Read(string key)
        {
            try
            {
                WindowSize size;
                return System.IO.File.Exists(WindowMemory.File) && Parse(System.IO.File.ReadAllText(WindowMemory.File, Encoding.UTF8)).TryGetValue(key, out size)
                    ? size : null;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // A file that cannot be read is treated like a missing one, so the window opens at
                // its default size.
                return null;
            }
        }

        /// <summary>Remembers one window's size, keeping every other window's as it was.</summary>
        public static void Write(string key, WindowSize size)
        {
            try
            {
                // The file is read back first so that writing one window keeps the sizes of all
                // the others; this read and the write that follows are not atomic.
                var all = System.IO.File.Exists(WindowMemory.File)
                    ? Parse(System.IO.File.ReadAllText(WindowMemory.File, Encoding.UTF8))
                    : new Dictionary<string, WindowSize>(StringComparer.Ordinal);
                all[key] = size;
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(WindowMemory.File)!);
                // The file is written without a BOM, as the format requires.
                System.IO.File.WriteAllText(WindowMemory.File, Format(all), new UTF8Encoding(false));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // A failed write is logged and ignored, because losing a remembered size must not
                // break closing a window.
                Log.Error("Could not remember the window size", ex);
            }
        }

        /// <summary>
        /// Values are rounded to whole units, so a width of 1023.6 is stored as 1024, and the sizes
        /// are written with the invariant culture.
        /// </summary>
        private static string N(double v) { return Math.Round(v).ToString(CultureInfo.InvariantCulture); }
    }
}
