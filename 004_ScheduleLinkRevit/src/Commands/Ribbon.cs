using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ScheduleLink.Revit.Drawing;
using ScheduleLink.Ui.Diagnostics;
using ScheduleLink.Ui.Hosting;
using ScheduleLink.Ui.Settings;
using ScheduleLink.Ui.Windows;

namespace ScheduleLink.Revit.Commands;

/// <summary>One entry of the ribbon: where it goes, what it is and whether it is placed.</summary>
public sealed class CommandEntry
{
    public CommandEntry(string panel, string id, string text, Type command, IconKind? icon, string tip, bool available)
    {
        Panel = panel;
        Id = id;
        Text = text;
        Command = command;
        Icon = icon;
        Tip = tip;
        Available = available;
    }

    /// <summary>The panel the button goes in, which is also its group in the ribbon settings.</summary>
    public string Panel { get; }
    /// <summary>The ribbon item's id; Keys maps it to the key the ribbon settings use.</summary>
    public string Id { get; }
    /// <summary>The button's label; it may carry a line break of its own.</summary>
    public string Text { get; }
    public Type Command { get; }
    /// <summary>The button's icon. Null sets none.</summary>
    public IconKind? Icon { get; }
    public string Tip { get; }
    /// <summary>False leaves the button out of the ribbon.</summary>
    public bool Available { get; }
}

/// <summary>The ribbon: the Schedule Link tab, its panels and the buttons, with no behaviour attached. The tab may be shared with a sibling product.</summary>
public static class Ribbon
{
    public const string Tab = "Schedule Link";

    /// <summary>Everything the tab holds, in panel and button order.</summary>
    public static readonly IReadOnlyList<CommandEntry> Catalog =
    [
        new("Link", "SL_LinkSchedules", "Link\nSchedules", typeof(LinkSchedulesCommand), IconKind.Link,
            "Link one Excel schedule or several, check them on this sheet, then place them.", true),
        new("Update", "SL_Reload", "Reload", typeof(ReloadCommand), IconKind.Reload,
            "Redraw the selected linked schedules (or those on the active sheet or view) from Excel. Only what Schedule Link drew is replaced.", true),
        new("Update", "SL_ReloadAll", "Reload\nAll", typeof(ReloadAllCommand), IconKind.ReloadAll,
            "Redraw every linked schedule in the model from Excel.", true),
        new("Manage", "SL_ManageLinks", "Manage\nLinks", typeof(ManageLinksCommand), IconKind.ManageLinks,
            "See which linked schedules are up to date, and reload, relink, open in Excel, go to or unlink them.", true),
        new("Link", "SL_LinkWordNotes", "Link Word\nNotes", typeof(LinkWordNotesCommand), IconKind.WordNotes,
            "Link Word general notes: one text note with native numbered and lettered lists, on the active sheet or in the active view.", true),
        new("Arrange", "SL_Arrange", "Arrange\non Sheet", typeof(ArrangeOnSheetCommand), IconKind.Arrange,
            "Pack linked schedules into an area of the active sheet, tallest first, around keep-out areas and existing content. The area is saved for the title block.", true),
        new("Arrange", "SL_QuickArrange", "Quick\nArrange", typeof(QuickArrangeCommand), IconKind.QuickArrange,
            "Window over linked schedules on the sheet: they are arranged in the saved area with your last settings, no windows, one undo.", true),
        new("Edit", "SL_EditCell", "Edit\nCell", typeof(EditCellCommand), IconKind.EditCell,
            "Click a value in a linked schedule and change it in Excel; the schedule is redrawn. Typing straight into a linked value does the same.", true),
        new("Edit", "SL_EditNotes", "Edit\nNotes", typeof(EditNotesCommand), IconKind.EditNotes,
            "Click the notes under a linked schedule, or linked Word notes, to add, change, remove or renumber them in Excel or Word.", true),
        new("Edit", "SL_ColumnWidth", "Column\nWidth", typeof(ColumnWidthCommand), IconKind.ColumnWidth,
            "In a linked drafting view, click a column border and then its new position; the width is written to Excel. Dragging a border line does the same.", true),
    ];

