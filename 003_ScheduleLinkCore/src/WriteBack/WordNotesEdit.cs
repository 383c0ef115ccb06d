namespace ScheduleLink.Core.WriteBack
{
    /// <summary>
    /// Options for <see cref="WordNotesEdit"/>.
    /// </summary>
    public sealed class WordNotesEditOptions
    {
        /// <summary>Whether the notes are renumbered after the edits. Defaults on.</summary>
        public bool Renumber { get; set; } = true;
    }

    /// <summary>What the rewrite changed.</summary>
    public sealed class WordNotesEditResult
    {
        /// <summary>
        /// Counts of the rewrite as computed by the caller. The constructor does not check them
        /// against each other.
        /// </summary>
        internal WordNotesEditResult(int notesBefore, int notesAfter, int changed, int added, int removed)
        {
            // NotesBefore comes from the original file and NotesAfter from the output, so
            // NotesAfter is expected to equal NotesBefore plus Added minus Removed.
            NotesBefore = notesBefore;
            NotesAfter = notesAfter;
            // Changed counts edited notes only, separately from Added and Removed.
            Changed = changed;
            Added = added;
            Removed = removed;
        }

        /// <summary>Notes in the original file.</summary>
        public int NotesBefore { get; }

        /// <summary>Notes written to the output.</summary>
        public int NotesAfter { get; }

        /// <summary>Notes whose text was changed.</summary>
        public int Changed { get; }

        /// <summary>Notes added.</summary>
        public int Added { get; }

        /// <summary>Notes removed.</summary>
        public int Removed { get; }
    }
}
