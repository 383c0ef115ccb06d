namespace ScheduleLink.Ui.Hosting;

/// <summary>
/// The widths of the panels whose numbers have to agree by hand: the width a window is sized
/// to, the width a layout is shrunk to, and the way the list columns are shared out.
/// </summary>
public static class ListLayout
{
    /// <summary>
    /// The right-hand settings panel: a list, its header and its add button.
    /// </summary>
    public const double SettingsPanelWidth = 340.0;

    /// <summary>
    /// Everything in a row that is not a column.
    /// </summary>
    public const double Chrome = 88.0;

    /// <summary>The narrowest the window may be.</summary>
    public const double MinWindowWidth = 740.0;

    /// <summary>The narrowest the window starts.</summary>
    public const double DefaultWindowWidth = 1000.0;

    /// <summary>
    /// The window when Manage Links opens.
    /// </summary>
    public const double ManageLinksOpeningWidth = 980.0;

    /// <summary>
    /// Everything the Manage Links window holds that is not its result columns.
    /// </summary>
    public const double ManageLinksSideCard = 266.0;

    /// <summary>
    /// The width the status column is given.
    /// </summary>
    public const double ManageLinksStatusWidth = 190.0;

    /// <summary>
    /// The smallest the name column may be.
    /// </summary>
    public const double ManageLinksNameMin = 120.0;

    /// <summary>The narrowest the status column is asked to be.</summary>
    public const double ManageLinksStatusMin = 100.0;

    /// <summary>
    /// How much room the link list has at this window width.
    /// </summary>
    public static double ManageLinksViewport(double windowWidth) => Math.Max(0.0, windowWidth - Chrome - ManageLinksSideCard);

    /// <summary>
    /// The status column at its fixed width, the end column a share of what is left, and the
    /// location column the rest.
    /// </summary>
    public static (double Status, double Location, double End) ManageLinksColumns(double viewport)
    {
        // The status column keeps its width even when the viewport is narrower; only what is left
        // over is shared out, never a negative amount.
        var left = Math.Max(0.0, viewport - ManageLinksStatusWidth);
        // The end column is 40% of the rest, held between 90 and 200. With a viewport of 626, left
        // is 436 and end is floor(174.4) = 174.
        var end = Math.Min(
            200.0,
            Math.Max(90.0, Math.Floor(left * 0.4)));
        // Half of what is left caps the 90 floor, so on a narrow viewport the end column never
        // takes more than the location column.
        end = Math.Min(end, Math.Floor(left / 2.0));
        var location = Math.Max(0.0, left - end);
        return (ManageLinksStatusWidth, location, end);
    }

    /// <summary>
    /// The name/location part of those columns, side by side.
    /// </summary>
    public static (double Name, double Location) ManageLinksPlaced(double name)
    {
        // A quarter of the name width, held between 80 and 140, then capped at half. For 400 that
        // gives 100, leaving 300 for the name.
        var location = Math.Min(140.0, Math.Max(80.0, Math.Floor(name * 0.25)));
        location = Math.Min(location, Math.Floor(name / 2.0));
        return (Math.Max(0.0, name - location), location);
    }

    /// <summary>
    /// The result columns fitted to the viewport. When the name column would be narrower than
    /// <see cref="ManageLinksNameMin"/>, it takes width first from the status column, down to
    /// <see cref="ManageLinksStatusMin"/>, then from the end and location columns, down to 48 each.
    /// </summary>
    public static (double Status, double Name, double Location, double End) ManageLinksFit(double viewport)
    {
        var (status, columns, end) = ManageLinksColumns(viewport);
        var (placed, location) = ManageLinksPlaced(columns);
        // A positive shortfall is how far the name column falls below its minimum once the columns
        // are shared out.
        var shortfall = ManageLinksNameMin - placed;
        if (shortfall <= 0.0)
        {
            return (status, placed, location, end);
        }

        // Status gives up width first, and only down to its own minimum, so a status already at or
        // below 100 gives nothing.
        var fromStatus = Math.Min(shortfall, Math.Max(0.0, status - ManageLinksStatusMin));
        status -= fromStatus;
        placed += fromStatus;
        shortfall -= fromStatus;

        if (shortfall > 0.0)
        {
            // The end column is asked for half the remaining shortfall, rounded up, and gives at
            // most what it holds above 48.
            var endutter = Math.Min(Math.Ceiling(shortfall / 2.0), Math.Max(0.0, end - 48.0));
            end -= endutter;
            // Location covers what the end column did not, also stopping at 48, so the name can
            // still end up under its minimum on a very narrow viewport.
            var locutter = Math.Min(shortfall - endutter, Math.Max(0.0, location - 48.0));
            location -= locutter;
            // Whatever the other columns gave goes to the name, so the four widths still add up to
            // the same total.
            placed += endutter + locutter;
        }

        return (status, placed, location, end);
    }

    /// <summary>
    /// Which of the buttons beside the arrange list are enabled for the selected row.
    /// </summary>
    public static (bool Up, bool Down, bool Remove) MoveButtons(int selected, int count) =>
        selected >= 0 && selected < count
            ? (selected > 0, selected < count - 1, true)
            : (false, false, false);

    /// <summary>
    /// The width the window wants for a set of columns, the settings panel and the chrome.
    /// </summary>
    public static double WindowWidthFor(IEnumerable<double> columns) =>
        SettingsPanelWidth + Chrome + columns.Sum();

    /// <summary>
    /// <see cref="WindowWidthFor"/> widened to <see cref="DefaultWindowWidth"/>,
    /// then held between <see cref="MinWindowWidth"/> and the screen.
    /// </summary>
    public static double OpeningWidth(IEnumerable<double> columns, double workAreaWidth) =>
        Math.Max(MinWindowWidth, Math.Min(Math.Max(DefaultWindowWidth, WindowWidthFor(columns)), workAreaWidth - 40.0));

    /// <summary>
    /// The column widths Manage Links asks for.
    /// </summary>
    public static readonly IReadOnlyList<double> ManageLinks = new[] { 190.0, 230.0, 100.0, 210.0, 150.0, 100.0 };

    /// <summary>
    /// The column widths Arrange on Sheet asks for.
    /// </summary>
    public static readonly IReadOnlyList<double> Arrange = new[] { 64.0, 230.0, 112.0, 190.0, 130.0 };
}