    /// <summary>The buttons' ids by the key the UI project's ribbon settings use, beside the entry they are about.</summary>
    internal static readonly IReadOnlyDictionary<string, string> Keys = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["SL_LinkSchedules"] = "link",
        ["SL_LinkWordNotes"] = "wordNotes",
        ["SL_Reload"] = "reload",
        ["SL_ReloadAll"] = "reloadAll",
        ["SL_ManageLinks"] = "manage",
        ["SL_Arrange"] = "arrange",
        ["SL_QuickArrange"] = "quickArrange",
        ["SL_EditCell"] = "editCell",
        ["SL_EditNotes"] = "editNotes",
        ["SL_ColumnWidth"] = "columnWidth",
    };

    /// <summary>
    /// Filled by Build and read by ApplyHiddenTools; a panel is created only once, the first time
    /// an entry names it.
    /// </summary>
    private static readonly Dictionary<string, RibbonPanel> Panels = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by settings key, not ribbon id, so the hidden-tools list can be matched directly.
    /// Buttons with no key in Keys are never hidden.
    /// </summary>
    private static readonly Dictionary<string, RibbonItem> Items = new(StringComparer.Ordinal);

    /// <summary>Points a ribbon item at the help page.</summary>
    internal static void SetHelp(RibbonItem? item)
    {
        if (item is null)
        {
            return;
        }
        try
        {
            // A failure here is logged and the button still works, just without help.
            item.SetContextualHelp(new ContextualHelp(ContextualHelpType.Url, "https://docs.example/help/schedule-link"));
        }
        catch (Exception exception)
        {
            Log.Error($"Ribbon help for {item.Name}", exception);
        }
    }

    public static void Build(UIControlledApplication app)
    {
        try
        {
            // Revit throws if the tab already exists, which is expected when the sibling product
            // loaded first.
            app.CreateRibbonTab(Tab);
        }
        catch (Autodesk.Revit.Exceptions.ArgumentException)
        {
            // Already created by a sibling Schedule Link product.
        }
        // Entries marked unavailable get no button, no panel and no entry in Items, so the
        // settings cannot show them.
        foreach (var entry in Catalog.Where(c => c.Available))
        {
            // Each button is guarded on its own: one failing entry is logged and the rest of the
            // ribbon is still built.
            try
            {
                if (!Panels.TryGetValue(entry.Panel, out var panel))
                {
                    // Panels are created in the order their first entry appears in Catalog, which
                    // sets their order on the tab.
                    Panels[entry.Panel] = panel = app.CreateRibbonPanel(Tab, entry.Panel);
                }
                // Revit finds the command by assembly path and full class name, so renaming or
                // moving a command class breaks its button.
                var button = new PushButtonData(entry.Id, entry.Text, AddinInfo.AssemblyPath, entry.Command.FullName)
                {
                    ToolTip = entry.Tip,
                    // Greys the button out without changing what the click does: Revit reads the class by name and shows it while it says yes.
                    AvailabilityClassName = typeof(ProjectAvailability).FullName,
                };
                var item = panel.AddItem(button);
                if (entry.Icon is { } icon)
                {
                    HostTheme.SetIcons(item, icon);
                }
                SetHelp(item);
                if (Keys.TryGetValue(entry.Id, out var key))
                {
                    Items[key] = item;
                }
            }
            catch (Exception exception)
            {
                Log.Error($"Ribbon button {entry.Id}", exception);
            }
        }
        // Runs after every button exists so the saved hidden list applies at startup.
        ApplyHiddenTools();
    }

    /// <summary>Shows or hides buttons and panels by the settings.</summary>
    public static void ApplyHiddenTools()
    {
        try
        {
            // Settings are reloaded on each call so changes saved in the dialogue take effect
            // without a restart.
            var hidden = UserSettings.Load().HiddenRibbonTools;
            foreach (var (key, item) in Items)
            {
                item.Visible = !hidden.Contains(key);
            }
            foreach (var (panel, view) in Panels)
            {
                // Panel visibility is decided from the panel name and the hidden keys, not from
                // its buttons' Visible flags.
                view.Visible = RibbonTools.PanelShown(panel, hidden);
            }
        }
        catch (Exception exception)
        {
            // A settings or ribbon error leaves visibility as it was rather than stopping startup
            // or the settings command.
            Log.Error("Ribbon buttons", exception);
        }
    }
}

/// <summary>Opens the shared settings dialogue. The dialogue is owned by the Revit window so it is modal and stays in front of Revit.</summary>
[Transaction(TransactionMode.ReadOnly)]
public sealed class SettingsCommand : IExternalCommand
{
    public const string ButtonId = "SL_Settings";

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            //The line styles the settings offer: this project's, when a project is open.
            var document = commandData.Application.ActiveUIDocument?.Document;
            // With no document or in a family, no project line styles are offered.
            var catalog = document is null || document.IsFamilyDocument
                ? new StyleCatalog(isAutoCad: false, [])
                : new StyleCatalog(isAutoCad: false, LineStyles.OfferedNames(document), LineStyles.Names(document));
            var window = new SettingsWindow(commandData.Application.MainWindowHandle, catalog);
            window.ShowDialog();
            // Cancelling the dialogue leaves the ribbon untouched.
            if (window.Saved)
            {
                //The show or hide change is applied now.
                Ribbon.ApplyHiddenTools();
            }
            return Result.Succeeded;
        }
        catch (Exception exception)
        {
            Log.Error("Settings", exception);
            //Says what happened instead of leaving the button dead.
            ThemedTaskDialog.Show(PopupTexts.WindowDidNotOpen("Settings", exception.Message, Log.CurrentFile));
            return Result.Cancelled;
        }
    }
}
