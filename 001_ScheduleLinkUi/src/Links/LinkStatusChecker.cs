using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using ScheduleLink.Core.Excel;
using ScheduleLink.Core.Links;
using ScheduleLink.Ui.Hosting;

namespace ScheduleLink.Ui.Links;

/// <summary>
/// Per-link status, shared by the draw flow ("has anything changed?") and the
/// Manage Links dialog. One checker is created per draw run/dialog session;
/// by default all checkers share <see cref="VerifiedUnchangedCache.Session"/>, so
/// separate sessions share hash work.
/// </summary>
public sealed class LinkStatusChecker
{
    private readonly LinkPathResolver _resolver;
    private readonly FileChangeDetector _detector;
    private readonly VerifiedUnchangedCache _verified;

    public LinkStatusChecker(
        LinkPathResolver? resolver = null,
        FileChangeDetector? detector = null,
        VerifiedUnchangedCache? verified = null)
    {
        // Defaults let callers build a checker with no arguments. Passing a cache other than
        // Session isolates the hashing memory, e.g. in tests.
        _resolver = resolver ?? new LinkPathResolver();
        _detector = detector ?? new FileChangeDetector();
        _verified = verified ?? VerifiedUnchangedCache.Session;
    }

    /// <summary>
    /// Metadata only — resolve + size/timestamp, never a hash. Used to paint the row
    /// list at open so it appears before any slow check finishes ("instant
    /// open"); the explicit Check buttons do the hashing via <see cref="FullCheck"/>.
    /// </summary>
    public LinkCheck QuickCheck(LinkRecord record, string hostDocumentPath)
    {
        try
        {
            LinkResolution resolution = _resolver.Resolve(record.Link, hostDocumentPath);
            // Resolution answers come first, so a missing file or a mapped-path file never touches
            // the fingerprint.
            if (resolution.Status == LinkStatus.NotFound)
            {
                return new LinkCheck(record, LinkState.NotFound, resolution.Path, null);
            }
            if (resolution.Status == LinkStatus.FoundOnlyAtOriginalPath)
            {
                return new LinkCheck(record, LinkState.FoundOnlyAtOriginalPath,
                    resolution.Path, null);
            }

            var info = new FileInfo(resolution.Path);
            if (!info.Exists)
            {
                return new LinkCheck(record, LinkState.NotFound, resolution.Path, null);
            }
            FileFingerprint? stored = record.Fingerprint;
            // A size and timestamp match only suggests "unchanged"; it is still reported as
            // Checking, because only hashing proves it.
            bool maybeUnchanged = stored is not null
                && stored.Length == info.Length
                && stored.LastWriteUtc == info.LastWriteTimeUtc;
            // A fingerprint mismatch can still be an earlier hash-verified state of this file, so
            // the session cache gets a say.
            if (!maybeUnchanged && stored is not null)
            {
                maybeUnchanged = _verified.IsVerified(
                    resolution.Path, info.Length, info.LastWriteTimeUtc, stored);
            }
            // Stale split parts always need a check, whatever their metadata says.
            LinkState state = maybeUnchanged || IsStalePart(record)
                ? LinkState.Checking : LinkState.Changed;
            return new LinkCheck(record, state, resolution.Path, null);
        }
        catch (Exception ex) when (IsFileProblem(ex))
        {
            // Reports the recorded path, not the resolved one, because resolution itself may have
            // thrown.
            return new LinkCheck(record, LinkState.Error, record.Link.FullPath, ex.Message);
        }
    }

