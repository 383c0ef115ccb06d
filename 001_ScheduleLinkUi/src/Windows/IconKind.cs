/*
 * Names every icon the windows can show, one per command area, from linking to settings.
 */
namespace ScheduleLink.Ui.Windows
{
    public enum IconKind
    {
        Link,
        LinkMultiple,
        Reload,
        ReloadAll,
        ManageLinks,
        WordNotes,
        Arrange,
        QuickArrange,
        EditCell,
        EditNotes,
        ColumnWidth,
        License,
        Settings
    }
}
