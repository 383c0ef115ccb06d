// Stand-in for AutoCAD (a CAD host program, not rebuilt): the ribbon model the add-in calls, written
// from its callers for building and running the add-in here. The ribbon is a plain in-memory tree a
// host can read; nothing is drawn, and there is no palette set, as in the Core Console.
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Autodesk.Windows
{
    public enum RibbonItemSize { Standard, Large }

    public static class ComponentManager
    {
        public static RibbonControl Ribbon { get; } = new RibbonControl();
    }

    public class RibbonControl
    {
        public Collection<RibbonTab> Tabs { get; } = new Collection<RibbonTab>();

        /// <summary>Null when no tab has that id.</summary>
        public RibbonTab FindTab(string id) => Tabs.FirstOrDefault(t => t.Id == id)!;
    }

    public class RibbonTab
    {
        public string Id { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public Collection<RibbonPanel> Panels { get; } = new Collection<RibbonPanel>();
    }

    public class RibbonPanel
    {
        public RibbonPanelSource Source { get; set; } = null!;
        public bool IsVisible { get; set; } = true;
    }

    public class RibbonPanelSource
    {
        public string Title { get; set; } = string.Empty;
        public Collection<RibbonItem> Items { get; } = new Collection<RibbonItem>();
    }

    public class RibbonItem
    {
        public string Id { get; set; } = string.Empty;
        public string Text { get; set; } = string.Empty;
        public bool ShowText { get; set; }
        public bool ShowImage { get; set; }
        public RibbonItemSize Size { get; set; }
        public Orientation Orientation { get; set; }
        public ImageSource Image { get; set; } = null!;
        public ImageSource LargeImage { get; set; } = null!;
        public bool IsVisible { get; set; } = true;
        public object ToolTip { get; set; } = null!;
    }

    /// <summary>A host presses it with CommandHandler.Execute(item).</summary>
    public class RibbonCommandItem : RibbonItem
    {
        public ICommand CommandHandler { get; set; } = null!;
        public object CommandParameter { get; set; } = null!;
    }

    public class RibbonButton : RibbonCommandItem { }
}

namespace Autodesk.AutoCAD.Ribbon
{
    /// <summary>The stand-in has no palette set, so none is created and none loads a workspace.</summary>
    public static class RibbonServices
    {
#pragma warning disable CS0067 // never raised: there is no palette set
        public static event EventHandler? RibbonPaletteSetCreated;
#pragma warning restore CS0067

        public static RibbonPaletteSet RibbonPaletteSet => null!;
    }

    public class RibbonPaletteSet
    {
        private RibbonPaletteSet() { }

#pragma warning disable CS0067 // never raised: no palette set exists
        public event EventHandler? WorkspaceLoaded;
#pragma warning restore CS0067
    }
}
