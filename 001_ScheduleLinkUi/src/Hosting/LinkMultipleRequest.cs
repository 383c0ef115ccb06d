using System.Collections.Generic;

namespace ScheduleLink.Ui.Hosting;

/// <summary>
/// Several schedules to link at once, with the gap to keep between them when placed.
/// </summary>
public sealed class LinkMultipleRequest
{
    /// <summary>
    /// Every item is placed with one shared gap; the flags here apply to all of them.
    /// </summary>
    public LinkMultipleRequest(IReadOnlyList<LinkRequest> items, double gapInches, bool placeOnSheet, bool drawOnSheet = false)
    {
        Items = items;
        GapInches = gapInches;
        PlaceOnSheet = placeOnSheet;
        DrawOnSheet = drawOnSheet;
    }

    public IReadOnlyList<LinkRequest> Items { get; }

    public double GapInches { get; }

    public bool PlaceOnSheet { get; }

    public bool DrawOnSheet { get; }
}
