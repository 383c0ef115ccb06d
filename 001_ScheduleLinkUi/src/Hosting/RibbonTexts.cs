namespace ScheduleLink.Ui.Hosting
{
    // The words on the toggles that decide which ribbon buttons are shown (ribbon-commands.md).
    // All of it is plain configuration text, so it lives here with the rest of the application's
    // wording (tools-brief.md §6), and the settings panel only draws what is written.
    public static class RibbonTexts
    {
        public const string Section = "Ribbon buttons";

        // Revit's ribbon rebuilds whenever the project changes, so a hidden button can come back
        // on its own. AutoCAD's ribbon has no such rebuild: a button is removed from it for good
        // until the command that draws it runs again, so its hint says so.
        public const string HintAutoCad = "Untick the tools you do not use to hide them from the ribbon. Hidden tools still run when their command name is typed (for example SCHEDLINK). Your choice is kept when Schedule Link is updated.";

        public const string HintRevit = "Untick the tools you do not use to hide them from the ribbon. Tick them again to bring them back. Your choice is kept when Schedule Link is updated.";

        // The two rows that are always shown, in the same order as the dialog's own wording.
        public const string AlwaysShown = "Schedule Link (always shown)";

        public static string Shown(int shown, int total)
            => shown + " of " + total + " tools shown";

        public static readonly string[] AlwaysShownTools = { "Settings", "About / License" };


        public const string ShowAll = "Show all";

    }
}
