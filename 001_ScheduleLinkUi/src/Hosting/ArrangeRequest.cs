using System.Collections.Generic;
using ScheduleLink.Core.Layout;

namespace ScheduleLink.Ui.Hosting;

/// <summary>
/// What the arrange window decided to do, handed back to the add-in.
/// </summary>
public sealed class ArrangeRequest
{
    public ArrangeRequest(
        IReadOnlyList<string> ids,
        PackCorner corner,
        double gapInches,
        bool useSavedArea,
        double borderInches = 0.0,
        ArrangeAreaMode areaMode = ArrangeAreaMode.Rectangle)
    {
        // Ids and the other values are kept as passed; nothing here checks them for null,
        // duplicates or range.
        Ids = ids;
        Corner = corner;
        GapInches = gapInches;
        UseSavedArea = useSavedArea;
        BorderInches = borderInches;
        // Saved wins whenever useSavedArea is true; without it, a Saved mode is turned into
        // Rectangle, so AreaMode is Saved exactly when UseSavedArea is true.
        AreaMode = useSavedArea
            ? ArrangeAreaMode.Saved
            : areaMode == ArrangeAreaMode.Saved ? ArrangeAreaMode.Rectangle : areaMode;
    }

    /// <summary>The linked schedules, in the order to respect.</summary>
    public IReadOnlyList<string> Ids { get; }

    public PackCorner Corner { get; }

    public double GapInches { get; }

    /// <summary>How drawn areas are drawn and how they are used.</summary>
    public ArrangeAreaMode AreaMode { get; }

    /// <summary>
    /// Inches kept clear inside the area's edge; defaults to 0 when not given.
    /// </summary>
    public double BorderInches { get; }

    /// <summary>
    /// True to arrange within the saved area for this title block, false to
    /// arrange within the drawn area (and save it).
    /// </summary>
    public bool UseSavedArea { get; }
}
