using ScheduleLink.Core.Excel;

namespace ScheduleLink.Ui.Hosting;

/// <summary>
/// The texts the Manage Links window shows.
/// </summary>
public static class ManageLinksTexts
{
    /// <summary>What the Where column says of a link on no sheet or layout.</summary>
    public const string NotPlaced = "Not placed";

    /// <summary>
    /// The explanation behind <see cref="NotPlaced"/>.
    /// </summary>
    public const string NotPlacedHint = "Not placed: still linked, but on no layout or sheet (deleted from it, or taken off by Arrange). Arrange on Sheet places it again; Unlink removes the link.";

    /// <summary>
    /// The outcome of an action: named after the one link when exactly one link was acted on
    /// and succeeded, otherwise counted.
    /// </summary>
    public static string Summary(HostResult result, string verbPast, IReadOnlyList<string> names)
    {
        // Summary reads the result before anything else, so a null result is refused at once.
        if (result == null) throw new ArgumentNullException(nameof(result));

        // The verb is said of the thing the user acted on. Everything else is counted.
        var subject = names != null && names.Count == 1 && result.Succeeded == 1
            ? (names[0] ?? string.Empty).Trim()
            : string.Empty;
        // Several names, no names, or a single link that did not succeed all fall back to the
        // counted wording of the result itself.
        if (subject.Length == 0) return result.Summary(verbPast, "link", "links");

        var problems = result.Problems.Count;
        // With one problem this reads "Reloaded X. 1 problem."; with more, the s is added.
        return $"{verbPast} {subject}." + (problems > 0 ? $" {problems} problem{(problems == 1 ? string.Empty : "s")}." : string.Empty);
    }

    /// <summary>
    /// The note shown when a link was saved without a relative path. <c>null</c> when it has one.
    /// </summary>
    public static string? RelativeNote(string? relativePath) =>
        relativePath == null
            ? "If the job folder is moved, this link will not follow it (the file is on another drive, or the model was not saved when it was linked). Use Relink then."
            : null;

    /// <summary>
    /// What the details card shows, one paragraph per fact.
    /// </summary>
    public static string Details(string name, string path, string? relativePath, bool wordNotes,
        string sheetOrNotes, string status, string? message, bool notFound)
    {
        var lines = new List<string> { name, "File: " + path };
        // The relative-path note shows only for a link whose file was not found, since that is
        // when moving the job folder matters.
        if (notFound && RelativeNote(relativePath) is { } note)
        {
            lines.Add(note);
        }
        lines.Add((wordNotes ? "Notes: " : "Worksheet: ") + sheetOrNotes);
        lines.Add("Status: " + status);
        if (!string.IsNullOrWhiteSpace(message))
        {
            // A message that is only whitespace is left out rather than adding an empty paragraph.
            lines.Add(message.Trim());
        }
        return string.Join("\n", lines);
    }

    /// <summary>Whether any of the picked links can be reloaded.</summary>
    public static bool CanReload(IEnumerable<LinkState> picked) =>
        (picked ?? Enumerable.Empty<LinkState>()).Any(s => s != LinkState.NotFound && s != LinkState.SheetMissing);

    /// <summary>Why Reload is off for the picked links.</summary>
    public static string ReloadOffReason(IEnumerable<LinkState> picked) =>
        (picked ?? Enumerable.Empty<LinkState>()).All(s => s == LinkState.SheetMissing)
            ? "The worksheet is not in the workbook any more. Use Relink to pick the sheet."
            : "The file is not found. Use Relink to point the link at it.";

    /// <summary>
    /// A link is placed when it has placement records, or when its location names a view.
    /// </summary>
    public static bool IsPlaced(LinkRecord record) =>
        record.Location != "Not on a sheet (Arrange on Sheet places it)" && (record.Placements.Count > 0 || record.Location.StartsWith("View ", StringComparison.Ordinal));

    /// <summary>What the Where column shows for a link.</summary>
    public static string Placed(LinkRecord record) =>
        IsPlaced(record) ? (record.Placements.Count > 0 ? string.Join(", ", record.Placements) : record.Location) : NotPlaced;

    /// <summary>Whether a link's state asks the user to act.</summary>
    public static bool NeedsAttention(LinkState state) =>
        state is LinkState.Changed or LinkState.NotFound or LinkState.FoundOnlyAtOriginalPath or LinkState.SheetMissing;

