using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ScheduleLink.Ui.Links;

/// <summary>
/// What one Word-notes placement asks for.
/// </summary>
/// <remarks>
/// <para>
/// A class rather than loose parameters, so a field added here reaches every host in one place.
/// </para>
/// <para>
/// Deliberately no margin and no notes column: a Word note is free text with no column
/// structure, so those settings have no effect on it and nothing is written for them.
/// </para>
/// </remarks>
public sealed class WordNotesOptions
{
    /// <summary>The narrowest usable notes column.</summary>
    public const double MinWidthInches = 1d;

    /// <summary>
    /// The widest notes column offered.
    /// </summary>
    public const double MaxWidthInches = 48d;

    /// <summary>The default width.</summary>
    public const double DefaultWidthInches = 6d;

    private const string FormatVersion = "1";

    /// <summary>
    /// Whether the opening workbook lines are repeated above the first note; default off.
    /// </summary>
    public bool IncludeLinesAboveFirstNote { get; set; }

    /// <summary>Width of the notes column in inches. Defaults to 6.</summary>
    public double WidthInches { get; set; } = DefaultWidthInches;

    /// <summary>A copy, so a host that builds one bundle per selection cannot mutate another's.</summary>
    public WordNotesOptions Clone() => new WordNotesOptions
    {
        IncludeLinesAboveFirstNote = IncludeLinesAboveFirstNote,
        WidthInches = WidthInches
    };

    /// <summary>
    /// What is wrong with these values, empty when placing is safe.
    /// </summary>
    public IReadOnlyList<string> Problems()
    {
        var problems = new List<string>();
        // Written negated so a NaN width, which fails every comparison, is reported as a problem.
        if (!(WidthInches >= MinWidthInches && WidthInches <= MaxWidthInches))
            problems.Add($"Width must be {Inches.Format(MinWidthInches)}\" to {Inches.Format(MaxWidthInches)}\".");
        return problems;
    }

    /// <summary>
    /// The options as one text value of <c>key=value</c> pairs separated by semicolons.
    /// </summary>
    public string Serialize()
    {
        var builder = new StringBuilder();
        // The version is written first but never checked by Parse.
        builder.Append("v=").Append(FormatVersion);
        builder.Append(";kind=word");
        builder.Append(";above=").Append(IncludeLinesAboveFirstNote ? "1" : "0");
        // "R" writes a value that parses back to the same double.
        builder.Append(";width=").Append(WidthInches.ToString("R", CultureInfo.InvariantCulture));
        return builder.ToString();
    }

    /// <summary>
    /// Reads back what <see cref="Serialize"/> wrote, defaulting each field that is missing
    /// or malformed.
    /// </summary>
    /// <remarks>
    /// Tolerant by design: the text must never be unreadable, and unknown keys are ignored so a
    /// later version writing more still parses.
    /// </remarks>
    public static WordNotesOptions Parse(string? text)
    {
        var options = new WordNotesOptions();
        if (string.IsNullOrEmpty(text))
            return options;
        foreach (string pair in text.Split(';'))
        {
            int split = pair.IndexOf('=');
            // A pair with no '=' or with an empty key is skipped.
            if (split <= 0)
                continue;
            string key = pair.Substring(0, split);
            string value = pair.Substring(split + 1);
            switch (key)
            {
                case "above":
                    // Any value but "1", including a missing one, means off.
                    options.IncludeLinesAboveFirstNote = value == "1";
                    break;
                case "width":
                    // A width out of range or malformed keeps the 6-inch default rather than being
                    // clamped.
                    if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double width)
                        && width >= MinWidthInches && width <= MaxWidthInches)
                        options.WidthInches = width;
                    break;
            }
        }
        return options;
    }

    /// <summary>
    /// Whether this text says it is Word-notes options rather than other sheet options.
    /// A substring test on the one token that distinguishes the kinds.
    /// </summary>
    public static bool IsWordOptions(string? text) =>
        text is not null && text.IndexOf(";kind=word", StringComparison.Ordinal) >= 0;
}
