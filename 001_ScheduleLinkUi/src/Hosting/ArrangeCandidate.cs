using System;

namespace ScheduleLink.Ui.Hosting;

/// <summary>A linked item the arrange window can place, and where it is now.</summary>
public sealed class ArrangeCandidate
{
    public ArrangeCandidate(
        string id,
        string name,
        LinkKind kind,
        bool onThisSheet,
        string? placedElsewhere = null,
        string? sourcePath = null)
    {
        // Id is required; a null name becomes empty and a missing path gives an empty Source.
        Id = id ?? throw new ArgumentNullException(nameof(id));
        Name = name ?? string.Empty;
        Kind = kind;
        OnThisSheet = onThisSheet;
        PlacedElsewhere = placedElsewhere;
        Source = FileNameOf(sourcePath);
    }

    public string Id { get; }

    public string Name { get; }

    public LinkKind Kind { get; }

    public bool OnThisSheet { get; }

    /// <summary>Where it is placed when not on this sheet, or null when it is not placed.</summary>
    public string? PlacedElsewhere { get; }

    /// <summary>The file name of the linked source, without its folder.</summary>
    public string Source { get; }

    /// <summary>
    /// Being on this sheet comes before a placement elsewhere; with neither, it reads as not
    /// placed.
    /// </summary>
    public string Where => OnThisSheet
        ? "On this sheet"
        : PlacedElsewhere != null ? "On " + PlacedElsewhere : "Not placed yet";

    /// <summary>The last part of a path, with trailing slashes ignored.</summary>
    public static string FileNameOf(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return string.Empty;
        }

        // Trailing slashes go first so a folder path still gives its last name, for example
        // "C:\\a\\b\\" gives "b". Both slash kinds count, and a path of only slashes gives empty.
        var trimmed = path!.Trim().TrimEnd('\\', '/');
        var slash = trimmed.LastIndexOfAny(new[] { '\\', '/' });
        return slash >= 0 ? trimmed.Substring(slash + 1) : trimmed;
    }
}
