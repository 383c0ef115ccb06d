using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace ScheduleLink.Ui.Windows;

/// <summary>
/// One button on a notice: its label and what pressing it runs.
/// </summary>
public sealed class NoticeAction
{
    public NoticeAction(string label, Action run)
    {
        Label = label ?? throw new ArgumentNullException(nameof(label));
        Run = run ?? throw new ArgumentNullException(nameof(run));
    }

    public string Label { get; }

    public Action Run { get; }
}

/// <summary>
/// What a notice says, and when, kept out of the window so the timings can be
/// checked: a failure stays until it is closed and a success does not last
/// longer than it takes to read.
/// </summary>
public static class NoticePolicy
{
    public const double MaxWidth = 475;
    public const double Radius = 10;
    public const double DotSize = 10;
    public const double DotGap = 12;
    public const double HeadingSize = 17;
    public const double BodySize = 15;

    /// <summary>
    /// Room between the lines, not just between the paragraphs.
    /// </summary>
    public const double BodyLineHeight = 1.45;
    public const double LinkSize = 15;

    public const string LicenseHeading = "Schedule Link license";

    public const string LicenseEnding = "Enter a license key in About / License.";
    public const double CloseSize = 28;
    public const int BriefSeconds = 5;
    public const int ShortSeconds = 4;
    public const int LongSeconds = 12;

    /// <summary>
    /// A job of more than one step gets numbered steps; anything shorter reads
    /// better as one plain line.
    /// </summary>
    public static bool NumberSteps(int steps) => steps > 1;

    /// <summary>
    /// The license body ends with the license ending exactly once.
    /// </summary>
    public static string LicenseBody(string? text)
    {
        // Null counts as empty. Trimming first keeps trailing whitespace from hiding an ending
        // that is already there.
        var body = (text ?? string.Empty).Trim();
        // The match is ordinal, so the ending with different casing is appended a second time.
        if (body.EndsWith(LicenseEnding, StringComparison.Ordinal))
            return body;
        // For example, "Trial over." becomes "Trial over. Enter a license key in About /
        // License.", and empty text becomes the ending alone.
        return body.Length == 0 ? LicenseEnding : body + " Enter a license key in About / License.";
    }

    /// <summary>
    /// Only a notice that stays offers a copy button.
    /// </summary>
    public static bool ShowsCopy(bool stays) => stays;

    /// <summary>The coloured dot next to a notice's words, by what the notice is about.</summary>
    public static string DotColour(NoticeKind kind) => kind switch
    {
        NoticeKind.Success => "Good",
        NoticeKind.Warning => "Warning",
        NoticeKind.Error => "Bad",
        _ => "Primary"
    };

    /// <summary>
    /// Only warnings and errors stay open. Through ShowsCopy, these are also the only notices with
    /// a copy button.
    /// </summary>
    public static bool StaysOpen(NoticeKind kind) => kind == NoticeKind.Warning || kind == NoticeKind.Error;

    /// <summary>
    /// A success with no further lines fades quickly; anything else stays longer.
    /// </summary>
    public static int FadeSeconds(NoticeKind kind, int lineCount) =>
        kind == NoticeKind.Success && lineCount == 0 ? 4 : LongSeconds;

    /// <summary>
    /// How the notice looks: a failure that completed some steps is a warning,
    /// a failure that completed nothing is an error, and anything that went
    /// through is a success.
    /// </summary>
    public static NoticeKind KindOf(bool ok, int succeeded) =>
        !ok ? (succeeded > 0 ? NoticeKind.Warning : NoticeKind.Error) : NoticeKind.Success;

    /// <summary>
    /// What the copy button hands over: the heading, every line that has words,
    /// and the log file's path.
    /// </summary>
    public static string CopyText(string? title, IEnumerable<string> lines, string? logFile)
    {
        // The title is always the first line, even when it is empty. Null lines add nothing.
        var parts = new List<string> { title ?? string.Empty };
        if (lines != null)
            parts.AddRange(lines.Where(l => !string.IsNullOrWhiteSpace(l)));
        if (!string.IsNullOrWhiteSpace(logFile))
            parts.Add("Log: " + logFile);
        return string.Join(Environment.NewLine, parts);
    }
}
