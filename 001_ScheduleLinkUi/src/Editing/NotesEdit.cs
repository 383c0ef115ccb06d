using ScheduleLink.Core.Excel;
using ScheduleLink.Core.Layout;
using ScheduleLink.Core.WriteBack;
using ScheduleLink.Core.Word;
using ScheduleLink.Ui.Hosting;

namespace ScheduleLink.Ui.Editing;

/// <summary>What the notes dialog needs, read out of the confirmed source.</summary>
public sealed class NotesEditInfo
{
    internal NotesEditInfo(string linkName, string path, LinkKind kind, string sheetName,
        CellReference? heading, IReadOnlyList<string> lines, int linesAboveNotes,
        bool sheetHasFormulas = false)
    {
        SheetHasFormulas = sheetHasFormulas;
        LinkName = linkName;
        Path = path;
        Kind = kind;
        SheetName = sheetName;
        Heading = heading;
        Lines = lines;
        LinesAboveNotes = linesAboveNotes;
    }

    public bool SheetHasFormulas { get; }

    public string LinkName { get; }

    /// <summary>The confirmed path of the source workbook or document.</summary>
    public string Path { get; }

    public string FileName => System.IO.Path.GetFileName(Path);

    public LinkKind Kind { get; }

    public string Program => Kind == LinkKind.WordNotes ? "Word" : "Excel";

    /// <summary>The sheet the notes block is on. Null for Word.</summary>
    public string SheetName { get; }

    /// <summary>The heading the editor will keep on top, when the block has one.</summary>
    public CellReference? Heading { get; }

    /// <summary>The notes as the owner sees them.</summary>
    public IReadOnlyList<string> Lines { get; }

    /// <summary>How many lines sit above the first note.</summary>
    public int LinesAboveNotes { get; }
}

/// <summary>Reads a link's notes block and writes the owner's version back through the write-back core.</summary>
public static class NotesEdits
{
    /// <summary>
    /// Reads the linked Excel notes block the cell belongs to.
    /// </summary>
    public static NotesEditInfo DescribeExcel(EditSourceCheck source, CellReference sourceCell, out EditProblem problem)
    {
        if (source == null) throw new ArgumentNullException(nameof(source));
        // The source's own problem is passed out first, so a failed check reaches the caller with
        // no further reading.
        problem = source.Problem;
        if (!source.Ok) return null;

        var record = source.Record;

        try
        {
            Worksheet sheet;
            using (var stream = source.Snapshot.OpenStream())
            {
                sheet = new WorkbookReader().ReadSheet(stream, record.Options.SheetName);
            }

            // The layout decides which rows are notes; the block is found from it before the
            // editor opens the bytes.
            var layout = new TableLayoutEngine().Layout(sheet);

            var block = BlockOf(layout, sourceCell);
            // A cell that belongs to no notes block is one of the schedule's own cells and is sent
            // to Edit Cell.
            if (block == null)
            {
                problem = new EditProblem("These are not notes",
                    sourceCell + " on '" + sheet.Name + "' is not part of a notes block under or beside the "
                        + "schedule. Use Edit Cell to change it. " + EditMessages.NothingWritten,
                    WriteBackRefusal.NotesLayout);
                return null;
            }

            var heading = HeadingOf(block);

            // With more than one block on the sheet, a block without a heading cannot be told
            // apart from the others.
            if (!heading.HasValue && layout.Notes.Count > 1)
            {
                problem = new EditProblem("These notes have no heading",
                    "'" + sheet.Name + "' has more than one block of notes and this one has no heading (such as "
                        + "NOTES:), so Schedule Link cannot be sure which rows to change. Add a heading above "
                        + "them in Excel, or edit them in Excel. " + EditMessages.NothingWritten,
                    WriteBackRefusal.NotesLayout);
                return null;
            }

            // Read with the same engine that writes, so what the dialog shows is what would be replaced.
            var bytes = source.Snapshot.Bytes;
            var editor = WorkbookEditor.Open(bytes);
            // A workbook that needs a password to change is refused here, before the dialog is
            // shown, not at write time.
            editor.RefuseIfPasswordToModify();
            var lines = editor.ReadNotes(sheet.Name, new ExcelNotesOptions { Heading = heading });

            // Any formula on the sheet is recorded, not only those inside the block, so the dialog
            // can warn about values that update later.
            var hasFormulas = sheet.Cells.Any(c => c.HasFormula);

            return new NotesEditInfo(record.Name, source.Path, LinkKind.ExcelSchedule,
                sheet.Name, heading, lines, linesAboveNotes: heading.HasValue ? 1 : 0,
                sheetHasFormulas: hasFormulas);
        }
        catch (WorkbookReadException ex)
        {
            problem = EditMessages.Unreadable(source.Path, ex.Message);
        }
        catch (WriteBackRefusedException ex)
        {
            problem = EditMessages.FromRefusal(ex, source.Path, "Excel");
        }

        return null;
    }

