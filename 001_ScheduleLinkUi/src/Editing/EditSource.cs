using System.IO;
using ScheduleLink.Core.Links;
using ScheduleLink.Ui.Hosting;
using ScheduleLink.Ui.Links;

namespace ScheduleLink.Ui.Editing;

/// <summary>The confirmed source for a workbook edit: the link, its resolved path, and the bytes the drawing came from.</summary>
public sealed class EditSourceCheck
{
    private EditSourceCheck(LinkRecord record, string path, SourceSnapshot snapshot, EditProblem problem)
    {
        Record = record;
        Path = path;
        Snapshot = snapshot;
        Problem = problem;
    }

    public LinkRecord Record { get; }

    /// <summary>The resolved path of the source file.</summary>
    public string Path { get; }

    /// <summary>The file's bytes at the moment the source was confirmed. Null when <see cref="Ok"/> is false.</summary>
    public SourceSnapshot Snapshot { get; }

    public EditProblem Problem { get; }

    /// <summary>
    /// Both are checked because Fail and Pass are the only constructors, and only Pass sets a
    /// snapshot.
    /// </summary>
    public bool Ok => Problem == null && Snapshot != null;

    internal static EditSourceCheck Fail(LinkRecord record, string path, EditProblem problem)
    {
        return new EditSourceCheck(record, path, null, problem);
    }

    internal static EditSourceCheck Pass(LinkRecord record, string path, SourceSnapshot snapshot)
    {
        return new EditSourceCheck(record, path, snapshot, null);
    }
}

/// <summary>Confirms a saved link is still the same file the drawing was drawn from, before any write.</summary>
public static class EditSource
{
    /// <summary>
    /// Confirms the linked file and that it still matches what was drawn.
    /// </summary>
    public static EditSourceCheck Check(LinkRecord record, string documentPath,
        LinkPathResolver resolver = null, Func<string, SourceSnapshot> read = null)
    {
        if (record == null) throw new ArgumentNullException(nameof(record));

        // A resolver and reader can be passed in so the check can run without the real file
        // system.
        var path = resolver ?? new LinkPathResolver();
        var resolution = path.Resolve(record.Link, documentPath);

        // Any other status falls through to reading the file; only these two stop here.
        switch (resolution.Status)
        {
            case LinkStatus.FoundOnlyAtOriginalPath:
                return EditSourceCheck.Fail(record, resolution.Path,
                    EditMessages.OtherProject(record.Name, resolution.Path));

            case LinkStatus.NotFound:
                return EditSourceCheck.Fail(record, resolution.Path,
                    EditMessages.NotFound(record.Name, resolution.Path));
        }

        // The snapshot reads and fingerprints the same bytes that are then kept, so the check below compares
        // the exact content that is now in hand — not two separate reads of what might
        // by then be a different file.
        SourceSnapshot snapshot;
        try
        {
            snapshot = read != null
                ? read(resolution.Path)
                : SourceSnapshot.Read(resolution.Path, null, 3);
        }
        catch (FileNotFoundException)
        {
            return EditSourceCheck.Fail(record, resolution.Path,
                EditMessages.NotFound(record.Name, resolution.Path));
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            return EditSourceCheck.Fail(record, resolution.Path,
                EditMessages.Unreadable(resolution.Path, ex.Message));
        }

        // Identity by content: a re-save with the same bytes is still what was drawn.
        if (!SameAsDrawn(record.Fingerprint, snapshot.Fingerprint))
        {
            return EditSourceCheck.Fail(record, resolution.Path, EditMessages.ChangedSinceDrawn(
                record.Name, resolution.Path, record.SourceProgram));
        }

        return EditSourceCheck.Pass(record, resolution.Path, snapshot);
    }

    /// <summary>
    /// Content identity against the link's fingerprint: length and SHA-256 when both have a hash,
    /// otherwise length and last write time. Never the same when nothing was recorded.
    /// </summary>
    public static bool SameAsDrawn(FileFingerprint drawn, FileFingerprint now)
    {
        if (now == null) throw new ArgumentNullException(nameof(now));
        // A link with no recorded fingerprint never matches, so it always has to be reloaded
        // before an edit.
        if (drawn == null) return false;

        // The hash is used only when both sides have one; a hash on one side alone falls back to
        // length and write time.
        if (!string.IsNullOrEmpty(drawn.Sha256) && !string.IsNullOrEmpty(now.Sha256))
        {
            return drawn.Length == now.Length
                && string.Equals(drawn.Sha256, now.Sha256, StringComparison.OrdinalIgnoreCase);
        }

        // Without hashes, a re-save that keeps the length and the write time counts as unchanged.
        return drawn.Length == now.Length
            && drawn.LastWriteUtc == now.LastWriteUtc;
    }
}
