using System.Collections.Generic;
using ScheduleLink.Core.Links;
using ScheduleLink.Core.Word;

namespace ScheduleLink.Core.WriteBack
{
    /// <summary>Safe write-backs to a Word document.</summary>
    public sealed class WordWriteBack
    {
        /// <summary>
        /// Every write goes through this writer, which receives the fingerprint taken when the file
        /// was loaded.
        /// </summary>
        private readonly SafeFileWriter _writer;

        public WordWriteBack(SafeFileWriter writer = null)
        {
            _writer = writer ?? new SafeFileWriter(null);
        }

        /// <summary>
        /// Rewrites the document's notes to match the given list, in the same order.
        /// Nothing else in the package is changed.
        /// </summary>
        public WriteBackResult EditNotes(string path, FileFingerprint loaded, IReadOnlyList<string> notes, WordNotesEditOptions options = null)
        {
            // The writer passes in the current bytes and saves what the delegate returns. Any
            // refusal thrown during the edit or by Save propagates out of the delegate.
            return _writer.Write(path, loaded, bytes =>
            {
                var editor = WordNotesEditor.Open(bytes);
                editor.EditNotes(notes, options);
                return editor.Save();
            });
        }
    }
}
