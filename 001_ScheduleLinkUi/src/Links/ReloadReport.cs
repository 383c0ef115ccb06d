using System;
using System.IO;
using Office = ScheduleLink.Core.WriteBack.OfficeLockFiles;
using ScheduleLink.Core.Links;
using ScheduleLink.Ui.Hosting;

namespace ScheduleLink.Ui.Links;

/// <summary>
/// Builds the OK status line for a sync.
/// </summary>
public static class ReloadReport
{
    /// <summary>
    /// The note appended to the summary when syncing moved nothing.
    /// </summary>
    public const string AlreadyCurrentNote =
        "Already current: the linked file has not changed since it was last drawn. "
        + "If you edited it, save it in Excel or Word first, then reload.";

    /// <summary>
    /// The note appended to a sync that reloaded more than one schedule in a shared model.
    /// </summary>
    /// <remarks>
    /// Each reloaded schedule is its own Undo entry, so one Ctrl+Z takes back a single schedule
    /// rather than the whole call. The one-schedule case keeps its original summary and says nothing.
    /// </remarks>
    public const string WorksharedUndoNote =
        "Workshared model: each reloaded schedule is its own Undo entry, so Undo takes back "
        + "one schedule at a time.";

    /// <summary>Whether <see cref="WorksharedUndoNote"/> applies to a sync.</summary>
    public static bool NeedsUndoNote(bool workshared, int reloaded) => workshared && reloaded > 1;

    /// <summary>
    /// Whether the source has changed since it was last drawn.
    /// </summary>
    /// <remarks>
    /// When both fingerprints carry a hash, size and hash are the whole test and the timestamp is
    /// ignored: a file saved again with the same content is not changed. Without a hash on both
    /// sides the comparison falls back to size and timestamp.
    /// </remarks>
    public static bool HasChanged(FileFingerprint? lastDrawn, FileFingerprint? now)
    {
        // A missing fingerprint on either side counts as a change, so a schedule never drawn
        // before or a source that could not be fingerprinted is always redrawn.
        if (lastDrawn is null || now is null)
            return true;

        // The hash test needs a hash on both sides; one hash alone cannot be compared, so the
        // timestamp rule below is used instead.
        if (lastDrawn.Sha256 is not null && now.Sha256 is not null)
        {
            // Hex digests are compared ignoring case, so an upper-case and a lower-case digest of
            // the same bytes match.
            return lastDrawn.Length != now.Length
                || !string.Equals(lastDrawn.Sha256, now.Sha256, StringComparison.OrdinalIgnoreCase);
        }

        // Without hashes, saving the same content again moves the timestamp and counts as a
        // change.
        return lastDrawn.Length != now.Length || lastDrawn.LastWriteUtc != now.LastWriteUtc;
    }

    /// <summary>
    /// Tallies one schedule for the OK result.
    /// </summary>
    /// <param name="result">The result to tally into.</param>
    /// <param name="lastDrawn">The fingerprint the schedule was last drawn from.</param>
    /// <param name="now">The fingerprint of the source now.</param>
    /// <param name="relinked">Whether the schedule had to be relinked first; that is always a change.</param>
    /// <remarks>
    /// A schedule whose source has not changed counts as already current and adds
    /// <see cref="AlreadyCurrentNote"/> to the status line.
    /// </remarks>
    public static void Count(
        HostResult result,
        FileFingerprint? lastDrawn,
        FileFingerprint? now,
        bool relinked = false)
    {
        if (result is null)
            throw new ArgumentNullException(nameof(result));

        // Every tallied schedule adds to Succeeded, so Succeeded always equals Changed plus
        // AlreadyCurrent for calls made through here.
        result.Succeeded++;
        // A relink counts as a change even when the fingerprints match, because the schedule now
        // points at a different source.
        if (relinked || HasChanged(lastDrawn, now))
        {
            result.Changed++;
        }
        else
        {
            result.AlreadyCurrent++;
            // Note is called once for each current schedule; whether repeats collapse into one
            // line is up to HostResult.
            result.Note(AlreadyCurrentNote);
        }
    }

    /// <summary>
    /// The note for a linked source open in Excel or Word, or null when it is not open.
    /// </summary>
    /// <remarks>
    /// Use <see cref="NoteIfOpen"/> to add the note to a result directly.
    /// </remarks>
    public static string? OpenNote(string? path, Func<string, string?>? findLockFile = null)
    {
        if (string.IsNullOrWhiteSpace(path))
            return null;

        try
        {
            // The caller's lookup replaces the Office lookup, which lets a test decide whether the
            // source looks open.
            string? lockFile = (findLockFile ?? Office.FindLockFile)(path!);
            if (lockFile is null)
                return null;

            // Only .docx and .docm name Word; every other extension, .xlsx and .xlsm among them,
            // is reported as Excel.
            bool word =
                string.Equals(Path.GetExtension(path), ".docx", StringComparison.OrdinalIgnoreCase)
                || string.Equals(Path.GetExtension(path), ".docm", StringComparison.OrdinalIgnoreCase);
            string app = word ? "Word" : "Excel";
            string name = Path.GetFileName(path);

            return name + " is open in " + app + " (on this or another computer). "
                + "Edits that are not saved yet were not read: save the file, then reload again.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Appends the <see cref="OpenNote"/> text to the result, once per source and lock state
    /// when a memory is given.
    /// </summary>
    /// <remarks>
    /// When the lock file is gone, the memory forgets the source, so the next time it is opened
    /// the note is said again. A lock with a different name or timestamp is a new state and is
    /// said as well.
    /// </remarks>
    /// <param name="result">The result to add the note to.</param>
    /// <param name="path">The linked source.</param>
    /// <param name="findLockFile">Finds the lock file, or null to use the Office lock-file lookup.</param>
    /// <param name="memory">
    /// The note memory to use, or null to say every time.
    /// </param>
    /// <param name="lockStamp">
    /// The modified time of the lock file, or null to read it from disk.
    /// </param>
    public static void NoteIfOpen(HostResult result, string? path,
        Func<string, string?>? findLockFile = null, OpenNoteMemory? memory = null,
        Func<string, DateTime?>? lockStamp = null)
    {
        if (result is null)
            throw new ArgumentNullException(nameof(result));
        if (string.IsNullOrWhiteSpace(path))
            return;

        string? lockFile;
        try
        {
            // Lookup errors here are swallowed for the same reason as in OpenNote; the memory is
            // left untouched.
            lockFile = (findLockFile ?? Office.FindLockFile)(path!);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException)
        {
            return;
        }

        if (lockFile is null)
        {
            // Forgetting once the lock is gone means that opening the file again later brings the
            // note back.
            memory?.Forget(path!);
            return;
        }
        // The lock stamp is part of the key, so the same lock file recreated at a new time is
        // reported again.
        if (memory is not null && !memory.FirstTime(path!, lockFile, (lockStamp ?? LockStamp)(lockFile)))
            return;

        // The lock file already found is passed back in, so OpenNote does not run a second lookup
        // that could give a different answer.
        string? note = OpenNote(path, _ => lockFile);
        if (note is not null)
            result.Note(note);
    }

    /// <summary>
    /// The lock file's last-write stamp, as the memory key wants it.
    /// </summary>
    /// <remarks>
    /// A missing or unreadable file gives a null stamp.
    /// </remarks>
    private static DateTime? LockStamp(string lockFile)
    {
        try
        {
            // A lock deleted between the lookup and this read gives null; that null becomes the
            // "-" key in the memory.
            return File.Exists(lockFile) ? File.GetLastWriteTimeUtc(lockFile) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

}
