using System;
using System.IO;

namespace ScheduleLink.Core.Harness
{
    /// <summary>Keeps a self-test's files inside the folder it was given.</summary>
    internal static class TestRoot
    {
        /// <summary>
        /// Null when <paramref name="path"/> is <paramref name="root"/> or lies under it, otherwise
        /// the reason, worded to follow a subject ("The plan is outside ...").
        /// </summary>
        public static string? Check(string root, string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return "has no path.";
            string fullRoot, fullPath;
            try
            {
                fullRoot = Full(root);
                fullPath = Full(path);
            }
            catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex is PathTooLongException)
            {
                return "is not a valid path: " + path;
            }
            // A sibling that only starts with the root's name ("C:\SL-Test2") is not inside it.
            if (SamePath(fullRoot, fullPath) ||
                fullPath.StartsWith(fullRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                return null;
            return "is outside " + fullRoot + ": " + fullPath;
        }

        /// <summary>Both paths name the same place once made full, ignoring case and a trailing separator.</summary>
        public static bool SamePath(string a, string b)
        {
            if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b))
                return false;
            try
            {
                return string.Equals(Full(a), Full(b), StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex is PathTooLongException)
            {
                return false;
            }
        }

        private static string Full(string path) =>
            Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }
}