    /// <summary>
    /// The footer line. Found-only-at-original-path counts as not found, and the sheet-missing and
    /// not-placed parts appear only when they are above zero.
    /// </summary>
    public static string Footer(IEnumerable<LinkState> states, int notPlaced = 0)
    {
        var all = (states ?? Enumerable.Empty<LinkState>()).ToList();
        var changed = all.Count(s => s == LinkState.Changed);
        var notFound = all.Count(s => s == LinkState.NotFound || s == LinkState.FoundOnlyAtOriginalPath);
        var sheetMissing = all.Count(s => s == LinkState.SheetMissing);
        return $"{all.Count} linked, {changed} changed, {notFound} not found" +
               (sheetMissing > 0 ? $", {sheetMissing} sheet missing" : string.Empty) +
               (notPlaced > 0 ? $", {notPlaced} not placed." : ".");
    }

    /// <summary>
    /// The line for a link whose worksheet is gone from its workbook.
    /// </summary>
    public static string SheetMissingLine(string sheet) =>
        sheet + " is not in this workbook any more. Use Relink to pick the sheet.";

    /// <summary>
    /// Turns <see cref="ScheduleLink.Core.Excel.WorkbookReadException"/> into a sentence, pointing
    /// at Relink when the worksheet is missing.
    /// </summary>
    public static string ReadFailure(string name, string fileName, WorkbookReadException ex)
    {
        if (ex == null) throw new ArgumentNullException(nameof(ex));
        var line = $"{name}: {fileName} could not be read. {ex.Reason}";
        return ex.MissingSheet == null
            ? line
            : line + " Open Manage Links and use Relink to pick the new sheet.";
    }

    /// <summary>
    /// The nearest existing folder above this link's old path.
    /// <c>null</c> when the path is empty or no folder above it exists.
    /// </summary>
    public static string? NearestFolder(string? oldPath, Func<string, bool> folderExists)
    {
        // A null check, so a missing test function gives no folder rather than an exception.
        if (string.IsNullOrWhiteSpace(oldPath) || folderExists == null)
        {
            return null;
        }

        string? folder;
        // An invalid path makes the first parent lookup throw ArgumentException, which is read as
        // having no folder.
        try
        {
            folder = ParentFolder(oldPath);
        }
        catch (ArgumentException)
        {
            return null;
        }

        // The walk ends when a root's parent comes back null or empty.
        while (!string.IsNullOrEmpty(folder))
        {
            if (folderExists(folder))
            {
                return folder;
            }

            folder = ParentFolder(folder);
        }

        return null;
    }

    /// <summary>
    /// The containing folder, however the old path was written. Where the separator is not a
    /// backslash, a Windows path is taken apart by hand.
    /// </summary>
    static string? ParentFolder(string path)
    {
        if (Path.DirectorySeparatorChar == '\\')
        {
            return Path.GetDirectoryName(path);
        }

        // A trailing backslash or a path without one gives no parent, which ends the walk above.
        var slash = path.LastIndexOf('\\');
        if (slash < 0 || slash == path.Length - 1)
        {
            return null;
        }

        // For "C:\Jobs" the slash is at index 2, so the drive root "C:\" is kept with its
        // backslash rather than cut to "C:".
        return slash == 2 && path[1] == ':' ? path.Substring(0, 3) : path.Substring(0, slash);
    }

    /// <summary>
    /// What a button and a question heading name, so it is the same sentence in both.
    /// </summary>
    public static string RelinkDescription(string linkName, bool notes) =>
        notes
            ? $"Relinks {linkName}: point them at a different Word document, then redraw them in place."
            : $"Relinks {linkName}: point it at a different workbook or worksheet, then redraw it.";

    public static string PickTitle(string linkName, bool notes) =>
        (notes ? "Choose the Word document for " : "Choose the workbook for ") + linkName;

    /// <summary>
    /// A path written so it may break after its separators, and nowhere else, by putting a
    /// <c>ZERO WIDTH SPACE</c> after each separator but the last character.
    /// </summary>
    public static string Breakable(string? path)
    {
        var text = path ?? string.Empty;
        var builder = new System.Text.StringBuilder(text.Length + 8);
        for (var i = 0; i < text.Length; i++)
        {
            builder.Append(text[i]);
            // A separator in the last position gets no break, so a path ending in a slash gets no
            // trailing zero-width space.
            if ((text[i] == '\\' || text[i] == '/') && i < text.Length - 1)
            {
                builder.Append('\u200B');
            }
        }
        return builder.ToString();
    }
}
