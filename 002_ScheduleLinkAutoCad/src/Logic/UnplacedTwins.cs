namespace ScheduleLink.AutoCad.Logic
{
    /// <summary>
    /// Joins a link that file discovery has found into one the drawing already
    /// holds, when the two are written in different ways but name the same
    /// file and sheet.
    /// </summary>
    /// <remarks>
    ///     A drawing's own path for a file may be written down relative, or
    /// with a different case than the folder's own.  Discovery reports the
    /// absolute path, so neither string names the other and the two landed as
    /// two links, doing twice the work.  A link that is already placed is
    /// left alone, so the matching is narrower: only an unplaced link that
    /// names the same file on the same sheet.
    /// </remarks>
    public static class UnplacedTwins
    {
        /// <summary>
        /// Whether a newly recorded link names the same unplaced link.
        /// </summary>
        /// <remarks>
        ///     Only two things are compared: the file and the sheet.
        /// </remarks>
        public static bool Replaces(string existingPath, string existingSheet,
            bool existingIsSplitOrNotes, int existingReferences,
            string newPath, string newSheet, bool newIsSplit)
        {
            // Split or notes links and any link with references are never merged.
            if (existingIsSplitOrNotes || newIsSplit || existingReferences != 0)
                return false;
            // Blank paths never match, even each other.
            if (string.IsNullOrWhiteSpace(existingPath)
                || string.IsNullOrWhiteSpace(newPath)) return false;
            // A null sheet counts as an empty one.
            if (!string.Equals(existingSheet ?? "", newSheet ?? "",
                System.StringComparison.OrdinalIgnoreCase)) return false;
            // Comparison ignores case, so "Plans\A.xlsx" and "C:\plans\a.xlsx" can match once made
            // absolute.
            return string.Equals(Full(existingPath), Full(newPath),
                System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The same absolute path whether written as in a drawing or as the
        /// folder is; path separators and any trailing one are not part of
        /// which file is meant.
        /// </summary>
        static string Full(string path)
        {
            try
            {
                // A relative path is resolved against the process's current directory.
                return System.IO.Path.GetFullPath(path).TrimEnd(
                    System.IO.Path.DirectorySeparatorChar,
                    System.IO.Path.AltDirectorySeparatorChar);
            }
            catch (System.Exception ex) when (
                ex is System.ArgumentException || ex is System.NotSupportedException
                || ex is System.IO.PathTooLongException || ex is System.Security.SecurityException)
            {
                // A path that cannot be resolved is compared as written, only trimmed.
                return path.Trim();
            }
        }
    }
}
