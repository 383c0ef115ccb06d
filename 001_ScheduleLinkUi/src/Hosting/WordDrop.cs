using System.IO;

namespace ScheduleLink.Ui.Hosting;

/// <summary>
/// Dragging a Word file onto the window to link it: every refusal says what to do, Word's lock
/// files never qualify, and a second file is refused rather than guessed. IO-free so tests drive
/// it with plain strings and no window.
/// </summary>
public static class WordDrop
{
    /// <summary>The canvas line that teaches the drag without a modal paragraph.</summary>
    public const string Hint = "Or drop a Word document from File Explorer onto this window.";

    /// <summary>
    /// The Word files among <paramref name="paths"/>: .docx, extension compared OrdinalIgnoreCase,
    /// Word's ~$ lock files never qualify, duplicates removed. Nothing in, nothing out.
    /// </summary>
    public static IReadOnlyList<string> WordFiles(IEnumerable<string>? paths) =>
        (paths ?? Enumerable.Empty<string>())
        .Where(p => !string.IsNullOrWhiteSpace(p))
        .Where(p => string.Equals(Path.GetExtension(p), ".docx", StringComparison.OrdinalIgnoreCase))
        .Where(p => !p.Substring(p.LastIndexOfAny(new[] { '\\', '/' }) + 1).StartsWith("~$", StringComparison.Ordinal))
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToList();

    /// <summary>
    /// Null when the drop is one Word file; otherwise one line saying why not and what to do.
    /// </summary>
    public static string? Refusal(IEnumerable<string>? paths)
    {
        // Blank entries are dropped once here so the .doc and Excel checks below see the same list
        // WordFiles did.
        List<string> offered = (paths ?? Enumerable.Empty<string>()).Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
        IReadOnlyList<string> words = WordFiles(offered);
        if (words.Count == 1)
        {
            return null;
        }

        // Several distinct Word files are refused rather than one being picked; duplicates of one
        // path differing only by case count as one.
        if (words.Count > 1)
        {
            return "Drop one Word document at a time: these notes link to a single document.";
        }

        // The specific refusals are tried in order, .doc before Excel, and the generic line
        // answers only when neither matches, including an empty drop.
        if (offered.Any(p => string.Equals(Path.GetExtension(p), ".doc", StringComparison.OrdinalIgnoreCase)))
        {
            return "An old .doc file cannot be read. Open it in Word, save it as .docx, then drop it here.";
        }

        if (ArrangeDrop.ExcelFiles(offered).Count > 0)
        {
            return "That is an Excel workbook. Use Link Schedules to link schedules; this window takes a Word document (.docx).";
        }

        return "Only a Word document (.docx) can be dropped here.";
    }
}
