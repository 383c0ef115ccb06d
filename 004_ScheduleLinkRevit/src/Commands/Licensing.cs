using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ScheduleLink.Ui.Diagnostics;
using ScheduleLink.Ui.Hosting;
using ScheduleLink.Ui.Windows;

namespace ScheduleLink.Revit.Commands;

/// <summary>
/// The About / License button: version and licence status and an activation-code field.  Free to
/// use before activation - it is how a trial user gets started at all.
/// </summary>
[Transaction(TransactionMode.ReadOnly)]
public sealed class LicenseCommand : IExternalCommand
{
    /// <summary>The button's id and the name of its panel.</summary>
    public const string ButtonId = "SL_License";
    public const string PanelName = "Schedule Link";

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            // Owner is Revit's own window, so focus comes back to it when the window closes.
            new LicenseWindow(commandData.Application.MainWindowHandle, AddinInfo.HostName).ShowDialog();
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            Log.Error("About / License", ex);
            ThemedTaskDialog.Show(PopupTexts.WindowDidNotOpen("About / License", ex.Message, Log.CurrentFile));
            return Result.Cancelled;
        }
    }

    /// <summary>Adds the panel with the Settings and About / License buttons.</summary>
    public static void AddButton(UIControlledApplication app)
    {
        RibbonPanel panel;
        // Without its panel no button can be added, so this failure ends the method after logging.
        try { panel = app.CreateRibbonPanel(PanelName, PanelName); }
        catch (Exception ex) { Log.Error("Ribbon panel " + PanelName, ex); return; }

        try
        {
            RibbonItem settings = panel.AddItem(new PushButtonData(
                "SL_Settings", "Settings", AddinInfo.AssemblyPath, typeof(SettingsCommand).FullName)
            {
                ToolTip = "Defaults for new links: line style and weights, font, column width, placement, Arrange on Sheet, Word notes and the print warning.",
                AvailabilityClassName = typeof(AlwaysAvailable).FullName,
            });
            HostTheme.SetIcons(settings, IconKind.Settings);
            Ribbon.SetHelp(settings);
        }
        catch (Exception ex) { Log.Error("Ribbon button SL_Settings", ex); }

        try
        {
            RibbonItem license = panel.AddItem(new PushButtonData(
                ButtonId, "About /\nLicense", AddinInfo.AssemblyPath, typeof(LicenseCommand).FullName)
            {
                ToolTip = "Version, license status and help. Activate with your license key, or install a license file.",
                AvailabilityClassName = typeof(AlwaysAvailable).FullName,
            });
            HostTheme.SetIcons(license, IconKind.License);
            Ribbon.SetHelp(license);
        }
        catch (Exception ex) { Log.Error("Ribbon button " + ButtonId, ex); }
    }
}

/// <summary>Reason each button runs unconditionally: licence gating happens at run time, whose message can say why.</summary>
public sealed class AlwaysAvailable : IExternalCommandAvailability
{
    /// <summary>
    /// The About / License button must stay available before activation, since it is how a licence
    /// is entered.
    /// </summary>
    public bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories) => true;
}
