using System.Globalization;

namespace ScheduleLink.Ui.Drawing;

/// <summary>
/// What drawing a schedule on one sheet costs, told before it is drawn.
/// </summary>
public static class SizeAdvice
{
    // The usable area of a 30" x 42" sheet.
    public const double MaxHeightInches = 28;
    public const double MaxWidthInches = 40;

    /// <summary>
    /// What it costs to draw the layout on one sheet, or null when it fits or when
    /// splitting is already on.
    /// </summary>
    public static string? SplitHint(double widthInches, double heightInches, bool splitActive)
    {
        if (splitActive)
        {
            return null;
        }

        // Height is named in the message over width when both are too large.
        var tooTall = heightInches > MaxHeightInches;
        var tooWide = widthInches > MaxWidthInches;
        if (!tooTall && !tooWide)
        {
            return null;
        }

        var measure = tooTall
            ? heightInches.ToString("0.#", CultureInfo.InvariantCulture) + "\" high"
            : widthInches.ToString("0.#", CultureInfo.InvariantCulture) + "\" wide";
        return "At " + measure + " this schedule will not fit on a 30\" x 42\" sheet. "
                + "To draw it in pieces, tick Split a large schedule into pieces under Large schedules.";
    }
}
