using ScheduleLink.Ui.Links;

namespace ScheduleLink.Ui.Hosting;

/// <summary>
/// What the user asked for on the Link window; the host carries it out.
/// </summary>
public sealed class LinkRequest
{
    public LinkRequest(string path, LinkOptions options, bool placeOnSheet, bool drawOnSheet = false)
    {
        // Values are kept as passed with no checks.
        Path = path;
        Options = options;
        PlaceOnSheet = placeOnSheet;
        DrawOnSheet = drawOnSheet;
    }

    /// <summary>Path to the Excel workbook.</summary>
    public string Path { get; }

    public LinkOptions Options { get; }

    /// <summary>True to draw and place the linked schedule on the active sheet.</summary>
    public bool PlaceOnSheet { get; }

    /// <summary>
    /// Draws on the sheet for checking, separately from PlaceOnSheet.
    /// </summary>
    public bool DrawOnSheet { get; }
}
