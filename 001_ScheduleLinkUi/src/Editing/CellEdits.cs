using System.Globalization;
using System.IO;
using System.Linq;
using ScheduleLink.Core.Excel;
using ScheduleLink.Core.Formatting;
using ScheduleLink.Core.Layout;
using ScheduleLink.Core.WriteBack;
using ScheduleLink.Ui.Hosting;

namespace ScheduleLink.Ui.Editing;

/// <summary>
/// What one cell's edit panel says about a cell: which row and column it sits under, what it
/// looks like now, and what it is, in words a customer will recognise rather than types. IO-free
/// so tests drive them with no window.
/// </summary>
public sealed class CellEditInfo
{
    internal CellEditInfo(string linkName, string path, string sheetName, CellReference cell,
        string heading, string rowLabel, string currentText, CellValueKind kind,
        bool drawnRangeHasFormulas = false, bool isDate = false, bool isPercent = false)
    {
        IsPercent = isPercent;
        DrawnRangeHasFormulas = drawnRangeHasFormulas;
        // A cell styled as a date counts as a date even when its stored kind is a number, so the
        // date preview and hint apply to it.
        IsDate = isDate || kind == CellValueKind.Date;
        LinkName = linkName;
        Path = path;
        SheetName = sheetName;
        Cell = cell;
        Heading = heading;
        RowLabel = rowLabel;
        CurrentText = currentText;
        Kind = kind;
    }

    /// <summary>The link's name.</summary>
    public string LinkName { get; }

    /// <summary>Where the workbook is.</summary>
    public string Path { get; }

    /// <summary>The workbook's lone file name, for prompts.</summary>
    public string FileName => System.IO.Path.GetFileName(Path);

    /// <summary>Its lone sheet.</summary>
    public string SheetName { get; }

    /// <summary>The cell the edit will write.</summary>
    public CellReference Cell { get; }

    /// <summary>The column heading above the chosen cell; empty when there is none.</summary>
    public string Heading { get; }

    /// <summary>The row's own label; empty when there is none.</summary>
    public string RowLabel { get; }

    /// <summary>What the cell reads now (the displayed text).</summary>
    public string CurrentText { get; }

    /// <summary>The cell's simple kind: number, date, text, true/false or empty.</summary>
    public CellValueKind Kind { get; }

    /// <summary>True when any cell of the drawn table is backed by a formula, so the panel tells
    /// the customer the formulas are kept rather than replaced by the value they compute now.</summary>
    public bool DrawnRangeHasFormulas { get; }

    /// <summary>Is this a date-kind cell, whose edit the panel reads as one typed date? True for
    /// a <see cref="CellValueKind.Date"/> cell and for any cell styled as a date or time, which
    /// can arrive as a plain number.</summary>
    public bool IsDate { get; }

    /// <summary>
    /// The plain-language result of <paramref name="typed"/> on a date cell: what it will be
    /// stored as; null when the cell is not a date or the text is not read as a date.
    /// </summary>
    public string? DatePreview(string typed, CultureInfo culture)
    {
        if (!IsDate)
        {
            return null;
        }

        string? reading = ExcelWriteBack.DescribeTypedDate(typed, culture);
        return reading is not null
            ? $"Will be stored as {reading}."
            : null;
    }

    /// <summary>True when this cell is styled as a percentage, so a typed 40 means 40%.
    /// False for a non-percent cell or a date cell.</summary>
    public bool IsPercent { get; }

    /// <summary>
    /// The plain-language result of <paramref name="typed"/> on a number cell: null when the cell
    /// is not a number or empty, the text is not read as a number, or the text holds no punctuation
    /// (silence while typing); a "will be stored as" line when punctuation was accepted; and the
    /// ambiguity note when the punctuation can be read two ways.
    /// </summary>
    public string? NumberPreview(string typed, CultureInfo culture)
    {
        // Empty cells take number previews too, because a number typed there is stored as a
        // number.
        if (IsDate || Kind != CellValueKind.Number && Kind != CellValueKind.Empty)
        {
            return null;
        }

        TypedNumberReading? reading = ExcelWriteBack.ReadTypedNumber(typed ?? string.Empty, culture, IsPercent);
        if (reading is null)
        {
            return null;
        }

        if (reading.IsAmbiguous)
        {
            // An ambiguous reading is shown before the punctuation test, so it is shown even for
            // text the plain-number rule would leave silent.
            return $"\"{typed!.Trim()}\" can mean {reading.Value} or {reading.Alternative}. Choose which one to store.";
        }

        // No line for a plain 1234 or -5: it speaks for itself. Only typed punctuation earns the reading.
        return typed!.Trim().IndexOfAny(new[] { ',', '.', ' ', '\u00A0', '\u202F', '\'', '’' }) >= 0
            ? $"Will be stored as {reading.Value}."
            : null;
    }

