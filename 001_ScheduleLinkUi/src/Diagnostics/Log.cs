/*
 * Writes timestamped diagnostic lines to one log file per local day under a per-user
 * application-data folder, and deletes old daily files. AppPaths resolves the root folder lazily
 * and builds the logs folder and settings file paths from it on every read. Info, Warn and Error
 * all pass through Write, which formats one entry and appends it under a single lock. After the
 * first append that succeeds, Write prunes old files once per process. Any failure inside Write is
 * swallowed, so logging never throws to its callers.
 */
namespace ScheduleLink.Ui.Diagnostics
{
    using System.Globalization;
using System.IO; 
using System.Text;
    using System.Text.RegularExpressions;
    using System;
public static class AppPaths
{
    /// <summary>
    /// Null until Root is first read or set; assigning Root changes Logs and SettingsFile too,
    /// because both are recomputed from it.
    /// </summary>
    static string? _root;

    public static string Root
    {
        get
        {
            return _root ??= Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "ScheduleLink");
        }
        set { _root = value; }
    }

    public static string Logs
    {
        get { return Path.Combine(Root, "logs"); }
    }

    public static string SettingsFile
    {
        get { return Path.Combine(Root, "settings.txt"); }
    }
}
public static class Log
{
    public const int KeepDays = 30;

    static readonly object Gate = new object();
    static bool _pruned;

    static readonly Regex FileName = new Regex(
        @"^schedulelink-(\d{8})\.log$",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Recomputed from the local date on each call, so a session that runs past midnight starts
    /// writing to a new schedulelink-yyyyMMdd.log file.
    /// </summary>
    public static string CurrentFile
    {
        get
        {
            return Path.Combine(
                AppPaths.Logs,
                "schedulelink-"
                    + DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture)
                    + ".log");
        }
    }

    public static void Info(string message)
    {
        Write("INFO", message, null);
    }

    public static void Warn(string message)
    {
        Write("WARN", message, null);
    }

    public static void Error(string context, Exception exception)
    {
        Write("ERROR", context, exception);
    }

    static void Write(string level, string message, Exception? exception)
    {
        try
        {
            StringBuilder line = new StringBuilder();
            line.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture))
                .Append(' ')
                .Append(level)
                .Append(' ')
                .Append(message);
            // The exception's ToString output goes on the lines after the message, and the final
            // AppendLine ends the entry.
            if (exception != null) line.AppendLine().Append(exception);
            line.AppendLine();

            lock (Gate)
            {
                Directory.CreateDirectory(AppPaths.Logs);
                File.AppendAllText(CurrentFile, line.ToString(), Encoding.UTF8);

                // The flag is set before Prune runs, so a Prune that throws is not retried; a
                // failed append leaves the flag unset, so a later write tries again.
                if (!_pruned)
                {
                    _pruned = true;
                    Prune(AppPaths.Logs, DateTime.Now.Date.AddDays(-KeepDays));
                }
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Deletes log files whose yyyyMMdd name stamp is earlier than cutoff and returns how many it
    /// removed. With cutoff at today minus 30 days, a file stamped exactly on the cutoff day is
    /// kept and one stamped a day earlier is deleted. Names that do not match, or digits that are
    /// not a real date, are skipped. Files that cannot be deleted are skipped and not counted.
    /// </summary>
    internal static int Prune(string folder, DateTime cutoff)
    {
        int removed = 0;

        foreach (string full in Directory.GetFiles(folder))
        {
            Match match = FileName.Match(Path.GetFileName(full));
            if (!match.Success) continue;

            DateTime stamp;
            if (!DateTime.TryParseExact(
                    match.Groups[1].Value, "yyyyMMdd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out stamp))
            {
                continue;
            }

            if (stamp >= cutoff) continue;

            try
            {
                File.Delete(full);
                removed++;
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        return removed;
    }
}
}
