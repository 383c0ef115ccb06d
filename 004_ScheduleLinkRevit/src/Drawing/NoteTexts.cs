using Autodesk.Revit.DB;
using ScheduleLink.Revit.Logic;
using ScheduleLink.Ui.Drawing;

namespace ScheduleLink.Revit.Drawing;

/// <summary>
/// Text notes holding notes exactly as the sheet showed them: real paragraphs
/// with real numbering, a bullet or a lettered point, according to the rule
/// each one carried.
/// </summary>
public static class NoteTexts
{
    /// <summary>
    /// A note holding the given notes, topmost-left at the given point, in the
    /// given paper width.
    /// </summary>
    public static TextNote Create(
        Document doc, View view, XYZ topLeft, double widthFeet,
        ElementId typeId, IReadOnlyList<NoteParagraph> paragraphs,
        ICollection<string> problems)
    {
        var options = new TextNoteOptions(typeId)
        {
            // The note hangs from its top-left corner and grows downwards.
            HorizontalAlignment = HorizontalTextAlignment.Left,
            VerticalAlignment = VerticalTextAlignment.Top,
        };
        // The requested width is kept within the type's allowed range before Create, so the width
        // passed to Revit is always one the type accepts.
        double width = Clamp(doc, typeId, widthFeet);
        // The note is made with a single space, not empty text, and its real content goes on
        // afterwards through Apply, so one path writes the formatting for both new and refreshed
        // notes.
        TextNote note = TextNote.Create(doc, view.Id, topLeft, width, " ", options);
        Apply(note, paragraphs, problems);
        return note;
    }

    /// <summary>
    /// Makes a note's text the given paragraphs, each with the list bullet or
    /// lettering its rule gave it and a real indent. Text beyond what a note
    /// allows is left out, and that is noted as a problem.
    /// </summary>
    public static void Apply(
        TextNote note, IReadOnlyList<NoteParagraph> paragraphs,
        ICollection<string> problems)
    {
        var formatted = new FormattedText();

        // The plain text and its paragraph and format ranges, kept within the
        // note's own deepest indent level.
        NoteTextFormat format = NoteTextFormat.Build(paragraphs, formatted.GetMaximumIndentLevel());
        if (format.Truncated)
            problems.Add("The notes are longer than a Revit text note allows (30,000 characters); the end was left out.");
        formatted.SetPlainText(format.PlainText);
        // Lengths are read back from what the note actually holds, not from the built text, so
        // every range below stays inside it even when the text was cut short.
        int length = formatted.GetPlainText().Length;

        foreach (NoteParagraphRange paragraph in format.Paragraphs)
        {
            // Ranges come in text order, so once one starts past the end, none after it can fit
            // and the loop stops.
            if (paragraph.Start >= length) break;
            // A range that runs over the end is cut down to it; with a length of 20 and a
            // paragraph at 15 of length 10, the range becomes 15 to 20.
            var range = new TextRange(paragraph.Start, Math.Min(paragraph.Length, length - paragraph.Start));
            formatted.SetListType(range, ListTypeOf(paragraph.Style));
            if (paragraph.IndentLevel > 0)
                formatted.SetIndentLevel(range, paragraph.IndentLevel);
            // Bullets carry no number, so a start number is set only on numbered and lettered
            // styles.
            if (paragraph.StartNumber is int start && paragraph.Style != NoteListStyle.Bullet)
            {
                // The start number is clamped into the note's own allowed range first; the catch
                // then drops any start number Revit still refuses, so the paragraph keeps its
                // default numbering and the list type stays set.
                int from = Math.Max(formatted.GetMinimumListStartNumber(),
                    Math.Min(formatted.GetMaximumListStartNumber(), start));
                try { formatted.SetListStartNumber(range, from); }
                catch (global::Autodesk.Revit.Exceptions.ArgumentException) { }
            }
        }
        foreach (NoteFormatRange run in format.Formats)
        {
            // The same cut-off rule as for paragraphs: a run past the end stops the loop and a run
            // over the end is shortened.
            if (run.Start >= length) break;
            var range = new TextRange(run.Start, Math.Min(run.Length, length - run.Start));
            if (run.Bold) formatted.SetBoldStatus(range, true);
            if (run.Italic) formatted.SetItalicStatus(range, true);
            if (run.Underline) formatted.SetUnderlineStatus(range, true);
        }

        // Nothing reaches the note until this call, so a failure partway through leaves the note's
        // earlier text in place.
        note.SetFormattedText(formatted);
    }

    /// <summary>
    /// Any style without its own case, bullets included, becomes a bullet.
    /// </summary>
    public static ListType ListTypeOf(NoteListStyle style) => style switch
    {
        NoteListStyle.Numbers => ListType.ArabicNumbers,
        NoteListStyle.LowerLetters => ListType.LowerCaseLetters,
        NoteListStyle.UpperLetters => ListType.UpperCaseLetters,
        _ => ListType.Bullet,
    };

    /// <summary>
    /// The given width, kept within Revit's own limits for the type — read
    /// back rather than hard-coded, because they vary by font size.
    /// </summary>
    private static double Clamp(Document doc, ElementId typeId, double widthFeet)
    {
        double min = TextElement.GetMinimumAllowedWidth(doc, typeId);
        double max = TextElement.GetMaximumAllowedWidth(doc, typeId);
        double width = widthFeet;
        // A maximum of zero or less is treated as no upper limit; the minimum always wins, so a
        // width below it is raised to it.
        if (max > 0) width = Math.Min(width, max);
        return Math.Max(width, min);
    }
}
