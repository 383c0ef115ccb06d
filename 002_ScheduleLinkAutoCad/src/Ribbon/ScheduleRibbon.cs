/*
 * Builds the Schedule Link ribbon tab and keeps it present and themed. Palette-set creation,
 * workspace loads and RIBBONSTATE or WSCURRENT changes all go through Schedule, which subscribes
 * one idle handler; repeated triggers before idle collapse into a single check. At idle, OnIdle
 * re-hooks the current palette set, then Ensure builds the tab only when no tab with TabId exists.
 * Ensure also fills Panels and Tools for ApplyHiddenTools, and SetIcons records each button in
 * Buttons so ApplyColorTheme can repaint it when COLORTHEME changes. Every button runs through one
 * CommandHandler, and Stop removes the subscriptions that Start added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Ribbon;
using ScheduleLink.AutoCad.Commands;
using ScheduleLink.AutoCad.Logic;
using ScheduleLink.Ui.Windows;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace ScheduleLink.AutoCad.Ribbon;

/// <summary>
/// The Schedule Link tab. It is built at idle once the ribbon exists, and
/// checked again when the ribbon palette set is created, when a workspace
/// loads into it, and when RIBBONSTATE or WSCURRENT change.
/// </summary>
public static class ScheduleRibbon
{
    public const string TabTitle = "Schedule Link";
    public const string TabId = "SCHEDULELINK_TAB";

    /// <summary>
    /// Makes a second Start or Stop return at once, and makes Schedule refuse new idle checks after
    /// Stop.
    /// </summary>
    private static bool _started;
    /// <summary>
    /// True only while OnIdle is subscribed to Application.Idle, so that handler is added at most
    /// once.
    /// </summary>
    private static bool _pending;
    /// <summary>
    /// The palette set that OnWorkspaceLoaded is attached to, so a newer set can replace it and
    /// Stop can detach it.
    /// </summary>
    private static RibbonPaletteSet? _hookedPaletteSet;

    /// <summary>Token button id to command, for hiding and for state checks.</summary>
    internal static readonly IReadOnlyDictionary<string, string> Keys =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["SCHEDLINK"] = "link",
            ["SCHEDWORDNOTES"] = "wordNotes",
            ["SCHEDRELOAD"] = "reload",
            ["SCHEDRELOADALL"] = "reloadAll",
            ["SCHEDMANAGE"] = "manage",
            ["SCHEDARRANGE"] = "arrange",
            ["SCHEDQUICKARRANGE"] = "quickArrange",
            ["SCHEDEDITCELL"] = "editCell",
            ["SCHEDEDITNOTES"] = "editNotes",
            ["SCHEDCOLWIDTH"] = "columnWidth"
        };

    public static void Start()
    {
        if (_started) return;
        _started = true;
        // No buttons are recorded yet at this point, so this only sets the theme mode.
        ApplyColorTheme();
        RibbonServices.RibbonPaletteSetCreated += OnPaletteSetCreated;
        Application.SystemVariableChanged += OnSystemVariableChanged;
        // With no palette set yet this does nothing; OnPaletteSetCreated hooks the set once it
        // exists.
        HookPaletteSet();
        Schedule();
    }

    public static void Stop()
    {
        if (!_started) return;
        _started = false;
        try
        {
            RibbonServices.RibbonPaletteSetCreated -= OnPaletteSetCreated;
            Application.SystemVariableChanged -= OnSystemVariableChanged;
            if (_hookedPaletteSet != null)
                _hookedPaletteSet.WorkspaceLoaded -= OnWorkspaceLoaded;
            _hookedPaletteSet = null;
            // Idle is detached only when pending, which matches the single subscription Schedule
            // makes.
            if (_pending) Application.Idle -= OnIdle;
            _pending = false;
        }
        catch (Exception ex) { Ui.Diagnostics.Log.Error("Ribbon stop", ex); }
    }

    /// <summary>
    /// Hooks the new palette set and schedules a check of the tab.
    /// </summary>
    private static void OnPaletteSetCreated(object? sender, EventArgs e)
    {
        try
        {
            HookPaletteSet();
            Schedule();
        }
        catch (Exception ex) { Ui.Diagnostics.Log.Error("Ribbon palette created", ex); }
    }

    /// <summary>
    /// A workspace loaded into the palette set; the tab may be gone.
    /// </summary>
    private static void OnWorkspaceLoaded(object? sender, EventArgs e) => Schedule();

    /// <summary>
    /// RIBBONSTATE and WSCURRENT schedule a check of the tab; COLORTHEME
    /// changes the icons.
    /// </summary>
    private static void OnSystemVariableChanged(object? sender, SystemVariableChangedEventArgs e)
    {
        try
        {
            var name = e.Name ?? string.Empty;
            if (name.Equals("RIBBONSTATE", StringComparison.OrdinalIgnoreCase)
                || name.Equals("WSCURRENT", StringComparison.OrdinalIgnoreCase))
                Schedule();
            else if (name.Equals("COLORTHEME", StringComparison.OrdinalIgnoreCase))
                ApplyColorTheme();
        }
        catch (Exception ex) { Ui.Diagnostics.Log.Error("Ribbon system variable", ex); }
    }

    private static void HookPaletteSet()
    {
        var paletteSet = RibbonServices.RibbonPaletteSet;
        // The object cast forces a reference comparison, so calling again for the same set never
        // adds a second WorkspaceLoaded handler.
        if (paletteSet is null || (object)paletteSet == _hookedPaletteSet) return;
        if (_hookedPaletteSet != null) _hookedPaletteSet.WorkspaceLoaded -= OnWorkspaceLoaded;
        paletteSet.WorkspaceLoaded += OnWorkspaceLoaded;
        _hookedPaletteSet = paletteSet;
    }

    private static void Schedule()
    {
        // For example, RIBBONSTATE and WSCURRENT both changing before idle lead to one check, not
        // two.
        if (_pending || !_started) return;
        _pending = true;
        Application.Idle += OnIdle;
    }

    private static void OnIdle(object? sender, EventArgs e)
    {
        // Detaching first makes each Schedule call run once. Clearing _pending before the work
        // lets events raised during Ensure schedule another check.
        Application.Idle -= OnIdle;
        _pending = false;
        try
        {
            HookPaletteSet();
            Ensure();
        }
        catch (Exception ex) { Ui.Diagnostics.Log.Error("Ribbon", ex); }
    }

    private static void Ensure()
    {
        var ribbon = Autodesk.Windows.ComponentManager.Ribbon;
        // When a workspace load has dropped the tab, it is built again here; when the tab is still
        // present, nothing happens.
        if (ribbon is not null && ribbon.FindTab(TabId) is null)
        {
            var tab = new Autodesk.Windows.RibbonTab { Title = TabTitle, Id = TabId };
            // One handler instance serves every button, including those of the license panel.
            var handler = new CommandHandler();

            var sources = new Dictionary<string, Autodesk.Windows.RibbonPanelSource>(StringComparer.Ordinal);
            // The first entry with a new panel name creates that panel, so panels follow the order
            // in which their names first appear. A rebuild overwrites Panels and Tools with the
            // new objects.
            foreach (var entry in CommandCatalog.All.Where(c => c.Available))
            {
                if (!sources.TryGetValue(entry.Panel, out var panel))
                {
                    panel = new Autodesk.Windows.RibbonPanelSource { Title = entry.Panel };
                    sources[entry.Panel] = panel;
                    var panelItem = new Autodesk.Windows.RibbonPanel { Source = panel };
                    Panels[entry.Panel] = panelItem;
                    tab.Panels.Add(panelItem);
                }

                var button = new Autodesk.Windows.RibbonButton
                {
                    Id = "SCHEDULELINK_" + entry.Command,
                    Text = entry.Text,
                    ShowText = true,
                    ShowImage = entry.Icon.HasValue,
                    Size = Autodesk.Windows.RibbonItemSize.Large,
                    Orientation = System.Windows.Controls.Orientation.Vertical,
                    CommandHandler = handler,
                    CommandParameter = entry.Command,
                    ToolTip = entry.Tip
                };
                if (entry.Icon.HasValue) SetIcons(button, entry.Icon.Value);
                panel.Items.Add(button);
                // Only commands listed in Keys go into Tools, so only those can be hidden by
                // settings.
                if (Keys.TryGetValue(entry.Command, out var key)) Tools[key] = button;
            }

            tab.Panels.Add(LicenseCommands.RibbonPanel(handler, SetIcons));

            ribbon.Tabs.Add(tab);
            // Settings are applied right away so a rebuilt tab matches the saved choices.
            ApplyHiddenTools();
            Ui.Diagnostics.Log.Info("Ribbon tab added");
        }
    }

    /// <summary>
    /// Hides the buttons the user settings list as hidden, and shows each
    /// panel only when RibbonTools says so.
    /// </summary>
    public static void ApplyHiddenTools()
    {
        try
        {
            // A tool whose key is missing from hidden is made visible. For example, hidden
            // containing "reload" hides only the SCHEDRELOAD button.
            var hidden = Ui.Settings.UserSettings.Load().HiddenRibbonTools;
            foreach (var tool in Tools)
                tool.Value.IsVisible = !hidden.Contains(tool.Key);
            foreach (var panel in Panels)
                panel.Value.IsVisible = Ui.Settings.RibbonTools.PanelShown(panel.Key, hidden);
        }
        catch (Exception ex) { Ui.Diagnostics.Log.Error("Ribbon buttons", ex); }
    }

    /// <summary>
    /// A COLORTHEME value of 0 counts as dark and any other value as light.
    /// </summary>
    private static bool IsDark => CommandContext.IntVariable("COLORTHEME") == 0;

    private static readonly List<(Autodesk.Windows.RibbonButton Button, IconKind Icon)> Buttons = new();

    private static readonly Dictionary<string, Autodesk.Windows.RibbonPanel> Panels = new(StringComparer.Ordinal);
    /// <summary>The ribbon button for each command, so a setting can hide it.</summary>
    private static readonly Dictionary<string, Autodesk.Windows.RibbonButton> Tools = new(StringComparer.Ordinal);

    private static void SetIcons(Autodesk.Windows.RibbonButton button, IconKind icon)
    {
        // Without this, a rebuilt button would be painted twice, once through its stale entry.
        Buttons.RemoveAll(b => b.Button.Id == button.Id);
        Buttons.Add((button, icon));
        var tone = IsDark ? IconTone.OnDark : IconTone.OnLight;
        button.LargeImage = Icons.Bitmap(icon, 32, tone);
        button.Image = Icons.Bitmap(icon, 16, tone);
    }

    private static void ApplyColorTheme()
    {
        try
        {
            var dark = IsDark;
            Theme.SetMode(dark ? ThemeMode.Dark : ThemeMode.Light);
            var tone = dark ? IconTone.OnDark : IconTone.OnLight;
            // Repaints every recorded button at both the 32 and 16 pixel sizes with the new tone.
            foreach (var (button, icon) in Buttons)
            {
                button.LargeImage = Icons.Bitmap(icon, 32, tone);
                button.Image = Icons.Bitmap(icon, 16, tone);
            }
        }
        catch (Exception ex) { Ui.Diagnostics.Log.Error("Ribbon theme", ex); }
    }

    /// <summary>
    /// Runs the command a button names by sending its macro to the active
    /// document's command line.
    /// </summary>
    private sealed class CommandHandler : System.Windows.Input.ICommand
    {
        public event EventHandler? CanExecuteChanged;
        public bool CanExecute(object? parameter) => true;
        public void Execute(object? parameter)
        {
            try
            {
                // The parameter can arrive either as the ribbon item or as the command string
                // itself.
                string? command = parameter is Autodesk.Windows.RibbonCommandItem item
                    ? item.CommandParameter as string
                    : parameter as string;
                if (string.IsNullOrEmpty(command)) return;
                var document = Application.DocumentManager.MdiActiveDocument;
                if (document is null) return;
                // For SCHEDRELOAD, RibbonMacro yields two ^C characters, then _SCHEDRELOAD, then a
                // blank that enters the command.
                document.SendStringToExecute(
                    ScheduleLink.AutoCad.Logic.CommandText.RibbonMacro(command), true, false, false);
            }
            catch (Exception ex) { Ui.Diagnostics.Log.Error("Ribbon button", ex); }
        }
    }
}
