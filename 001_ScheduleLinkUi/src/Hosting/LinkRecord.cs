/*
 * Holds one managed link for display. The public constructor makes an Excel schedule record and
 * ForWordNotes makes a Word notes record; both run through the private constructor, which sets the
 * kind, replaces null options and placements with defaults, and builds the one-line Location.
 */
using System;
using System.Collections.Generic;
using ScheduleLink.Core.Links;
using ScheduleLink.Ui.Links;

namespace ScheduleLink.Ui.Hosting;

/// <summary>A managed link as the Manage Links window shows it.</summary>
public sealed class LinkRecord
{
    /// <summary>
    /// Always records the ExcelSchedule kind, with no Word options.
    /// </summary>
    public LinkRecord(
        string id,
        string name,
        StoredLink link,
        LinkOptions options,
        FileFingerprint? fingerprint,
        IReadOnlyList<string>? placements = null,
        string? location = null)
        : this(id, name, link, options, fingerprint, placements, LinkKind.ExcelSchedule, null, location)
    {
    }

    /// <summary>
    /// Null Word options become a fresh WordNotesOptions, and Options gets a default LinkOptions
    /// because Excel settings do not apply to notes.
    /// </summary>
    public static LinkRecord ForWordNotes(
        string id,
        string name,
        StoredLink link,
        WordNotesOptions options,
        FileFingerprint? fingerprint,
        IReadOnlyList<string>? placements = null,
        string? location = null)
        => new(id, name, link, new LinkOptions(), fingerprint, placements, LinkKind.WordNotes, options ?? new WordNotesOptions(), location);

    /// <summary>
    /// A null id or link throws ArgumentNullException, and a null name becomes empty. Placements
    /// "A-101" and "A-102" with no location text give Location "A-101, A-102"; no placements give
    /// an empty Location.
    /// </summary>
    private LinkRecord(
        string id,
        string name,
        StoredLink link,
        LinkOptions options,
        FileFingerprint? fingerprint,
        IReadOnlyList<string>? placements,
        LinkKind kind,
        WordNotesOptions? wordOptions,
        string? location)
    {
        // The placements joined, unless a caller passed the text.
        Location = string.IsNullOrEmpty(location)
            ? string.Join(", ", placements ?? Array.Empty<string>())
            : location!;
        Kind = kind;
        WordOptions = wordOptions;
        Id = id ?? throw new ArgumentNullException(nameof(id));
        Name = name ?? string.Empty;
        Link = link ?? throw new ArgumentNullException(nameof(link));
        Options = options ?? new LinkOptions();
        Fingerprint = fingerprint;
        Placements = placements ?? Array.Empty<string>();
    }

    public LinkKind Kind { get; }

    public WordNotesOptions? WordOptions { get; }

    /// <summary>
    /// Only WordNotes reads "Word"; every other kind reads "Excel".
    /// </summary>
    public string SourceProgram => Kind == LinkKind.WordNotes ? "Word" : "Excel";

    public string Id { get; }

    public string Name { get; }

    public StoredLink Link { get; }

    public LinkOptions Options { get; }

    public FileFingerprint? Fingerprint { get; }

    /// <summary>Where this link is placed, one name per place. Empty when it has never been placed.</summary>
    public IReadOnlyList<string> Placements { get; }

    /// <summary>Where this link is placed, for one line.</summary>
    public string Location { get; }
}
