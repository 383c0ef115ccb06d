using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace ScheduleLink.Ui.Hosting;

/// <summary>
/// The website addresses the control page links to for help and pricing, in one place. Help is
/// shown in the customer's browser rather than built into the app. They are addresses, not text
/// the customer uses, so they take no customer word.
/// </summary>
public static class WebLinks
{
    /// <summary>The driving-this-app help.</summary>
    public const string Help = "https://vendor.example/help/schedule-link";

    /// <summary>The plans and prices.</summary>
    public const string Pricing = "https://vendor.example/pricing";

    /// <summary>
    /// Opens <paramref name="target"/> in the customer's browser. Reports whether it could: a PC
    /// with no browser, or one that refuses, answers <c>false</c>, and the caller says where the
    /// page is instead rather than failing.
    /// </summary>
    public static bool Open(string target)
    {
        if (string.IsNullOrWhiteSpace(target))
        {
            // A blank target is answered before the shell is asked, which also covers OpenFolder
            // when FolderOf found no folder.
            return false;
        }

        // Caught broadly at the edge: "no browser installed" and "a shell that refuses to follow the
        // address" are ordinary outcomes that must read as "open it yourself", never a dump.
        try
        {
            using Process? opened = Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
            // Process.Start may return null when the shell hands the address to an already running
            // program; that still counts as opened, so only an exception means failure.
            return true;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or IOException or PlatformNotSupportedException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// The folder that holds <paramref name="path"/>, whichever actually is in front of us: handed
    /// a file it is the folder the file sits in (so the file shows), handed a folder it is that
    /// folder itself. Null when there is no such folder. Which is which is settled against the
    /// disk, never guessed from the text, because a save location is whatever the customer typed.
    /// <paramref name="directoryExists"/> exists so the check is testable without a real machine.
    /// </summary>
    public static string? FolderOf(string? path, Func<string, bool>? directoryExists = null)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        // The injected check replaces every disk query below, so a test decides which paths are
        // folders.
        Func<string, bool> exists = directoryExists ?? Directory.Exists;
        // "Is there a folder here" is asked of Windows, which refuses some characters a customer may
        // type (such as "?") rather than answering "no". Refusing is the same answer as "no folder",
        // so it reads null rather than escaping into an unhandled error.
        try
        {
            // Is it a folder already?
            if (exists(path))
            {
                return path;
            }

            // Otherwise it is the file itself, and the folder it sits in is a folder only when that folder is.
            string? fileFolder = Path.GetDirectoryName(path);
            // GetDirectoryName gives null for a root such as "C:\" and empty for a bare file name;
            // both read as no folder.
            return !string.IsNullOrEmpty(fileFolder) && exists(fileFolder) ? fileFolder : null;
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>Opens the folder holding <paramref name="path"/> in Explorer. False when there is none.</summary>
    public static bool OpenFolder(string? path) => Open(FolderOf(path));
}