    /// <summary>
    /// Reads the linked Word notes block.
    /// </summary>
    public static NotesEditInfo DescribeWord(EditSourceCheck source, out EditProblem problem)
    {
        if (source == null) throw new ArgumentNullException(nameof(source));
        problem = source.Problem;
        if (!source.Ok) return null;

        var record = source.Record;

        try
        {
            var document = WordNotesEditor.Open(source.Snapshot.Bytes).Read(
                new WordReadOptions { IncludeLinesAboveFirstNote = record.WordOptions?.IncludeLinesAboveFirstNote ?? false });

            var lines = document.Notes.Select(n => n.Text).ToList();
            if (lines.Count == 0)
            {
                problem = new EditProblem("The document has no notes to edit",
                    record.Name + " has no numbered notes. " + EditMessages.NothingWritten,
                    WriteBackRefusal.NotesLayout);
                return null;
            }

            // Counts the lines before the first note that the read returned, so the dialog can
            // keep them out of the editable notes.
            var above = document.Lines.Count(l => l.IsAboveFirstNote);

            return new NotesEditInfo(record.Name, source.Path, LinkKind.WordNotes,
                null, null, lines, above);
        }
        catch (WriteBackRefusedException ex)
        {
            problem = EditMessages.FromRefusal(ex, source.Path, "Word");
        }
        catch (WordReadException ex)
        {
            problem = EditMessages.Unreadable(source.Path, ex.Message);
        }

        return null;
    }

    /// <summary>
    /// Writes the owner's notes back through the write-back core and reports what happened.
    /// </summary>
    public static EditOutcome Write(LinkRecord record, NotesEditInfo info,
        IReadOnlyList<string> lines, bool renumber, SafeFileWriter writer = null)
    {
        if (record == null) throw new ArgumentNullException(nameof(record));
        if (info == null) throw new ArgumentNullException(nameof(info));
        if (lines == null) throw new ArgumentNullException(nameof(lines));

        // Without a recorded fingerprint the write core cannot confirm the file, so the edit is
        // refused before any work.
        if (record.Fingerprint == null)
        {
            return EditOutcome.Refused(EditMessages.ChangedSinceDrawn(record.Name, info.Path, info.Program));
        }

        // Deleting every line would leave a block the next edit could not reach.
        var cleaned = NotesLines.Clean(lines);
        if (cleaned.Count == 0)
        {
            return EditOutcome.Refused(new EditProblem("At least one note is needed",
                "To remove every note, delete them in " + info.Program + ". Nothing was written.",
                WriteBackRefusal.InvalidValue, true));
        }

        // The summary with renumbering goes into the notice; the check on the next line ignores
        // renumbering, so renumbering alone writes nothing.
        var diff = NotesDiff.Summarize(info.Lines, cleaned, renumber);
        if (!NotesDiff.Summarize(info.Lines, cleaned, false).Any)
            return EditOutcome.Unchanged("The notes already say that; nothing was written.");

        // The notice is built before writing but shown only by the outcome, after the write
        // succeeds.
        var toast = $"Wrote the notes to {info.FileName} ({diff.Describe().ToLowerInvariant()}).";

        if (info.Kind == LinkKind.WordNotes)
        {
            return EditOutcome.Run(info.Path, "Word",
                () => new WordWriteBack(writer).EditNotes(info.Path, record.Fingerprint, cleaned,
                    new WordNotesEditOptions { Renumber = renumber }), toast);
        }

        return EditOutcome.Run(info.Path, "Excel",
            () => new ExcelWriteBack(writer).EditNotes(info.Path, record.Fingerprint, info.SheetName, cleaned,
                new ExcelNotesOptions { Heading = info.Heading, Renumber = renumber }), toast);
    }

    /// <summary>The notes block a workbook cell belongs to, or null for one of the schedule's own cells.</summary>
    public static NoteBlock BlockOf(TableLayout layout, CellReference cell)
    {
        // Matches on the source cell of any run in any line, so a click on any part of a note
        // finds its block.
        return layout.Notes.FirstOrDefault(b => b.Lines.Any(l => l.Runs.Any(r => r.Source.Equals(cell))));
    }

    /// <summary>
    /// The heading the block starts with: the source cell of the first line, when the layout
    /// read that line as a heading; otherwise null.
    /// </summary>
    public static CellReference? HeadingOf(NoteBlock block)
    {
        var first = block.Lines.FirstOrDefault();
        // Only a first line the layout marked as a heading counts; a heading line with no runs has
        // no cell to keep.
        if (first == null || !first.IsHeading || first.Runs.Count == 0) return null;
        return first.Runs[0].Source;
    }
}