    /// <summary>
    /// The draw flow's check: "has anything changed?". Hashing is skipped when this
    /// exact file was already verified (session cache); stale split parts are
    /// reported as needing a check while their file exists.
    /// </summary>
    public LinkCheck FullCheck(LinkRecord record, string hostDocumentPath)
    {
        try
        {
            LinkResolution resolution = _resolver.Resolve(record.Link, hostDocumentPath);
            if (resolution.Status == LinkStatus.NotFound)
            {
                return new LinkCheck(record, LinkState.NotFound, resolution.Path, null);
            }
            if (resolution.Status == LinkStatus.FoundOnlyAtOriginalPath)
            {
                return new LinkCheck(record, LinkState.FoundOnlyAtOriginalPath, resolution.Path, null);
            }
            if (IsStalePart(record))
            {
                return new LinkCheck(record, File.Exists(resolution.Path)
                    ? LinkState.Checking : LinkState.NotFound, resolution.Path, null);
            }
            // With no stored fingerprint there is nothing to compare, so the link is treated as
            // changed.
            if (record.Fingerprint is null)
            {
                return new LinkCheck(record, LinkState.Changed, resolution.Path, null);
            }
            var info = new FileInfo(resolution.Path);
            if (info.Exists && _verified.IsVerified(
                    resolution.Path, info.Length, info.LastWriteTimeUtc, record.Fingerprint))
            {
                return new LinkCheck(record, LinkState.UpToDate, resolution.Path, null);
            }

            var change = _detector.Check(resolution.Path, record.Fingerprint);
            // Only a hash-backed unchanged verdict is cached. A metadata-only verdict would let a
            // same-size, same-time edit pass later checks.
            if (change.Status == FileChangeStatus.Unchanged && change.Hashed
                && change.Current is not null)
            {
                _verified.Remember(resolution.Path,
                    change.Current.Length, change.Current.LastWriteUtc, record.Fingerprint);
            }
            LinkState state = change.Status switch
            {
                FileChangeStatus.Unchanged => LinkState.UpToDate,
                FileChangeStatus.Missing => LinkState.NotFound,
                _ => LinkState.Changed,
            };
            return new LinkCheck(record, state, resolution.Path, null);
        }
        catch (Exception ex) when (IsFileProblem(ex))
        {
            return new LinkCheck(record, LinkState.Error, record.Link.FullPath, ex.Message);
        }
    }

    /// <summary>
    /// Upgrade a <see cref="LinkState.Changed"/> result to
    /// <see cref="LinkState.SheetMissing"/> when the recorded sheet no longer exists
    /// in an otherwise-changed workbook (the sheet is found by name, so a renamed
    /// sheet is the one case that must be caught at check time, before any replace or
    /// move runs). A single by-name listing — callers run this only on Changed rows.
    /// </summary>
    public LinkCheck CheckSheet(LinkCheck check)
    {
        if (check is null)
        {
            throw new ArgumentNullException(nameof(check));
        }
        LinkRecord record = check.Record;
        string? sheet = record.Options?.SheetName;
        // Word-notes links and links without a sheet name have no sheet to look for.
        if (check.State != LinkState.Changed || record.Kind == LinkKind.WordNotes
            || string.IsNullOrEmpty(sheet))
        {
            return check;
        }
        try
        {
            var reader = new WorkbookReader();
            if (reader.ListSheets(check.ResolvedPath)
                .Any(s => string.Equals(s.Name, sheet, StringComparison.OrdinalIgnoreCase)))
            {
                return check;
            }
            return new LinkCheck(record, LinkState.SheetMissing, check.ResolvedPath,
                ManageLinksTexts.SheetMissingLine(sheet));
        }
        catch (Exception ex) when (ex is WorkbookReadException || IsFileProblem(ex))
        {
            // An unreadable workbook is not a missing sheet; the replay reports the
            // real error with its own wording.
            return check;
        }
    }

    private static bool IsStalePart(LinkRecord record)
        => record.Options?.SplitStale == true;

    private static bool IsFileProblem(Exception ex)
        => ex is IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException
            or System.Security.SecurityException;
}

/// <summary>
/// Session cache of "this exact file was verified unchanged" so the draw preflight
/// hashes a workbook at most once per distinct on-disk state. Keyed on resolved
/// path + size + timestamp + the stored content hash, so a content change behind
/// the same size and timestamp misses the cache and is hashed again.
/// </summary>
public sealed class VerifiedUnchangedCache
{
    /// <summary>
    /// The byte value is unused; the dictionary serves as a concurrent set. Case-insensitive keys
    /// match paths that differ only in case.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _entries
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The session-wide instance.</summary>
    public static VerifiedUnchangedCache Session { get; } = new();

    /// <summary>
    /// Record a verified file right after a hash-based unchanged verdict. Only
    /// cached when the stored fingerprint carries a content hash.
    /// </summary>
    public void Remember(string path, long length, DateTime lastWriteUtc,
        FileFingerprint stored)
    {
        // Without a content hash the key could not tell two contents apart, so nothing is cached.
        if (stored.Sha256 is null)
        {
            return;
        }
        _entries[Key(path, length, lastWriteUtc, stored)] = 0;
    }

    public bool IsVerified(string path, long length, DateTime lastWriteUtc,
        FileFingerprint stored)
        => stored.Sha256 is not null
            && _entries.ContainsKey(Key(path, length, lastWriteUtc, stored));

    private static string Key(string path, long length, DateTime lastWriteUtc,
        FileFingerprint stored)
        => Path.GetFullPath(path) + "|"
           + length.ToString(CultureInfo.InvariantCulture) + "|"
           + lastWriteUtc.Ticks.ToString(CultureInfo.InvariantCulture) + "|"
           + stored.Sha256;
}