    /// <summary>
    /// The two readings an ambiguous typed number offers, or null when there is nothing to choose.
    /// Kept separate from <see cref="NumberPreview"/> so its words stay free of bracketed literals.
    /// </summary>
    public (string Value, string Alternative)? NumberChoices(string typed, CultureInfo culture)
    {
        if (IsDate || Kind != CellValueKind.Number && Kind != CellValueKind.Empty)
        {
            return null;
        }

        TypedNumberReading? reading = ExcelWriteBack.ReadTypedNumber(typed ?? string.Empty, culture, IsPercent);
        return reading is not null && reading.IsAmbiguous ? (reading.Value, reading.Alternative!) : null;
    }

    /// <summary>
    /// Plain language about what a typed value will become in this cell, in the machine's
    /// <see cref="CultureInfo.CurrentCulture"/>; <see cref="TypeHintFor"/> takes the culture
    /// explicitly.
    /// </summary>
    public string TypeHint => TypeHintFor(CultureInfo.CurrentCulture);

    /// <summary>
    /// <see cref="TypeHint"/> for the culture that will parse the value: the decimal separator
    /// changes the sentence and its example, and a date example is written in that culture.
    /// Null takes the invariant culture.
    /// </summary>
    public string TypeHintFor(CultureInfo? culture)
    {
        CultureInfo writer = culture ?? CultureInfo.InvariantCulture;
        string decimalSeparator = writer.NumberFormat.NumberDecimalSeparator;
        // A culture whose decimal separator is "." gets no extra sentence; for others the example
        // 1.5 is written in that culture's own form.
        string decimalSentence = decimalSeparator != "."
            ? $" Decimals use \"{decimalSeparator}\" as in Windows ({1.5.ToString("0.0", writer)}); a period also works when it cannot be misread."
            : string.Empty;
        // IsDate overrides Kind so a date-styled number cell gets the date hint.
        CellValueKind kind = IsDate ? CellValueKind.Date : Kind;
        return kind switch
        {
            CellValueKind.Number => "This cell holds a number. Type a number; it stays a number (40 in a percent cell means 40%)." + decimalSentence,
            CellValueKind.Date => $"This cell holds a date. Type a date such as {WorkbookEditor.DateExample(writer)} (15 March 2024); it stays a date.",
            CellValueKind.Boolean => "This cell holds TRUE or FALSE.",
            CellValueKind.Text => "This cell holds text. Numbers with leading zeros (00125) and forms like 1E2 stay text.",
            _ => "This cell is empty. A number is stored as a number, anything else as text. Leave it empty to clear it." + decimalSentence,
        };
    }
}

/// <summary>
/// Reading one cell of a Link Excel range, and writing one typed value back with the same
/// report and refusal behaviour as an agreed column change (see <see cref="ColumnEdits"/>).
/// </summary>
public static class CellEdits
{
    /// <summary>
    /// Opens the source and says what one cell is and where it sits. Returns null with
    /// <paramref name="problem"/> filled when the source is Locked or Unreadable, the cell is one
    /// the workbook editor will not write (formula or otherwise refused), or the workbook or
    /// sheet cannot be read - each a plain-language stop.
    /// </summary>
    public static CellEditInfo? Describe(EditSourceCheck source, CellReference cell, out EditProblem? problem)
    {
        if (source is null)
        {
            throw new ArgumentNullException(nameof(source));
        }

        // The source's own problem is copied out before the Ok check, so a refused source returns
        // it unchanged.
        problem = source.Problem;
        if (!source.Ok)
        {
            return null;
        }

        LinkRecord record = source.Record!;
        Worksheet sheet;
        try
        {
            using Stream bytes = source.Snapshot.OpenStream();
            sheet = new WorkbookReader().ReadSheet(bytes, record.Options.SheetName);
        }
        catch (WorkbookReadException ex)
        {
            problem = EditMessages.Unreadable(source.Path, ex.Message);
            return null;
        }
        // A click on a merged cell targets the merge's top-left cell, the one the drawing shows.
        CellRange? merge = sheet.MergeAt(cell.Row, cell.Column);
        // Every later read, check and label uses the anchor, so the panel and the write target the
        // same cell the drawing shows.
        CellReference anchor = merge is { } m ? m.First : cell;
        Cell? existing = sheet.GetCell(anchor.Row, anchor.Column);
        // A formula cell is stopped here with its formula named, before the editor is asked.
        if (existing?.HasFormula == true)
        {
            problem = new EditProblem(
                "This value comes from a formula",
                $"{anchor} on '{sheet.Name}' holds the formula ={existing.Formula}. Formulas are only changed in Excel; change the cells it uses instead. {EditMessages.NothingWritten}",
                WriteBackRefusal.FormulaCell);
            return null;
        }

        // Ask the workbook editor whether it would write this cell at all, so the panel never
        // opens on a cell the save would refuse.
        try
        {
            using Stream bytes = source.Snapshot.OpenStream();
            using MemoryStream probe = new();
            // The snapshot is copied into memory because WorkbookEditor.Open takes a byte array.
            bytes.CopyTo(probe);
            // CheckCell reports a refusal by returning it; Open may also throw one, and both reach
            // the same message.
            WriteBackRefusedException? refusal = WorkbookEditor.Open(probe.ToArray()).CheckCell(sheet.Name, anchor);
            if (refusal is not null)
            {
                problem = EditMessages.FromRefusal(refusal, source.Path, "Excel");
                return null;
            }
        }
        catch (WriteBackRefusedException ex)
        {
            problem = EditMessages.FromRefusal(ex, source.Path, "Excel");
            return null;
        }

        // Lay the table out exactly as the drawing does, so what the panel shows names the
        // cell's real row and column and what they are called there.
        TableLayout layout = new TableLayoutEngine().Layout(sheet);
        (string heading, string rowLabel) = CellLabels.For(layout, anchor);
        CellValueKind kind = existing?.Kind ?? CellValueKind.Empty;
        if (kind == CellValueKind.Date)
        {
            // A Date kind is treated as Empty; a date or time format is still caught by isDate
            // below.
            kind = CellValueKind.Empty;
        }

        // Some drawn cell carries a formula even when this one does not: the workbook editor keeps
        // every formula there, so the panel must say the values below are computed results.
        bool drawnRangeHasFormulas = layout.Cells.Any(c => sheet.GetCell(c.Source.First.Row, c.Source.First.Column)?.HasFormula == true);

        // The anchor cell's own style decides when the cell carries one, else the style the
        // reader resolved there.
        var format = existing?.Style ?? sheet.StyleAt(anchor.Row, anchor.Column);
        bool isDate = FormatCodeTokens.IsDateTimeFormat(format.NumberFormatCode);
        // A date format is never also a percent, so a date cell is never IsPercent.
        bool isPercent = !isDate && FormatCodeTokens.ScalesByPercent(format.NumberFormatCode);
        return new CellEditInfo(record.Name, source.Path, sheet.Name, anchor, heading, rowLabel, existing?.DisplayText ?? string.Empty, kind, drawnRangeHasFormulas, isDate, isPercent);
    }

