namespace ScheduleLink.Ui.Windows;

/// <summary>Defaults for linking a workbook.</summary>
public static class WorkbookLinker
{
    /// <summary>The weight a new link's lines start at, the lightest, as in Settings.</summary>
    public const int DefaultLineWeight = 1;
}
