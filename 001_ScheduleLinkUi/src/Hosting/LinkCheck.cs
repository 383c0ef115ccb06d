namespace ScheduleLink.Ui.Hosting;

/// <summary>The result of checking one link: its state and where its source was found.</summary>
public sealed class LinkCheck
{
    /// <summary>
    /// Nothing is checked here; a path and message may be null.
    /// </summary>
    public LinkCheck(LinkRecord record, LinkState state, string? resolvedPath, string? message = null)
    {
        Record = record;
        State = state;
        ResolvedPath = resolvedPath;
        Message = message;
    }

    public LinkRecord Record { get; }

    public LinkState State { get; }

    public string? ResolvedPath { get; }

    public string? Message { get; }

    /// <summary>The words shown for a state.</summary>
    public static string Describe(LinkState state) => state switch
    {
        LinkState.Checking => "Checking...",
        LinkState.UpToDate => "Up to date",
        LinkState.Changed => "Changed",
        LinkState.NotFound => "Not found",
        LinkState.FoundOnlyAtOriginalPath => "Found only at original path",
        LinkState.SheetMissing => "Sheet missing",
        _ => "Could not check",
    };
}
