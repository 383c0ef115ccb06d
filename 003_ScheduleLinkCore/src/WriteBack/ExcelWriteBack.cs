using System;
using System.Globalization;
using ScheduleLink.Core.Excel;
using ScheduleLink.Core.Links;

namespace ScheduleLink.Core.WriteBack
{
    /// <summary>
    /// Writes edits made to an Excel workbook back to the file. Everything goes
    /// through <see cref="SafeFileWriter"/>, so a rename, a delete, another program
    /// saving, or a lock file appearing while the edit is being typed all refuse the
    /// save instead of overwriting the wrong file.
    /// </summary>
    public sealed class ExcelWriteBack
    {
        private readonly SafeFileWriter _writer;
        private readonly CultureInfo _culture;

        public ExcelWriteBack(SafeFileWriter writer = null, CultureInfo culture = null)
        {
            _writer = writer ?? new SafeFileWriter();
            // Without a culture the workbook is opened with the invariant culture, so typed text
            // reads the same on every machine unless a caller chooses otherwise.
            _culture = culture ?? CultureInfo.InvariantCulture;
        }

        /// <summary>
        /// The date a date cell would actually hold, spelled out, so the form can
        /// say plainly what it will store rather than leaving the reader to guess
        /// how their own typing was read.
        /// </summary>
        public static string DescribeTypedDate(string text, CultureInfo culture)
        {
            return TypedValueParser.DescribeDate(text, culture);
        }

        /// <summary>
        /// Reads the number being typed into a NUMBER cell, together with its
        /// second reading when the culture gives the text two. The form can show
        /// this as a note while the Save button follows <see cref="EditCell"/>'s
        /// verdict. Blank and unparseable text give no reading.
        /// </summary>
        public static TypedNumberReading ReadTypedNumber(
            string text, CultureInfo culture, bool percentCell = false)
        {
            var input = text ?? string.Empty;
            var kind = TypedValueParser.ParseNumber(input, percentCell, culture, out var value, out var second);
            // Only a plain or two-way reading gives a result; blank, unparseable and any other
            // kinds give null.
            if (kind != TypedNumberKind.Number && kind != TypedNumberKind.Ambiguous)
            {
                return null;
            }
            // A typed "%" means the parsed value is a fraction, so it is scaled back by 100 for
            // display; in a percent cell without the sign the number shows as typed. Typing "12%"
            // shows "12%", not "0.12%".
            var typedPercent = percentCell && input.Trim().EndsWith("%", StringComparison.Ordinal);
            var scale = typedPercent ? 100 : 1;
            var suffix = percentCell ? "%" : string.Empty;
            // Both readings go through the same scaling and suffix, so the value and its
            // alternative can be compared side by side.
            string Show(double v) => TypedValueParser.Unambiguous(v * scale, culture) + suffix;
            return new TypedNumberReading(kind == TypedNumberKind.Ambiguous,
                Show(value), kind == TypedNumberKind.Ambiguous ? Show(second) : null);
        }

        /// <summary>
        /// Sets one cell, refusing when the file changed after it was loaded or
        /// another program has it open. The saved bytes are whatever
        /// <see cref="WorkbookEditor.EditCell"/> leaves in the workbook.
        /// </summary>
        public WriteBackResult EditCell(
            string path, FileFingerprint loaded, string sheetName, CellReference cell, string typed)
        {
            return Apply(path, loaded, editor => editor.EditCell(sheetName, cell, typed));
        }

        public WriteBackResult SetColumnWidth(
            string path, FileFingerprint loaded, string sheetName, int column, double width)
        {
            return Apply(path, loaded, editor => editor.SetColumnWidth(sheetName, column, width));
        }

        /// <summary>
        /// Writes a notes block back to its worksheet, refusing the same things a
        /// cell edit refuses.
        /// </summary>
        public WriteBackResult EditNotes(string path, FileFingerprint loaded, string sheetName,
            System.Collections.Generic.IReadOnlyList<string> lines, ExcelNotesOptions options = null)
        {
            return Apply(path, loaded, editor => editor.EditNotes(sheetName, lines, options));
        }

        /// <summary>
        /// Every edit runs inside the writer's checked transform: the workbook is opened from
        /// exactly the bytes that passed the fingerprint check, and what it saves is the drafted
        /// content.
        /// </summary>
        public WriteBackResult Apply(string path, FileFingerprint loaded, Action<WorkbookEditor> edit)
        {
            if (edit == null)
            {
                throw new ArgumentNullException(nameof(edit));
            }

            return _writer.Write(path, loaded, content =>
            {
                var editor = WorkbookEditor.Open(content, _culture);
                // An exception thrown by the edit escapes the transform before anything is
                // drafted, so the file is left untouched.
                edit(editor);
                return editor.Save();
            });
        }
    }
}
