using System;
using System.Collections.Generic;
using System.Linq;
using ScheduleLink.Core.Layout;

namespace ScheduleLink.Ui.Hosting;

/// <summary>
/// What the link windows say when they hand off to Arrange on Sheet: which tables
/// were arranged together, and where.
/// </summary>
public sealed class ArrangeResume
{
    public ArrangeResume(
        ArrangeRequest request,
        SheetPackingArea area,
        bool newArea,
        IReadOnlyList<string> addedIds)
    {
        // Request and area are required; a null added list becomes empty, so WithAdded always has
        // a list to join.
        Request = request ?? throw new ArgumentNullException(nameof(request));
        Area = area ?? throw new ArgumentNullException(nameof(area));
        NewArea = newArea;
        AddedIds = addedIds ?? Array.Empty<string>();
    }

    public ArrangeRequest Request { get; }

    public SheetPackingArea Area { get; }

    /// <summary>
    /// True when the area was marked for this run rather than taken from the saved one.
    /// </summary>
    public bool NewArea { get; }

    /// <summary>
    /// Ids the user linked in the link window, to arrange along with the rest.
    /// </summary>
    public IReadOnlyList<string> AddedIds { get; }

    /// <summary>
    /// The arrangement to run: the ids that were there plus the added ones, in
    /// their order; the same id is never arranged twice.
    /// </summary>
    public ArrangeRequest WithAdded()
    {
        // Existing ids come first, then added ones; Distinct keeps the first time an id appears
        // and compares exactly, by case too. For example, [a, b] plus [b, c] gives [a, b, c].
        var ids = Request.Ids.Concat(AddedIds).Distinct(StringComparer.Ordinal).ToList();
        return new ArrangeRequest(
            ids,
            Request.Corner,
            Request.GapInches,
            Request.AreaMode == ArrangeAreaMode.Saved,
            Request.BorderInches,
            Request.AreaMode);
    }
}
