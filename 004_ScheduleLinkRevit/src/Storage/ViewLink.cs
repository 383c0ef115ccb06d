using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using ScheduleLink.Core.Links;
using ScheduleLink.Revit.Logic;
using ScheduleLink.Ui.Hosting;
using ScheduleLink.Ui.Links;

namespace ScheduleLink.Revit.Storage;

// One linked table this add-in owns, drawn in a drafting view or placed on a sheet.
public sealed class ViewLink
{
    public ViewLink(
        ViewDrafting view,
        Guid linkId,
        StoredLink link,
        LinkOptions options,
        FileFingerprint fingerprint,
        IList<ElementId> drawn)
    {
        View = view;
        // For a drafting view the view itself holds the link, so Holder and View are the same
        // element.
        Holder = view;
        LinkId = linkId;
        Link = link;
        Options = options;
        Fingerprint = fingerprint;
        Drawn = drawn;
        // Unused for drafting views: Name reads the view's own name.
        _name = string.Empty;
    }

    // A table placed directly on a sheet, held by a storage element.
    public ViewLink(
        DataStorage holder,
        ViewSheet sheet,
        string name,
        SheetTablePlace place,
        ElementId anchorId,
        Guid linkId,
        StoredLink link,
        LinkOptions options,
        FileFingerprint fingerprint,
        IList<ElementId> drawn)
    {
        View = sheet;
        Holder = holder;
        Sheet = sheet;
        _name = name ?? string.Empty;
        Place = place;
        AnchorId = anchorId;
        LinkId = linkId;
        Link = link;
        Options = options;
        Fingerprint = fingerprint;
        Drawn = drawn;
        // A sheet table lives on exactly one sheet, its own.
        Placements = new[] { sheet.SheetNumber };
    }

    public View View { get; }
    public Element Holder { get; }
    public ViewSheet Sheet { get; }
    /// <summary>
    /// Null for a sheet table.
    /// </summary>
    public ViewDrafting Drafting => View as ViewDrafting;

    /// <summary>
    /// Only the sheet constructor sets Sheet, so this tells the two kinds apart.
    /// </summary>
    public bool OnSheet => Sheet is not null;

    public string Name
    {
        // A drafting view's own name is the truth; a sheet table keeps its own.
        get => OnSheet ? _name : View.Name;
        set => _name = value ?? string.Empty;
    }
    private string _name;
    public SheetTablePlace Place { get; set; }

    public ElementId AnchorId { get; set; } = ElementId.InvalidElementId;
    /// <summary>
    /// Both the view and the holder must still exist; a sheet table can lose either separately.
    /// </summary>
    public bool IsValid => View.IsValidObject && Holder.IsValidObject;
    public Guid LinkId { get; }
    public StoredLink Link { get; set; }
    public LinkOptions Options { get; set; }
    public FileFingerprint Fingerprint { get; set; }

    public IList<ElementId> Drawn { get; set; }

    // Every sheet the table is placed on, not only the first.
    public IReadOnlyList<string> Placements { get; set; } = System.Array.Empty<string>();

    public string Location => OnSheet
        ? LinkLocation.OnSheet(Sheet.SheetNumber)
        : LinkLocation.InDraftingView(View.Name, Placements);

    // The record for a link whose table is not placed on any sheet.
    public LinkRecord ToRecordNotPlaced() => new(
        LinkId.ToString("D"),
        Name,
        Link,
        Options,
        Fingerprint,
        Array.Empty<string>(),
        "Not on a sheet (Arrange on Sheet places it)");

    public LinkRecord ToRecord() => new(
        LinkId.ToString("D"),
        Name + (Options.SplitStale ? " (STALE PART: no longer needed)" : string.Empty),
        Link,
        Options,
        Fingerprint,
        Placements,
        Location);
}
