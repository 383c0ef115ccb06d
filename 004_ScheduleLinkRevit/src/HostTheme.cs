using System;
using System.Collections.Generic;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using ScheduleLink.Ui.Diagnostics;
using ScheduleLink.Ui.Windows;

namespace ScheduleLink.Revit;

// Revit's theme, told to the house style, and the icons' tone to match.
//
// Asked of the host rather than taken as an argument: the answer is the same
// wherever the add-in shows anything.
public static class HostTheme
{
    // Revit says what it is; a read that fails is logged and read as light.
    public static bool IsDark
    {
        get
        {
            // Any exception from Revit falls through to light rather than breaking a dialog or
            // ribbon build.
            try { return UIThemeManager.CurrentTheme == UITheme.Dark; }
            catch (Exception ex) { Log.Error("Reading the Revit theme", ex); }
            return false;
        }
    }

    public static IconTone RibbonTone => IsDark ? IconTone.OnDark : IconTone.OnLight;

    // Registered during OnStartup: Revit owns the theme and will say when it
    // changes.
    public static void Attach(UIControlledApplication application)
    {
        // Set once at startup too, since ThemeChanged only fires on a later change.
        Theme.SetMode(IsDark ? ThemeMode.Dark : ThemeMode.Light);
        application.ThemeChanged += OnThemeChanged;
    }

    public static void Detach(UIControlledApplication application) => application.ThemeChanged -= OnThemeChanged;

    /// <summary>
    /// Only buttons passed to SetIcons are here; without this list a theme change could not redraw
    /// them.
    /// </summary>
    private static readonly List<(PushButton Button, IconKind Icon)> Buttons = new();

    // The paired sizes Revit wants, remembered so a theme change can redraw them.
    public static void SetIcons(RibbonItem item, IconKind icon)
    {
        // Items that are not push buttons are neither given icons nor remembered.
        if (item is not PushButton button) return;

        Buttons.Add((button, icon));
        SetIcons(button, icon, RibbonTone);
    }

    private static void SetIcons(PushButton button, IconKind icon, IconTone tone)
    {
        button.LargeImage = Icons.Bitmap(icon, 32, tone);
        button.Image = Icons.Bitmap(icon, 16, tone);
    }

    private static void OnThemeChanged(object? sender, ThemeChangedEventArgs e)
    {
        try
        {
            // The house style follows Revit's theme too.
            Theme.SetMode(IsDark ? ThemeMode.Dark : ThemeMode.Light);

            IconTone tone = RibbonTone;
            // The tone is read once so every button gets the same answer even if the theme flips
            // mid-loop.
            foreach ((PushButton button, IconKind icon) in Buttons)
                SetIcons(button, icon, tone);
        }
        catch (Exception ex) { Log.Error("Theme change", ex); }
    }
}
