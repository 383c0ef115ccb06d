using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ScheduleLink.Core.WriteBack
{
    /// <summary>
    /// The lock files an Office application leaves beside a document while the
    /// document is open in it, and how to find one.
    ///
    /// Overwriting a workbook with the file open in Excel works at the byte level and
    /// is still a mistake: Excel holds its own copy in memory, so its next save puts
    /// that copy back over the edit. The host refuses rather than trying to guess
    /// which copy a save lands on.
    /// </summary>
    public static class OfficeLockFiles
    {
        /// <summary>The lock-file names that would exist for a document of this name.</summary>
        public static IReadOnlyList<string> CandidateNames(string fileName)
        {
            if (fileName == null) throw new ArgumentNullException(nameof(fileName));
            // Only the file name matters; lock files sit in the same directory as the document.
            var name = Path.GetFileName(fileName);
            var candidates = new List<string>();
            var extension = Path.GetExtension(name);
            if (WordExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase))
            {
                // Word drops the first characters of a long stem, so its lock
                // file name is no longer than the document's own.
                candidates.Add("~$" + WordShortened(name));
            }
            else
            {
                candidates.Add("~$" + name);
            }
            // The ".~lock.name#" form is also checked for every document type, alongside the "~$"
            // form.
            candidates.Add(".~lock." + name + "#");
            return candidates;
        }

        /// <summary>
        /// The lock file present beside the document whose path is given, or null
        /// when there is none. A directory that cannot be read is treated as one
        /// with no lock file.
        /// </summary>
        public static string FindLockFile(string path)
        {
            if (path == null) throw new ArgumentNullException(nameof(path));
            var full = Path.GetFullPath(path);
            var directory = Path.GetDirectoryName(full);
            // A missing directory has no lock file to find; the missing document itself is
            // reported elsewhere.
            if (directory == null || !Directory.Exists(directory))
            {
                return null;
            }
            var candidates = CandidateNames(full);
            IEnumerable<string> entries;
            try
            {
                entries = Directory.EnumerateFiles(directory);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return null;
            }
            foreach (var entry in entries)
            {
                var entryName = Path.GetFileName(entry);
                // Names are compared ignoring case, as file names usually are on the platforms
                // that leave these lock files.
                if (candidates.Any(c => string.Equals(c, entryName, StringComparison.OrdinalIgnoreCase)))
                {
                    return entry;
                }
            }
            return null;
        }

        private static readonly string[] WordExtensions =
            { ".docx", ".docm", ".dotx", ".dotm", ".doc", ".rtf" };

        /// <summary>
        /// The part of a document's name Word keeps after its "~$" prefix: a stem
        /// of eight or more characters loses its first two, a stem of seven loses
        /// its first one, and a shorter name is kept whole.
        /// </summary>
        internal static string WordShortened(string name)
        {
            var extension = Path.GetExtension(name);
            var stem = name.Substring(0, name.Length - extension.Length);
            // A 10-character stem such as "report2024" keeps "port2024" after the prefix, so
            // "~$port2024.docx" has the same length as the document name.
            if (stem.Length >= 8) return stem.Substring(2) + extension;
            if (stem.Length == 7) return stem.Substring(1) + extension;
            return name;
        }
    }
}