    /// <summary>
    /// Writes one typed value to the cell the panel was opened on, with the link's recorded
    /// fingerprint, in the machine's culture. A link with no fingerprint is refused. Typed text
    /// equal to the current text is a no-op reported as such.
    /// </summary>
    public static EditOutcome Write(LinkRecord record, CellEditInfo info, string typed, SafeFileWriter? writer = null)
    {
        return Write(record, info, typed, CultureInfo.CurrentCulture, writer);
    }

    /// <summary>
    /// <see cref="Write"/> with the culture <paramref name="typed"/> was typed in, so a
    /// punctuated value is parsed by that culture rather than always the machine's.
    /// </summary>
    public static EditOutcome Write(LinkRecord record, CellEditInfo info, string typed, CultureInfo culture, SafeFileWriter? writer = null)
    {
        if (record is null)
        {
            throw new ArgumentNullException(nameof(record));
        }

        if (info is null)
        {
            throw new ArgumentNullException(nameof(info));
        }

        // Without a fingerprint the editor could not tell whether the workbook changed since it
        // was drawn, so the write is refused as changed.
        if (record.Fingerprint is null)
        {
            return EditOutcome.Refused(EditMessages.ChangedSinceDrawn(record.Name, info.Path, "Excel"));
        }

        string text = typed ?? string.Empty;
        // The comparison is exact and ordinal, so text differing only in case or spaces still
        // writes.
        if (string.Equals(text, info.CurrentText, StringComparison.Ordinal))
        {
            return EditOutcome.Unchanged($"{info.Cell} already says that; nothing was written.");
        }

        // The write runs inside EditOutcome.Run with the success sentence; the history line is
        // attached to the outcome after.
        return EditOutcome.Run(
            info.Path,
            "Excel",
            () => new ExcelWriteBack(writer, culture).EditCell(info.Path, record.Fingerprint!, info.SheetName, info.Cell, text),
            $"Wrote {info.Cell} ({Describe(info)}) to {info.FileName}.").WithChange(Change(info, text));
    }

    /// <summary>
    /// One plain sentence for the change history: led by the cell's column heading when there is
    /// one ("Total WIP: 1000 to 1050."), otherwise just the values ("1000 to 1050."), each value
    /// an ordinary "(empty)" when it says nothing.
    /// </summary>
    public static string Change(CellEditInfo info, string typed)
    {
        if (info is null)
        {
            throw new ArgumentNullException(nameof(info));
        }

        string subject = info.Heading.Length > 0 ? info.Heading + ": " : string.Empty;
        // Example: heading "Total WIP", current "1000", typed " 1050 " reads "Total WIP: 1000 to
        // 1050."; blank values read "(empty)".
        return $"{subject}{nm(info.CurrentText)} to {nm(typed)}.";
    }

    private static string Describe(CellEditInfo info) =>
        info.RowLabel.Length > 0 && info.Heading.Length > 0
            ? $"{info.RowLabel}, {info.Heading}"
            : info.Heading + info.RowLabel;

    internal static string nm(string? v) => string.IsNullOrWhiteSpace(v) ? "(empty)" : v!.Trim();
}
