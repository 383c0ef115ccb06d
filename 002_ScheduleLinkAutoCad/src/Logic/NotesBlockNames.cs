using System.Collections.Generic;
using ScheduleLink.Ui.Links;

namespace ScheduleLink.AutoCad.Logic
{
    /// <summary>
    /// Block definition names for the text in the notes list, made unique with
    /// ViewNames.Unique.
    /// </summary>
    public static class NotesBlockNames
    {
        public const string Prefix = "NOTES-";

        /// <summary>
        /// A name that already starts with the prefix is not given it twice; an
        /// empty one becomes GENERAL NOTES.
        /// </summary>
        public static string For(string name, IEnumerable<string> existing)
        {
            // A leading prefix is removed once, then added back, so "NOTES-DOORS" stays
            // "NOTES-DOORS" rather than "NOTES-NOTES-DOORS".
            var title = ViewNames.Clean(name);
            if (title.StartsWith(Prefix, System.StringComparison.OrdinalIgnoreCase))
                title = title.Substring(Prefix.Length).TrimStart();
            if (title.Length == 0) title = "GENERAL NOTES";
            return ViewNames.Unique(Prefix + title, existing);
        }
    }
}
