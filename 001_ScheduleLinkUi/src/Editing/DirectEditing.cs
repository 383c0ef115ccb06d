using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ScheduleLink.Core.Excel;
using ScheduleLink.Core.Layout;
using ScheduleLink.Core.Links;
using ScheduleLink.Core.WriteBack;
using ScheduleLink.Ui.Drawing;
using ScheduleLink.Ui.Hosting;
using ScheduleLink.Ui.Links;

namespace ScheduleLink.Ui.Editing;

/// <summary>
/// The worksheet, its layout and the drawing plan, built from a link's snapshot so edits on the
/// picture can be measured against what the drawing came from.
/// </summary>
public sealed class SourceDrawing
{
    private SourceDrawing(Worksheet sheet, TableLayout layout, DrawingPlan plan)
    {
        Sheet = sheet;
        Layout = layout;
        Plan = plan;
    }

    /// <summary>The worksheet the drawing layout was measured on, for column-width changes.</summary>
    public Worksheet Sheet { get; }

    /// <summary>The layout of the worksheet.</summary>
    public TableLayout Layout { get; }

    /// <summary>The plan the drawing was built from, notes blocks and all.</summary>
    public DrawingPlan Plan { get; }

    /// <summary>
    /// Whether the worksheet cell at <paramref name="cell"/> ("B4") is what a notes block
    /// prints.
    /// </summary>
    public bool IsNotesBlock(string cell)
    {
        return Plan.NoteBlocks.Any(b => string.Equals(b.SourceCell, cell, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The worksheet, its layout and plan, re-read from the snapshot. Null when the source check
    /// failed or the workbook cannot be read or drawn, with the reason.
    /// </summary>
    public static SourceDrawing Build(EditSourceCheck source, out EditProblem problem)
    {
        if (source == null) throw new System.ArgumentNullException(nameof(source));
        problem = source.Problem;
        // A failed source check returns its own problem; on success problem starts as the check's
        // value and is replaced only if reading or drawing throws.
        if (!source.Ok) return null;
        try
        {
            Worksheet sheet;
            // The stream is closed before the layout is built, so the snapshot file is not held
            // open while the slower layout and plan steps run.
            using (var log = source.Snapshot.OpenStream())
                sheet = new WorkbookReader().ReadSheet(log, source.Record.Options.SheetName);
            var layout = new TableLayoutEngine().Layout(sheet);
            var plan = new DrawingPlanBuilder().Build(layout, source.Record.Options);
            return new SourceDrawing(sheet, layout, plan);
        }
        catch (WorkbookReadException ex) { problem = EditMessages.Unreadable(source.Path, ex.Message); }
        catch (DrawingPlanException ex) { problem = EditMessages.Unreadable(source.Path, ex.Message); }
        return null;
    }
}

/// <summary>
/// Turning text typed on the picture into a notes cell's paragraphs and values.
/// </summary>
public static class DirectEditText
{
    /// <summary>
    /// The paragraphs of <paramref name="text"/>: '\r\n', '\r' and '\n' each end a paragraph,
    /// a vertical tab inside one becomes a line break, trailing blank paragraphs are dropped.
    /// </summary>
    public static IReadOnlyList<string> Paragraphs(string text)
    {
        // A paragraph's manual breaks arrive as vertical tabs.
        var all = (text ?? string.Empty).Replace("\r\n", "\r").Replace('\n', '\r').Split('\r')
            .Select(p => p.Replace('\v', '\n'))
            .ToList();
        while (all.Count > 0 && all[all.Count - 1].Trim().Length == 0) all.RemoveAt(all.Count - 1);
        return all;
    }

    /// <summary>One-line form of <see cref="Paragraphs"/>: manual breaks become spaces,
    /// empty paragraphs are dropped, the rest a single space apart.</summary>
    public static string CellValue(string text)
    {
        // "a\vb\n\nc" gives "a b c": the manual break becomes a space and the empty paragraph is
        // dropped.
        return string.Join(" ", Paragraphs(text).Select(p => p.Replace('\n', ' ').Trim()).Where(p => p.Length > 0));
    }

    /// <summary>A notes cell after typing <paramref name="typed"/> over the drawn line at
    /// <paramref name="editedLine"/>, the other lines untouched and joined by single spaces.
    /// A line index outside the drawn lines gives the typed value alone.</summary>
    public static string CellFromLines(IReadOnlyList<string> drawnLines, int editedLine, string typed)
    {
        if (drawnLines == null) throw new System.ArgumentNullException(nameof(drawnLines));
        var lines = drawnLines.Select(l => (l ?? string.Empty).Trim()).ToList();
        var paragraph = CellValue(typed);
        // An out-of-range index throws the drawn lines away, so the typed value replaces the whole
        // cell.
        if (editedLine < 0 || editedLine >= lines.Count) return paragraph;
        lines[editedLine] = paragraph;
        // A line typed empty is dropped rather than leaving a double space.
        return string.Join(" ", lines.Where(p => p.Length > 0));
    }

    /// <summary>
    /// <paramref name="typed"/> against <paramref name="drawn"/>, the lines the picture showed, and
    /// <paramref name="source"/>, the paragraphs they were drawn from. The first
    /// <paramref name="leading"/> lines are only compared; typed body lines that match their
    /// aligned drawn line keep the source paragraph's own text.
    /// </summary>
    public static NotesProposal Propose(IReadOnlyList<string> source, IReadOnlyList<string> drawn, IReadOnlyList<string> typed, int leading)
    {
        if (source == null) throw new System.ArgumentNullException(nameof(source));
        if (drawn == null) throw new System.ArgumentNullException(nameof(drawn));
        if (typed == null) throw new System.ArgumentNullException(nameof(typed));
        leading = Math.Max(0, leading);
        var drawnLead = drawn.Take(leading).Select(Norm).ToList();
        var typedLead = typed.Take(leading).Select(Norm).ToList();
        var leadingChanged = !drawnLead.SequenceEqual(typedLead, StringComparer.Ordinal);
        var drawnBody = drawn.Skip(leading).Select(Norm).ToList();
        // Skip is capped at the typed count so a short entry gives an empty body; blank typed
        // lines are dropped before alignment, so they never become empty paragraphs.
        var typedBody = typed.Skip(Math.Min(leading, typed.Count)).Select(Norm).Where(t => t.Trim().Length > 0).ToList();
        // The source paragraphs can only be reused by position when each drawn body line came from
        // exactly one paragraph; otherwise the source is kept and Exact is false.
        if (drawnBody.Count != source.Count)
        {
            // The drawn lines no longer match the source paragraphs one to one: keep the source.
            return new NotesProposal(source.ToList(), false, leadingChanged);
        }
        // A typed line the diff aligns with an unchanged drawn line keeps its source paragraph.
        var alignment = NotesDiff.Align(drawnBody, typedBody);
        var result = new List<string>(typedBody.Count);
        for (var j = 0; j < typedBody.Count; j++)
        {
            var i = alignment[j];
            // An aligned pair keeps the source text only when the two lines are identical, so
            // formatting the drawn line normalised away survives an untouched line; a negative
            // index means the line is new.
            result.Add(i >= 0 && string.Equals(drawnBody[i], typedBody[j], StringComparison.Ordinal)
                ? source[i]
                : typedBody[j]);
        }
        return new NotesProposal(result, true, leadingChanged);
    }

    private static string Norm(string text)
    {
        // Line endings and vertical tabs all become '\n' and trailing space is trimmed, so the
        // comparison ignores how breaks were encoded and any space left at a line's end.
        return (text ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n').Replace('\v', '\n').TrimEnd();
    }
}

/// <summary>
/// What an edit on the picture proposes for a notes cell. Where the drawn lines no longer match
/// the source paragraphs, <see cref="Exact"/> is false and <see cref="Lines"/> is the source
/// untouched. <see cref="LeadingChanged"/> marks a change in the leading lines.
/// </summary>
public sealed class NotesProposal
{
    internal NotesProposal(IReadOnlyList<string> lines, bool exact, bool leadingChanged)
    {
        Lines = lines;
        Exact = exact;
        LeadingChanged = leadingChanged;
    }

    /// <summary>The proposed paragraphs.</summary>
    public IReadOnlyList<string> Lines { get; }

    /// <summary>Whether the drawn lines matched the source paragraphs one to one.</summary>
    public bool Exact { get; }

    /// <summary>Whether the leading lines were typed at as well.</summary>
    public bool LeadingChanged { get; }
}

/// <summary>
/// What direct editing wrote, and what was not.
/// </summary>
public sealed class EditOutcome
{
    private EditOutcome(bool ok, bool written, string backupPath, FileFingerprint fingerprint, EditProblem problem, string summary)
    {
        Ok = ok;
        Written = written;
        BackupPath = backupPath;
        Fingerprint = fingerprint;
        Problem = problem;
        Summary = summary;
    }

    /// <summary>False on a refusal (the problem in <see cref="Problem"/>); true otherwise, including a no-op.</summary>
    public bool Ok { get; }

    /// <summary>True when the link file was actually written.</summary>
    public bool Written { get; }

    /// <summary>The retained previous version, when a write was made.</summary>
    public string BackupPath { get; }

    /// <summary>The link file's fingerprint after the write, when a write was made.</summary>
    public FileFingerprint Fingerprint { get; }

    /// <summary>The refusal's notification copy, when <see cref="Ok"/> is false.</summary>
    public EditProblem Problem { get; }

    /// <summary>The one-line headline of what happened.</summary>
    public string Summary { get; }

    /// <summary>
    /// The change the write made, for the host to log. Null on a refusal and when nothing was
    /// written.
    /// </summary>
    public string Change { get; private set; }

    internal EditOutcome WithChange(string change)
    {
        // A change is recorded only after a real write, which keeps Change null on refusals and
        // no-ops as the property promises.
        if (Written && !string.IsNullOrWhiteSpace(change)) Change = change;
        return this;
    }

    /// <summary>
    /// The backup file's line for the notification, in the local time zone and culture.
    /// Null when nothing was written.
    /// </summary>
    public string BackupLine
    {
        get { return BackupPath == null ? null : DescribeBackup(BackupPath, TimeZoneInfo.Local, CultureInfo.CurrentCulture); }
    }

    /// <summary>
    /// The backup's description: with the time read from its name, as time and date
    /// ("10:13 on 5 Mar 2024"), when the backup store can read one; the bare path otherwise.
    /// </summary>
    public static string DescribeBackup(string backupPath, TimeZoneInfo zone, CultureInfo culture)
    {
        if (!BackupStore.TryReadTime(backupPath, out var saved))
            return "Backup of the previous version: " + backupPath;
        // The time read from the backup name is taken as UTC; a null zone falls back to the local
        // one rather than throwing.
        var at = TimeZoneInfo.ConvertTimeFromUtc(saved, zone ?? TimeZoneInfo.Local);
        // Some cultures put a narrow no-break space in short times; it is swapped for a plain
        // space so the line reads the same in every font the notification uses.
        var text = at.ToString("t", culture).Replace('\u202F', ' ') + " on " + at.ToString("d MMM yyyy", culture);
        return "Backup of the previous version (saved " + text + "): " + backupPath;
    }

    /// <summary>An outcome of a write the write-back accepted; the backup name is the engine's own.</summary>
    public static EditOutcome Accepted(WriteBackResult result, string summary)
    {
        return new EditOutcome(true, result.Written, result.BackupPath, result.Fingerprint, null,
            result.Written ? summary : "Nothing to change; the file already says that.");
    }

    /// <summary>Nothing needed writing: the workbook already holds this value.</summary>
    public static EditOutcome Unchanged(string summary)
    {
        return new EditOutcome(true, false, null, null, null, summary);
    }

    /// <summary>A refusal, with the problem's title as the headline.</summary>
    public static EditOutcome Refused(EditProblem problem)
    {
        return new EditOutcome(false, false, null, null, problem, problem.Title);
    }

    /// <summary>
    /// Runs the write-back: its refusals become the editing panels' refusal copy, file and access
    /// failures are logged and refused, anything else surfaces as-is.
    /// </summary>
    public static EditOutcome Run(string path, string program, Func<WriteBackResult> write, string summary)
    {
        try
        {
            return Accepted(write(), summary);
        }
        catch (WriteBackRefusedException ex) { return Refused(EditMessages.FromRefusal(ex, path, program)); }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            Diagnostics.Log.Error("Write-back " + path, ex);
            return Refused(EditMessages.Failed(path, ex));
        }
    }
}

/// <summary>
/// A refusal as the editing panels report it: a title, a message, and optionally the engine's
/// reason, a fix, a plain statement, further help and a file to open instead.
/// </summary>
public sealed class EditProblem
{
   public EditProblem(string title, string message, WriteBackRefusal? refusal = null, bool canRetry = false, string fix = null, string plain = null, string moreHelp = null, string openPath = null, string openLabel = null)
   {
      OpenPath = string.IsNullOrWhiteSpace(openPath) ? null : openPath;
      // A label without a path is discarded, so the button text exists only when there is a file
      // to open.
      OpenLabel = OpenPath == null ? null : (string.IsNullOrWhiteSpace(openLabel) ? "Open the file" : openLabel);
      Plain = string.IsNullOrWhiteSpace(plain) ? null : plain.Trim();
      MoreHelp = string.IsNullOrWhiteSpace(moreHelp) ? null : moreHelp.Trim();
      // Title and message are required, since the headline and ToString are built from them; the
      // optional texts become null when blank, so callers test for null alone.
      Title = title ?? throw new ArgumentNullException(nameof(title));
      Message = message ?? throw new ArgumentNullException(nameof(message));
      Refusal = refusal;
      CanRetry = canRetry;
      Fix = string.IsNullOrWhiteSpace(fix) ? null : fix.Trim();
   }

   /// <summary>What came back, in a few words.</summary>
   public string Title { get; }

   /// <summary>The ordinary message: what happened and what to do about it.</summary>
   public string Message { get; }

   /// <summary>The engine's refusal reason, when the write-back gave one.</summary>
   public WriteBackRefusal? Refusal { get; }

   /// <summary>Whether offering to try again would be sensible.</summary>
   public bool CanRetry { get; }

   /// <summary>
   /// What the user can do next. Null when nothing was supplied.
   /// </summary>
   public string Fix { get; }
   
   /// <summary>
   /// A plain statement of the problem and what to do about it. Null when nothing was supplied.
   /// </summary>
   public string Plain { get; }

   /// <summary>
   /// The fuller technical reason for a user who wants the detail. Null when there is none.
   /// </summary>
   public string MoreHelp { get; }

   /// <summary>
   /// The local file the editor can open instead. Null when there is no file to offer.
   /// </summary>
   public string OpenPath { get; }

   /// <summary>
   /// What to call the <see cref="OpenPath"/> button; "Open the file" unless given. Null when
   /// <see cref="OpenPath"/> is.
   /// </summary>
   public string OpenLabel { get; }

    /// <summary>The notification's own copy.</summary>
    public override string ToString()
    {
        return Title + ". " + Message;
    }
}

/// <summary>
/// What an editing panel shows for a problem.
/// </summary>
public sealed class ShownProblem
{
    internal ShownProblem(string footer, string under, string moreHelp)
    {
        Footer = footer;
        Under = under;
        MoreHelp = moreHelp;
    }

    /// <summary>What came back — the footer's text.</summary>
    public string Footer { get; }

    /// <summary>What to do about it; null when there is nothing to add.</summary>
    public string Under { get; }

    /// <summary>The fuller explanation behind a "More help" link. Null when there is nothing beyond the shown block.</summary>
    public string MoreHelp { get; }
  
}
