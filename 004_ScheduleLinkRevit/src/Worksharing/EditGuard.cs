using Autodesk.Revit.DB;
using ScheduleLink.Revit.Logic;

namespace ScheduleLink.Revit.Worksharing;

// The one guard between "we computed new contents" and "we wrote them".
//
// In a workshared model an element owned by someone else, or changed or
// deleted in the central model, must not be written. Blocked looks, Checkout
// takes ownership, and Prepare does both in the order they must run.
public static class EditGuard
{
    // Owned by another user, updated in central or deleted in central each
    // block the write. A model that is not workshared blocks nothing.
    public static IReadOnlyList<BlockedElement> Blocked(
        Document doc, IEnumerable<ElementId> ids, Func<ElementId, string> describe)
    {
        // Non-workshared models have no ownership, so nothing is checked.
        if (!doc.IsWorkshared) return Array.Empty<BlockedElement>();

        var blocked = new List<BlockedElement>();
        // Duplicate ids are checked once so each element is reported at most once.
        foreach (ElementId id in ids.Distinct())
        {
            // Ownership is checked first; a central-model status is only looked at for elements
            // not owned by another user.
            if (WorksharingUtils.GetCheckoutStatus(doc, id, out string owner) == CheckoutStatus.OwnedByOtherUser)
                blocked.Add(new BlockedElement(describe(id), EditBlock.OwnedByOtherUser, owner));
            else
            {
                ModelUpdatesStatus status = WorksharingUtils.GetModelUpdatesStatus(doc, id);
                if (status == ModelUpdatesStatus.UpdatedInCentral)
                    blocked.Add(new BlockedElement(describe(id), EditBlock.UpdatedInCentral, string.Empty));
                else if (status == ModelUpdatesStatus.DeletedInCentral)
                    blocked.Add(new BlockedElement(describe(id), EditBlock.DeletedInCentral, string.Empty));
            }
        }
        return blocked;
    }

    // Returns the elements that could NOT be checked out, naming the owner
    // from model state. If the checkout itself fails, every element is
    // reported as blocked.
    public static IReadOnlyList<BlockedElement> Checkout(Document doc, ICollection<ElementId> ids, Func<ElementId, string> describe)
    {
        if (!doc.IsWorkshared || ids.Count == 0) return Array.Empty<BlockedElement>();

        ICollection<ElementId> accepted;
        try { accepted = WorksharingUtils.CheckoutElements(doc, ids); }
        catch (Exception ex) when (ex is global::Autodesk.Revit.Exceptions.CentralModelException or global::Autodesk.Revit.Exceptions.InvalidOperationException)
        {
            ScheduleLink.Ui.Diagnostics.Log.Error("Checkout failed", ex);
            // No owner is known here, so each element is reported as owned by another user without
            // a name.
            return ids.Select(id => new BlockedElement(describe(id), EditBlock.OwnedByOtherUser, string.Empty)).ToList();
        }

        var have = new HashSet<ElementId>(accepted);
        List<ElementId> refused = ids.Where(id => !have.Contains(id)).ToList();
        if (refused.Count == 0) return Array.Empty<BlockedElement>();

        return refused.Select(id =>
        {
            // The owner is read after the refused checkout, so it names whoever holds it now.
            WorksharingUtils.GetCheckoutStatus(doc, id, out string owner);
            return new BlockedElement(describe(id), EditBlock.OwnedByOtherUser, owner);
        }).ToList();
    }

    // The whole contract in the order it must run: look first, and only if
    // nothing is blocked, take.
    public static IReadOnlyList<BlockedElement> Prepare(
        Document doc, ICollection<ElementId> ids, Func<ElementId, string> describe)
    {
        IReadOnlyList<BlockedElement> blocked = Blocked(doc, ids, describe);
        // Checkout runs only when nothing is blocked, so no ownership is taken for a write that
        // will not happen.
        return blocked.Count > 0 ? blocked : Checkout(doc, ids, describe);
    }

    // Names an element in terms anyone can act on rather than as a raw id.
    public static Func<ElementId, string> Describer(Document doc) => id =>
    {
        Element e = doc.GetElement(id);
        // An id that no longer resolves gives null and falls to the generic name.
        return e switch
        {
            ViewSheet sheet => $"sheet {sheet.SheetNumber}",
            View view => $"view {view.Name}",
            Viewport => $"viewport",
            _ => "schedule content",
        };
    };
}
