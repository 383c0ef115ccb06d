using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace ScheduleLink.AutoCad.Logic
{
    /// <summary>
    /// Remembers the value a system variable held before this plug-in set it,
    /// so that it can be put back.
    /// </summary>
    /// <remarks>
    ///     Held here rather than beside the editor that uses it, because what
    /// it guards is a property of the application and the command that runs
    /// when the application quits: a variable this rewrites to fit its own
    /// work is the variable with whatever value it held at the moment the
    /// drawing is closing, and the host does not restore it.  The variable is
    /// also per product and user while the drawing is per drawing, which is
    /// what the record has to remember.  The proof stores and reads the
    /// record and tests every case without entering that running state.
    /// </remarks>
    public sealed class PendingVariableRestore
    {
        /// <summary>Creates a record in the file it is given.</summary>
        public PendingVariableRestore(string path)
        {
            _path = path ?? throw new ArgumentNullException(nameof(path));
        }

        /// <summary>The file that holds the record.</summary>
        public string FilePath
        {
            get { return _path; }
        }

        /// <summary>
        /// Keeps the marker for each AutoCAD product and user separate without
        /// extending the old single-file name.
        /// </summary>
        /// <remarks>
        ///     The marker used to live directly below the Plugins folder and
        /// held one variable for the whole computer.  The edition code and a
        /// Windows account name together identify the running installation, so
        /// two AutoCAD copies can no longer restore one another's record.  The
        /// version and account are reduced to a small safe name first.
        /// </remarks>
        public static string MarkerFileName(string productRootKey, string profile)
        {
            // A null key is treated as empty, so both patterns find nothing and the name falls
            // back to "unknown" for the product.
            var key = productRootKey ?? string.Empty;
            var product = Regex.Match(
                key, @"R\d+\.\d+").Value;
            var root = Regex.Match(
                key, @"[A-Za-z]+-[0-9A-Fa-f]+:[0-9A-Fa-f]+").Value;
            var builder = new StringBuilder("pending-restore");
            // Empty parts are skipped below, so a missing edition code or profile adds no stray
            // dash; the product part is never empty.
            string[] parts = { product.Length > 0 ? product : "unknown",
                root, profile ?? string.Empty };
            foreach (var part in parts)
            {
                if (part.Length == 0) continue;
                builder.Append('-');
                builder.Append(Safe(part));
            }
            return builder.Append(".txt").ToString();
        }

        static string Safe(string text)
        {
            // A Windows account name may hold spaces or punctuation; neither
            // belongs in a file name.  A long entry is cut and given a hash of
            // the whole text so that it stays distinct.
            var builder = new StringBuilder();
            foreach (var raw in text.Trim())
                builder.Append(char.IsLetterOrDigit(raw) || raw == '.' || raw == '-'
                    || raw == '_' ? raw : '_');
            // Trimming happens before the length test, so surrounding spaces never count toward
            // the 40-character limit.
            var short_ = builder.ToString();
            if (short_.Length <= 40) return short_;
            unchecked
            {
                // FNV-1a over the untrimmed text: a 60-character name becomes its first 31 safe
                // characters, an underscore and eight hex digits, 40 in all.
                var hash = 2166136261u;
                foreach (var raw in text)
                    hash = (hash ^ raw) * 16777619u;
                return short_.Substring(0, 31) + "_"
                    + hash.ToString("x8", CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Writes what the variable held when this session set it.  Returns
        /// false and writes nothing when the location cannot be written, so a
        /// caller keeps its record in memory and remains correct for the life
        /// of the session rather than pretending the write happened.
        /// </summary>
        public bool Save(string variable, int value)
        {
            return Save(variable, value, null);
        }

        /// <summary>
        /// Writes what the variable held with the owner that changed it.
        /// </summary>
        /// <remarks>
        /// Existing markers begin with the bare variable value.  Reading treats
        /// those as unowned and keeps the conservative behaviour that recovered
        /// an interrupted session.  New markers add an owner line without
        /// changing the value line.
        /// </remarks>
        public bool Save(string variable, int value, MarkerOwner owner)
        {
            try
            {
                var directory = Path.GetDirectoryName(_path);
                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                // The value line comes first and has the same form as older markers, so older
                // readers still find it.
                var text = variable + "=" + value.ToString(CultureInfo.InvariantCulture)
                    + "\n";
                if (owner != null)
                    text += "owner=" + owner.ProcessId.ToString(CultureInfo.InvariantCulture)
                        + ":" + owner.StartTicks.ToString(CultureInfo.InvariantCulture) + "\n";
                // Written without a byte-order mark, so the first line begins with the variable
                // name and Pending matches it.
                File.WriteAllText(_path, text, new UTF8Encoding(false));
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return false;
            }
        }

        /// <summary>
        /// The value recorded for this variable, or null when the record holds
        /// none and nothing should be restored.
        /// </summary>
        public int? Pending(string variable)
        {
            try
            {
                if (!File.Exists(_path)) return null;
                foreach (var raw in File.ReadAllLines(_path))
                {
                    var line = raw.Trim();
                    var split = line.IndexOf('=');
                    // A line with no '=' or one that starts with it has no name and is skipped,
                    // which also passes over blank lines.
                    if (split <= 0) continue;
                    // The owner line has the name "owner", so it matches only if asked for a
                    // variable of that name.
                    if (!string.Equals(line.Substring(0, split).Trim(), variable,
                        StringComparison.OrdinalIgnoreCase)) continue;
                    int value;
                    // A value that does not parse does not end the search; a later line for the
                    // same variable may still answer.
                    if (int.TryParse(line.Substring(split + 1).Trim(),
                        System.Globalization.NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out value)) return value;
                }
                return null;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return null;
            }
        }

        /// <summary>The process and process start recorded by the current marker, if any.</summary>
        public MarkerOwner Owner()
        {
            try
            {
                if (!File.Exists(_path)) return null;
                foreach (var raw in File.ReadAllLines(_path))
                {
                    var line = raw.Trim();
                    if (!line.StartsWith("owner=", StringComparison.OrdinalIgnoreCase))
                        continue;
                    // Six is the length of "owner="; the rest must be exactly process and ticks
                    // split by one colon.
                    var fields = line.Substring(6).Split(':');
                    int process;
                    long start;
                    if (fields.Length == 2 && int.TryParse(fields[0], NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out process)
                        && long.TryParse(fields[1], NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out start))
                        return new MarkerOwner(process, start);
                }
                return null;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return null;
            }
        }

        /// <summary>
        /// Whether a new session may recover this shared profile marker.
        /// </summary>
        public static bool MayRecover(MarkerOwner owner, int currentProcessId,
            Func<MarkerOwner, bool> isRunning)
        {
            // A marker with no owner, or one this process wrote, may always be recovered.
            if (owner == null || owner.ProcessId == currentProcessId) return true;
            // Another process's marker is recovered only once that process is no longer running.
            return !isRunning(owner);
        }

        /// <summary>Removes the record once its variable has been restored.</summary>
        public void Clear()
        {
            // A failed delete leaves the record in place, so the restore can be offered again
            // later.
            try { if (File.Exists(_path)) File.Delete(_path); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { }
        }

        /// <summary>
        /// The value to restore, or null when there is nothing due.
        /// </summary>
        /// <remarks>
        ///     Restored only when the variable is still what this plug-in set
        /// and the record holds a different value.  A variable that has moved
        /// on was set by something else and is left alone, and so is one
        /// whose record holds what it is already set to.
        /// </remarks>
        public static int? ValueToRestore(int current, int? recorded, int setByUs = 0)
        {
            // The checks run in order: no record, then a variable changed by something else, then
            // a record equal to our own value.
            if (!recorded.HasValue) return null;
            if (current != setByUs) return null;
            if (recorded.Value == setByUs) return null;
            return recorded;
        }

        /// <summary>
        /// Whether an armed idle-restore is now due.
        /// </summary>
        /// <remarks>
        /// This clock applies only to a restore this process armed, so a
        /// record left by an interrupted session is never timed out.  The
        /// deliberate pause waits for the queued command and still yields to
        /// any work by the user.
        /// </remarks>
        public static bool IdleMayRestore(DateTime armedUtc, DateTime nowUtc)
        {
            // Exactly two seconds after arming already counts as due.
            return nowUtc - armedUtc >= IdleFallbackDelay;
        }

        /// <summary>The bounded wait used by <see cref="IdleMayRestore"/>.</summary>
        public static readonly TimeSpan IdleFallbackDelay = TimeSpan.FromSeconds(2);

        readonly string _path;
    }

    /// <summary>The process and creation time that own a profile restore marker.</summary>
    public sealed class MarkerOwner
    {
        /// <summary>Creates an owner record.</summary>
        public MarkerOwner(int processId, long startTicks)
        {
            ProcessId = processId;
            StartTicks = startTicks;
        }

        /// <summary>The owning process identifier.</summary>
        public int ProcessId { get; }

        /// <summary>The process creation time in UTC ticks.</summary>
        public long StartTicks { get; }

        /// <summary>Whether this record names the supplied running process.</summary>
        public bool Matches(int processId, DateTime startUtc)
        {
            // Windows records 100-nanosecond ticks; independently read start
            // times can differ by a tick of rounding while naming the same
            // process.
            return processId == ProcessId
                && Math.Abs(startUtc.Ticks - StartTicks) < 10000000;
        }
    }
}
