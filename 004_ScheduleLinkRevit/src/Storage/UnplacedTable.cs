/*
 * Holds, unchanged once built, a registered link whose storage element has no table yet. Only this
 * assembly can build one. ToRecord reports it with no placements and fixed location text.
 */
using Autodesk.Revit.DB.ExtensibleStorage;
using ScheduleLink.Core.Links;
using ScheduleLink.Ui.Hosting;
using ScheduleLink.Ui.Links;

namespace ScheduleLink.Revit.Storage;

// A registered link with no table in the model yet, held by a storage element.
public sealed class UnplacedTable
{
    internal UnplacedTable(
        DataStorage holder,
        Guid linkId,
        string name,
        StoredLink link,
        LinkOptions options,
        FileFingerprint fingerprint)
    {
        Holder = holder;
        LinkId = linkId;
        Name = name;
        Link = link;
        Options = options;
        Fingerprint = fingerprint;
    }

    public DataStorage Holder { get; }

    public Guid LinkId { get; }

    public string Name { get; }
    public StoredLink Link { get; }
    public LinkOptions Options { get; }
    public FileFingerprint Fingerprint { get; }

    /// <summary>
    /// Id uses the hyphenated "D" form, and the placements list is empty.
    /// </summary>
    public LinkRecord ToRecord() => new(
        LinkId.ToString("D"),
        Name,
        Link,
        Options,
        Fingerprint,
        Array.Empty<string>(),
        "Not on a sheet (Arrange on Sheet places it)");
}
