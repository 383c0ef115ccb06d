using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security;

namespace ScheduleLink.Ui.Links;

/// <summary>
/// Which open-source note states have already been reported.
/// </summary>
/// <remarks>
/// Keyed by the linked file, the lock file and the lock's timestamp together. So:
/// <list type="bullet">
///  <item><description>a reload while the file is still open by the same lock says nothing new;</description></item>
///  <item><description>a different lock file for the same source is a different key and is said;</description></item>
///  <item><description>a lock recreated with a new timestamp is said again.</description></item>
/// </list>
/// A lock that is gone removes the memory of its source in <see cref="ReloadReport.NoteIfOpen"/>,
/// so the same lock reappearing is said again.
/// </remarks>
public sealed class OpenNoteMemory
{
    /// <summary>
    /// Case-insensitive to match Windows paths, so "C:\A.xlsx" and "c:\a.xlsx" share one entry.
    /// </summary>
    private readonly HashSet<string> _said =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>The memory shared for the running process.</summary>
    public static OpenNoteMemory Session { get; } = new OpenNoteMemory();

    /// <summary>
    /// True the first time this file, lock and stamp are seen; false when unchanged. Any other
    /// remembered state for the same file is dropped.
    /// </summary>
    public bool FirstTime(string path, string lockFile, DateTime? stamp)
    {
        // Key example: "C:\x.xlsx|C:\~$x.xlsx|638..." or, with no stamp,
        // "C:\x.xlsx|C:\~$x.xlsx|-".
        string key = string.Concat(
            Key(path), "|",
            lockFile, "|",
            stamp?.Ticks.ToString(CultureInfo.InvariantCulture) ?? "-");
        // Session is shared by the whole process, so reads and writes are locked against
        // concurrent syncs.
        lock (_said)
        {
            // Only the current state of this file is kept; earlier states are replaced.
            _said.RemoveWhere(k => k.StartsWith(Key(path) + "|", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(k, key, StringComparison.OrdinalIgnoreCase));
            // Add returns false when the key is already there, which is what makes an unchanged
            // state silent.
            return _said.Add(key);
        }
    }

    /// <summary>Forgets any note for this file, so the next open is said again.</summary>
    public void Forget(string path)
    {
        lock (_said)
        {
            _said.RemoveWhere(k => k.StartsWith(Key(path) + "|", StringComparison.OrdinalIgnoreCase));
        }
    }

    private static string Key(string path)
    {
        try
        {
            // A full path makes relative and absolute spellings of the same file share one key.
            return Path.GetFullPath(path);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException
            or PathTooLongException or SecurityException)
        {
            // A path that cannot be made full is used as typed, so the memory still works, only
            // less strictly.
            return path;
        }
    }
}
