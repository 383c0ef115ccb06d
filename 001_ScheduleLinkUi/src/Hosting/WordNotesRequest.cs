using ScheduleLink.Ui.Links;

namespace ScheduleLink.Ui.Hosting;

/// <summary>
/// Asks the add-in to read a Word document and draw its notes.
/// </summary>
public sealed class WordNotesRequest
{
    public WordNotesRequest(
        string path,
        WordNotesOptions options,
        NotesPlacement placement,
        string? scaleText)
    {
        // Values are kept as passed with no checks.
        Path = path;
        Options = options;
        Placement = placement;
        ScaleText = scaleText;
    }

    public string Path { get; }

    public WordNotesOptions Options { get; }

    /// <summary>Where the notes go: on the active sheet or in the active view.</summary>
    public NotesPlacement Placement { get; }

    /// <summary>
    /// The scale the note is placed in, when notes go into the active view;
    /// unused for a sheet.
    /// </summary>
    public string? ScaleText { get; }
}
