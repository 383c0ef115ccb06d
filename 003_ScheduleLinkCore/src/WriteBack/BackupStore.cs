using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace ScheduleLink.Core.WriteBack
{
    /// <summary>The timestamped-file backup tier for files without a VCS.</summary>
    /// <remarks>
    /// Each backup stamps its time into the name (“…-065959616Z.bak” for UTC, local
    /// wall time otherwise), so ordering does not depend on file system timestamps.
    /// </remarks>
    public sealed class BackupStore
    {
        /// <summary>The note that records, in plain text, which file a folder's backups belong to.</summary>
        public const string SourceNoteName = "source-path.txt";

        /// <summary>
        /// Matches the stamp part of any backup name regardless of the file name, so a bare backup
        /// path can still be dated; group "n" is not captured here.
        /// </summary>
        static readonly Regex StampOnly = new Regex(
            @"\.(?<stamp>[0-9]{8}-[0-9]{9}Z?)(-[0-9]{1,4})?\.bak$",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        private readonly Func<DateTime> _clock;
        private readonly TimeZoneInfo _zone;

        public BackupStore(string root = null, int keep = 20, Func<DateTime> clock = null,
            TimeZoneInfo zone = null)
        {
            // The zone decides whether stamps carry a "Z" (UTC) or local wall time, so one store
            // must keep the same zone to compare its own stamps.
            _zone = zone ?? TimeZoneInfo.Local;
            // Keep below 1 would let Prune delete every backup, including the one just written.
            if (keep < 1) throw new ArgumentOutOfRangeException("keep");
            Root = root ?? DefaultRoot;
            Keep = keep;
            // The clock is injectable so tests can force two saves into the same millisecond.
            _clock = clock ?? (() => DateTime.UtcNow);
        }

        /// <summary>Where backups live by default, under LocalAppData.</summary>
        public static string DefaultRoot
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
                        Environment.SpecialFolderOption.Create),
                    "ScheduleLink", "Backups");
            }
        }

        public string Root { get; }

        /// <summary>How many backups each file keeps (oldest pruned first).</summary>
        public int Keep { get; }

        /// <summary>
        /// The folder for one file, named by a hash of the file's full path.
        /// </summary>
        /// <remarks>
        /// The hash is the identity, so same-named files never share a folder and a
        /// file's identity changes if it moves. On Windows the path is uppercased first
        /// (paths are case-insensitive there) so the same file always hashes the same way.
        /// Only the leading 16 bytes of the SHA-256 are used.
        /// </remarks>
        public string FolderFor(string sourcePath)
        {
            return Path.Combine(Root, PathHash(sourcePath));
        }

        public static string PathHash(string sourcePath)
        {
            string full = Path.GetFullPath(sourcePath);
            // Uppercasing here keeps "C:\a.xlsx" and "c:\A.XLSX" in one folder; other platforms
            // keep case, so those are two files.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) full = full.ToUpperInvariant();
            // 16 of the 32 hash bytes give a 32-character lowercase hex folder name.
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(full)), 0, 16)
                    .Replace("-", String.Empty).ToLowerInvariant();
        }

        /// <summary>Write one backup and prune the excess; returns the backup's full path.</summary>
        public string Save(string sourcePath, byte[] content)
        {
            // Resolving the path once here means the folder, the note and the file name all come
            // from the same absolute path.
            string full = Path.GetFullPath(sourcePath);
            string folder = FolderFor(full);
            Directory.CreateDirectory(folder);

            string note = Path.Combine(folder, SourceNoteName);
            // The note is written only once, so a hash folder keeps naming the first path that
            // produced it.
            if (!File.Exists(note))
                File.WriteAllText(note, full + Environment.NewLine, new UTF8Encoding(false));

            string fileName = Path.GetFileName(full);
            string stamp = Stamp(_clock(), _zone);

            // Continue numbering after any backup already written under the same stamp.
            Regex pattern = PatternFor(fileName);
            // Numbering starts after the highest suffix already on disk for this stamp: with
            // ".bak" and "-1.bak" present, the next is "-2".
            int next = 0;
            foreach (string existing in Directory.EnumerateFiles(folder))
            {
                Match match = pattern.Match(Path.GetFileName(existing));
                // Only the same stamp matters; suffixes restart at 0 for each new millisecond.
                if (!match.Success || match.Groups["stamp"].Value != stamp) continue;
                int n = match.Groups["n"].Success
                    ? int.Parse(match.Groups["n"].Value, CultureInfo.InvariantCulture)
                    : 0;
                next = Math.Max(next, n + 1);
            }

            int step = next;
            while (true)
            {
                string path = Path.Combine(folder, fileName + "." + stamp +
                    (step == 0 ? String.Empty : "-" + step.ToString(CultureInfo.InvariantCulture)) + ".bak");
                bool created = false;
                try
                {
                    // CreateNew makes the existence check atomic, so a concurrent save fails
                    // instead of overwriting a backup.
                    using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        created = true;
                        try
                        {
                            stream.Write(content, 0, content.Length);
                            // Flushing to disk before pruning means old copies are removed only once
                            // the new one is durable.
                            stream.Flush(true);
                        }
                        catch (IOException)
                        {
                            // An incomplete copy is not kept as a backup.
                            stream.Dispose();
                            SafeFileWriter.TryDelete(path);
                            throw;
                        }
                    }

                    // Pruning runs after the write, so the new backup counts toward Keep and the
                    // oldest ones go.
                    Prune(full);
                    return path;
                }
                catch (IOException) when (!created && File.Exists(path) && step < 9999)
                {
                    // Two saves in the same millisecond: take the next name over.
                    step++;
                }
            }
        }

        /// <summary>The file's own backups, oldest first (the folder also holds its note).</summary>
        public IReadOnlyList<string> List(string sourcePath)
        {
            string full = Path.GetFullPath(sourcePath);
            string folder = FolderFor(full);
            // A file that was never backed up has no folder; this returns empty rather than
            // creating one.
            if (!Directory.Exists(folder)) return Array.Empty<string>();

            Regex pattern = PatternFor(Path.GetFileName(full));
            // Backup names are checked against this file's exact name, so the note and other files
            // in the folder are ignored.
            return Directory.EnumerateFiles(folder)
                .Select(path => new { path, match = pattern.Match(Path.GetFileName(path)) })
                .Where(x => x.match.Success)
                .Select(x => new { x.path, x.match, stamp = ReadStamp(x.match.Groups["stamp"].Value, _zone) ?? DateTime.MinValue })
                .OrderBy(x => x.stamp)
                .ThenBy(x => x.match.Groups["stamp"].Value, StringComparer.Ordinal)
                .ThenBy(x => x.match.Groups["n"].Success ? int.Parse(x.match.Groups["n"].Value, CultureInfo.InvariantCulture) : 0)
                .Select(x => x.path)
                .ToList();
        }

        /// <summary>
        /// Deletes the file's backups beyond <see cref="Keep"/>, oldest first.
        /// </summary>
        public void Prune(string sourcePath)
        {
            IReadOnlyList<string> all = List(sourcePath);
            // With Keep 20 and 23 backups, indexes 0–2 (the three oldest) are deleted; with 20 or
            // fewer, nothing is.
            for (int i = 0; i < all.Count - Keep; i++)
            {
                try
                {
                    File.Delete(all[i]);
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    // A backup held open by something isn't worth failing a save over.
                }
            }
        }

        /// <summary>
        /// A sortable time in the given zone, accurate to the millisecond (9 digits after the date).
        /// </summary>
        private static string Stamp(DateTime moment, TimeZoneInfo zone)
        {
            // An Unspecified moment is taken as UTC, which matches the default clock.
            DateTime utc = moment.Kind == DateTimeKind.Local
                ? moment.ToUniversalTime()
                : DateTime.SpecifyKind(moment, DateTimeKind.Utc);

            // A UTC zone writes a "Z", so the stamp carries its own offset.
            if (zone.Equals(TimeZoneInfo.Utc))
                return utc.ToString("yyyyMMdd-HHmmssfff", CultureInfo.InvariantCulture) + "Z";

            // The local stamp drops its offset; ReadStamp must get the same zone to turn it back
            // into the right UTC time.
            return TimeZoneInfo.ConvertTimeFromUtc(utc, zone).ToString("yyyyMMdd-HHmmssfff", CultureInfo.InvariantCulture);
        }

        /// <summary>A backup's own timestamp, as UTC; null when the name doesn't carry one.</summary>
        private static DateTime? ReadStamp(string stamp, TimeZoneInfo zone)
        {
            // "Z" marks a UTC stamp; the digits alone can't tell which zone wrote them.
            bool isUtc = stamp.EndsWith("Z", StringComparison.OrdinalIgnoreCase);
            if (!DateTime.TryParseExact(isUtc ? stamp.Substring(0, stamp.Length - 1) : stamp,
                "yyyyMMdd-HHmmssfff", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsed))
                return null;

            if (isUtc) return DateTime.SpecifyKind(parsed, DateTimeKind.Utc);

            // Local wall time → UTC, so two machines in different zones order correctly.
            DateTime local = DateTime.SpecifyKind(parsed, DateTimeKind.Unspecified);
            // A wall time skipped by a clock change can't be converted; moving it an hour forward
            // lets the conversion succeed.
            if (zone.IsInvalidTime(local)) local = local.AddHours(1);
            return DateTime.SpecifyKind(TimeZoneInfo.ConvertTimeToUtc(local, zone), DateTimeKind.Utc);
        }

        /// <summary>
        /// When a backup file was written, read from the stamp in its name; false when the
        /// name carries none.
        /// </summary>
        public static bool TryReadTime(string backupPath, out DateTime utc)
        {
            // This overload assumes backups were stamped in this machine's local zone.
            return TryReadTime(backupPath, TimeZoneInfo.Local, out utc);
        }

        public static bool TryReadTime(string backupPath, TimeZoneInfo zone, out DateTime utc)
        {
            // The out value stays default whenever the result is false.
            utc = default(DateTime);
            if (String.IsNullOrEmpty(backupPath) || zone == null) return false;

            Match m = StampOnly.Match(Path.GetFileName(backupPath));
            if (!m.Success) return false;

            DateTime? stamp = ReadStamp(m.Groups["stamp"].Value, zone);
            if (!stamp.HasValue) return false;
            utc = stamp.Value;
            return true;
        }

        private static Regex PatternFor(string fileName)
        {
            // The name is escaped so dots or brackets in it match literally; suffixes longer than
            // 4 digits aren't matched, in line with the 9999 cap in Save.
            return new Regex(
                "^" + Regex.Escape(fileName) + @"\.(?<stamp>[0-9]{8}-[0-9]{9}Z?)(-(?<n>[0-9]{1,4}))?\.bak$",
                RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        }
    }
}
