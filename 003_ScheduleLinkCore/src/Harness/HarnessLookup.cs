using System;
using System.Collections.Generic;

namespace ScheduleLink.Core.Harness
{
    /// <summary>
    /// Finds the object a Link run was asked about, by the file its diagnostic names - not by an
    /// index and not by insertion order. A host that creates anything during a run (a self-test
    /// table, a view, a block) shifts the order, and a caller that takes "the last one" then operates
    /// on the wrong schedule; naming the source file is the stable identity the links carry.
    /// </summary>
    public static class HarnessLookup
    {
        /// <summary>
        /// The item whose source path ends in the named file, compared without regard to case so a
        /// checklist's spelling still matches a file recorded with a different one. Null when no item
        /// names that file: the caller treats that as a diagnostic, not as an empty success.
        /// </summary>
        public static T BySourceFile<T>(IEnumerable<T> items, Func<T, string> fullPath, string fileName)
            where T : class
        {
            if (items == null)
            {
                throw new ArgumentNullException(nameof(items));
            }
            if (fullPath == null)
            {
                throw new ArgumentNullException(nameof(fullPath));
            }

            foreach (T item in items)
            {
                string path = fullPath(item);
                // An item with no path can never match, so it is skipped.
                if (string.IsNullOrEmpty(path))
                {
                    continue;
                }

                // Both separators are checked, so paths written either way give the same leaf
                // name.
                int separator = path.LastIndexOfAny(new[] { '\\', '/' });
                string leaf = separator < 0 ? path : path.Substring(separator + 1);
                if (string.Equals(leaf, fileName, StringComparison.OrdinalIgnoreCase))
                {
                    // The first match in enumeration order wins, so two items naming the same file
                    // resolve to the earlier one.
                    return item;
                }
            }
            return null;
        }
    }
}
