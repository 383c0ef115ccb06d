using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using ScheduleLink.AutoCad.Logic;
using ScheduleLink.Core.Links;
using ScheduleLink.Ui.Hosting;
using ScheduleLink.Ui.Links;

namespace ScheduleLink.AutoCad.Storage;

/// <summary>One Schedule Link link as read out of a drawing: its block, stored data and placements.</summary>
public sealed class BlockLink
{
    internal BlockLink(ObjectId blockId, string name, LinkData data, List<ObjectId> drawn, IReadOnlyList<string> placements)
    {
        BlockId = blockId;
        Name = name;
        Data = data;
        Drawn = drawn;
        Placements = placements;
    }

    /// <summary>Block table record id.</summary>
    public ObjectId BlockId { get; }

    /// <summary>Block name.</summary>
    public string Name { get; }

    /// <summary>Stored link data read from the block.</summary>
    public LinkData Data { get; }

    /// <summary>Ids of the drawn output.</summary>
    public List<ObjectId> Drawn { get; }

    /// <summary>Placed copies in explode-log form: block name, insertion point, rotation.</summary>
    public IReadOnlyList<string> Placements { get; }

    /// <summary>Link id, the stored link id written in its 'D' form.</summary>
    public string Id => Data.LinkId.ToString("D");

    /// <summary>Linked file, by full and relative path.</summary>
    public StoredLink Link => new StoredLink(Data.FullPath, Data.RelativePath);

    /// <summary>Link kind, schedule or Word notes.</summary>
    public LinkKind Kind => Data.Kind;

    /// <summary>Whether this link is Word notes rather than a schedule.</summary>
    public bool IsWordNotes => Data.Kind == LinkKind.WordNotes;

    /// <summary>Schedule options from the block.</summary>
    public LinkOptions Options => IsWordNotes ? new LinkOptions() : LinkOptions.Parse(Data.Options);

    /// <summary>Word notes options from the block.</summary>
    public WordNotesOptions WordOptions => WordNotesOptions.Parse(Data.Options);

    /// <summary>Record for the Links list.</summary>
    public LinkRecord ToRecord() => ToRecord(Name);

    /// <summary>Record for the link editor, whose start line names the link by its title.</summary>
    public LinkRecord ToEditRecord() => ToRecord(BlockNames.Title(Name));

    private LinkRecord ToRecord(string name)
    {
        // Word notes links take their own options; schedules get a suffix marking a stale split
        // part.
        return IsWordNotes
            ? LinkRecord.ForWordNotes(Id, name, Link, WordOptions, FingerprintText.Parse(Data.Fingerprint), Placements, null)
            : new LinkRecord(Id,
                name + (Options.SplitStale ? " (STALE PART: no longer needed)" : string.Empty),
                Link,
                Options,
                FingerprintText.Parse(Data.Fingerprint),
                Placements,
                null);
    }
}
