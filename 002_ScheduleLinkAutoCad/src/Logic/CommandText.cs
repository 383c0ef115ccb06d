using System;
using System.Collections.Generic;
using System.Globalization;

namespace ScheduleLink.AutoCad.Logic;

/// <summary>
/// The add-in's command names and the command-line text sent to run them.
/// </summary>
public static class CommandText
{
    public const string Group = "SCHEDULELINK";
    public const string Link = "SCHEDLINK";
    public const string LinkMultiple = "SCHEDLINKMULTI";
    public const string Reload = "SCHEDRELOAD";
    public const string ReloadAll = "SCHEDRELOADALL";
    public const string Manage = "SCHEDMANAGE";
    public const string WordNotes = "SCHEDWORDNOTES";
    public const string Arrange = "SCHEDARRANGE";
    public const string QuickArrange = "SCHEDQUICKARRANGE";
    public const string EditCell = "SCHEDEDITCELL";
    public const string EditNotes = "SCHEDEDITNOTES";
    public const string ColumnWidth = "SCHEDCOLWIDTH";
    public const string EditAt = "SCHEDEDITAT";

    public static string EditAtMacro(double ucsX, double ucsY)
        // Two ^C cancel whatever is running, then the command and the point
        // follow, each ended by a blank.
        => LispKillEval + "_" + EditAt + " " + Point(ucsX, ucsY) + " ";

    /// <summary>
    /// Cancels whatever is running with two ^C, then names the command; the
    /// trailing blank enters it.
    /// </summary>
    public static string RibbonMacro(string command) => LispKillEval + "_" + command + " ";

    /// <summary>
    /// Two ^C characters, written with \u escapes because \x takes a
    /// variable number of hex digits.
    /// </summary>
    private const string LispKillEval = "\u0003\u0003";

    /// <summary>
    /// The plot and export commands.
    /// </summary>
    private static readonly HashSet<string> Guarded = new(StringComparer.OrdinalIgnoreCase)
    {
        "PLOT", "PUBLISH", "EXPORTPDF", "EXPORTDWF", "EXPORTDWFX"
    };

    public static string Normalize(string globalName)
    {
        var value = (globalName ?? string.Empty).Trim();
        int i = 0;
        // Leading command-name modifiers are stripped, so "_.-plot" normalizes to "-PLOT"; the
        // dash itself is kept.
        while (i < value.Length && (value[i] == '_' || value[i] == '.' || value[i] == '+' || value[i] == '\'' || value[i] == '#'))
            i++;
        return value.Substring(i).ToUpperInvariant();
    }

    /// <summary>
    /// True for the plot and export commands, with or without a leading
    /// dash.
    /// </summary>
    public static bool IsPrintOrExport(string globalName)
    {
        var name = Normalize(globalName);
        if (name.StartsWith("-", StringComparison.Ordinal)) name = name.Substring(1);
        return Guarded.Contains(name);
    }

    /// <summary>
    /// True when the name had a leading dash, so the command-line version
    /// runs instead of the dialog.
    /// </summary>
    public static bool IsDashForm(string globalName)
        => Normalize(globalName).StartsWith("-", StringComparison.Ordinal);

    public static string Point(double x, double y) => Number(x) + "," + Number(y);

    public static string Point(double x, double y, double z)
        => Number(x) + "," + Number(y) + "," + Number(z);

    public static string Number(double value)
    {
        // NaN and infinity have no command-line form, so they are rejected instead of being
        // written.
        if (double.IsNaN(value) || double.IsInfinity(value))
            throw new ArgumentOutOfRangeException(nameof(value));
        // Up to ten decimals in invariant culture, so 0.5 writes as "0.5" and never "0,5", and
        // trailing zeros are dropped.
        var text = value.ToString("0.##########", CultureInfo.InvariantCulture);
        // Negative zero is written as plain zero.
        return text == "-0" ? "0" : text;
    }
}
