/*
 * Registers three modal AutoCAD commands (license and about, quick-start help, settings) and
 * builds a ribbon panel whose buttons issue two of them by name. Each command first checks
 * HostUi.Available. Without a user interface it writes one line to the active document's command
 * line. Otherwise it opens a modal WPF window through a non-inlined helper. Exceptions are logged
 * and, where possible, echoed on the command line, so a failure does not escape the command.
 */
using System;
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using ScheduleLink.AutoCad.Hosting;
using ScheduleLink.Ui.Diagnostics;
using ScheduleLink.Ui.Hosting;
using ScheduleLink.Ui.Windows;
using Exception = System.Exception;

namespace ScheduleLink.AutoCad.Commands
{
    public sealed class LicenseCommands
    {
        /// <summary>
        /// These are the values the ribbon buttons pass as CommandParameter, and they repeat the
        /// names in the CommandMethod attributes below, so renaming a command means changing both
        /// places.
        /// </summary>
        public const string Command = "SCHEDLICENSE";
        public const string HelpCommand = "SCHEDHELP";
        public const string SettingsCommand = "SCHEDSETTINGS";

        [CommandMethod("SCHEDULELINK", "SCHEDLICENSE", CommandFlags.Modal)]
        public static void License()
        {
            try
            {
                if (!HostUi.Available)
                {
                    // A status exists only when the current license check is a FileLicenseCheck.
                    // Any other kind gives null, so the headline falls back to "license status
                    // unavailable." and LocationSuffix receives null.
                    var status = (Ui.Licensing.License.Current as Ui.Licensing.FileLicenseCheck)?.CurrentStatus;
                    Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(
                        "\nSchedule Link " + AddinInfo.Version + ": " +
                        (status?.Headline ?? "license status unavailable.") +
                        ScheduleLink.AutoCad.Licensing.LicenseDiagnostics.LocationSuffix(status));
                    return;
                }
                ShowLicenseWindow();
            }
            catch (Exception ex)
            {
                Log.Error("About / License", ex);
                // Writing the error has its own try, so a second failure while reporting is logged
                // under a separate label instead of leaving the command.
                try { Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage("\nThe license window could not open: " + ex.Message); }
                catch (Exception ex2) { Log.Error("Settings (license message)", ex2); }
            }
        }

        [CommandMethod("SCHEDULELINK", "SCHEDHELP", CommandFlags.Modal)]
        public static void Help()
        {
            try
            {
                // The quick-start address is printed in every case, so a host without a user
                // interface still shows it. A browser is opened only when a user interface is
                // present.
                Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(
                    "\nSchedule Link quick start: https://vendor.example/help/schedule-link");
                if (HostUi.Available) ScheduleLink.Ui.Hosting.WebLinks.Open("https://vendor.example/help/schedule-link");
            }
            catch (Exception ex) { Log.Error("Help", ex); }
        }

        [CommandMethod("SCHEDULELINK", "SCHEDSETTINGS", CommandFlags.Modal)]
        public static void Settings()
        {
            try
            {
                if (!HostUi.Available)
                {
                    Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(
                        "\nSchedule Link settings are in " + ScheduleLink.Ui.Diagnostics.AppPaths.SettingsFile);
                    return;
                }
                ShowSettingsWindow();
            }
            catch (Exception ex)
            {
                Log.Error("Settings", ex);
                try { Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage("\nThe settings window could not open: " + ex.Message); }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Not inlined, so the window types load only when a window is shown, never on a host
        /// without a user interface.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ShowLicenseWindow()
        {
            // The window is owned by the main window handle. The false argument tells AutoCAD not
            // to remember its size and position.
            Application.ShowModalWindow(HostUi.MainHandle, new LicenseWindow(HostUi.MainHandle, AddinInfo.HostName), false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ShowSettingsWindow()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            // With no open drawing there are no layers to read, so the dialog gets a catalog built
            // from an empty name list.
            var styles = doc != null ? LinkCommands.LayerCatalog(doc)
                                     : new StyleCatalog(true, new string[0]);
            var window = new SettingsWindow(HostUi.MainHandle, styles);
            Application.ShowModalWindow(HostUi.MainHandle, window, false);
            // Only a saved dialog reapplies the ribbon's hidden-tool setting. Cancelling leaves
            // the ribbon as it is.
            if (window.Saved) ScheduleLink.AutoCad.Ribbon.ScheduleRibbon.ApplyHiddenTools();
        }

        /// <summary>
        /// Both buttons share one handler and differ only by the command name in CommandParameter.
        /// setIcons is called on each button with its IconKind before the button is added, so icons
        /// are set by the caller's code rather than here.
        /// </summary>
        public static Autodesk.Windows.RibbonPanel RibbonPanel(System.Windows.Input.ICommand handler,
                                                               Action<Autodesk.Windows.RibbonButton, IconKind> setIcons)
        {
            var source = new Autodesk.Windows.RibbonPanelSource { Title = "Schedule Link" };

            var settings = new Autodesk.Windows.RibbonButton
            {
                Id = "SCHEDULELINK_SCHEDSETTINGS",
                Text = "Settings",
                ShowText = true, ShowImage = true,
                Size = Autodesk.Windows.RibbonItemSize.Large,
                Orientation = System.Windows.Controls.Orientation.Vertical,
                CommandHandler = handler,
                CommandParameter = SettingsCommand,
                ToolTip = "Defaults for new links: layer and lineweights, font, column width, placement, Arrange on Sheet, Word notes and the print warning (SCHEDSETTINGS)."
            };
            setIcons(settings, IconKind.Settings);
            source.Items.Add(settings);

            var license = new Autodesk.Windows.RibbonButton
            {
                Id = "SCHEDULELINK_SCHEDLICENSE",
                Text = "About /\nLicense",
                ShowText = true, ShowImage = true,
                Size = Autodesk.Windows.RibbonItemSize.Large,
                Orientation = System.Windows.Controls.Orientation.Vertical,
                CommandHandler = handler,
                CommandParameter = Command,
                ToolTip = "Version, license status and help. Activate with your license key, or install a license file (SCHEDLICENSE). Type SCHEDHELP for the quick start."
            };
            setIcons(license, IconKind.License);
            source.Items.Add(license);

            // The panel is only returned, not placed on a tab, so the caller decides where it
            // appears.
            return new Autodesk.Windows.RibbonPanel { Source = source };
        }
    }
}
