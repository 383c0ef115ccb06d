// Stand-in for Revit's API (Autodesk.Revit.UI and Autodesk.Revit.UI.Events), for building and
// running the Schedule Link add-in here. Written from the add-in's calls; not Autodesk's code.
// The ribbon only records what an add-in adds (UIControlledApplication.Tabs/Panels, RibbonPanel.Items)
// so a host can print it; external events wait until a host pumps them (UIApplication.RunExternalEvents).
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI
{
    /// <summary>
    /// MainWindowHandle is always zero in this stub, while Revit gives the handle of its main
    /// window, so anything parented to it has no owner window here.
    /// </summary>
    public enum Result { Succeeded, Failed, Cancelled }
    public enum ContextualHelpType { Url }
    public enum ExternalEventRequest { Accepted, Pending, Denied }
    public enum TaskDialogResult { None, Ok, Cancel, CommandLink1, CommandLink2, CommandLink3, CommandLink4 }
    public enum TaskDialogCommandLinkId { CommandLink1, CommandLink2, CommandLink3, CommandLink4 }
    public enum UITheme { Light, Dark }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalCommandAvailability
    {
        bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories);
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    /// <summary>
    /// CurrentTheme is fixed at Light in this stub, while Revit reports whichever theme the user
    /// has chosen, so code that reacts to the dark theme never runs here.
    /// </summary>
    public static class UIThemeManager
    {
        public static UITheme CurrentTheme { get; } = UITheme.Light;
    }

    /// <summary>What the host hands a command.</summary>
    public class ExternalCommandData
    {
        public ExternalCommandData(UIApplication application) => Application = application;
        public UIApplication Application { get; }
    }

    /// <summary>The application as a command sees it: the active document and the main window.</summary>
    public class UIApplication
    {
        public UIApplication(Application revitApp) => Application = revitApp;

        internal Application Application { get; }

        public UIDocument ActiveUIDocument =>
            Application.ActiveDocument is { } document ? Application.UiDocumentOf(document) : null;

        public nint MainWindowHandle => nint.Zero;

        /// <summary>The host's idle moment: runs every external event raised so far, oldest first; returns how many ran.</summary>
        public int RunExternalEvents() => ExternalEvent.RunPending(this);
    }

    /// <summary>An event an add-in raises from anywhere; its handler runs when the host pumps events.</summary>
    public class ExternalEvent : IDisposable
    {
        private static readonly List<ExternalEvent> Pending = new();
        private readonly IExternalEventHandler _handler;
        private bool _disposed;

        private ExternalEvent(IExternalEventHandler handler) => _handler = handler;

        public static ExternalEvent Create(IExternalEventHandler handler) =>
            new(handler ?? throw new Exceptions.ArgumentException("The handler is null."));

        public ExternalEventRequest Raise()
        {
            lock (Pending)
            {
                if (_disposed) return ExternalEventRequest.Denied;
                if (Pending.Contains(this)) return ExternalEventRequest.Pending;
                Pending.Add(this);
                return ExternalEventRequest.Accepted;
            }
        }

        public void Dispose()
        {
            lock (Pending)
            {
                _disposed = true;
                Pending.Remove(this);
            }
        }

        internal static int RunPending(UIApplication app)
        {
            List<ExternalEvent> due;
            lock (Pending)
            {
                due = Pending.ToList();
                Pending.Clear();
            }
            foreach (var e in due) e._handler.Execute(app);
            return due.Count;
        }
    }

    /// <summary>The host's start-up view of the application: events and the ribbon, which it records.</summary>
    public class UIControlledApplication
    {
        private readonly List<string> _tabs = new();
        private readonly List<RibbonPanel> _panels = new();

        public UIControlledApplication(Application application)
        {
            Application = application;
            application.UiControlled = this;
        }

        internal Application Application { get; }

        public ControlledApplication ControlledApplication => Application.ControlledApplication;

        public event EventHandler<ViewActivatedEventArgs> ViewActivated;
        // The theme never changes here, so this never fires.
        public event EventHandler<ThemeChangedEventArgs> ThemeChanged { add { } remove { } }

        /// <summary>The tabs and panels created so far, in order.</summary>
        public IReadOnlyList<string> Tabs => _tabs;
        public IReadOnlyList<RibbonPanel> Panels => _panels;

        public void CreateRibbonTab(string tabName)
        {
            if (string.IsNullOrWhiteSpace(tabName) || _tabs.Contains(tabName))
                throw new Exceptions.ArgumentException($"Tab \"{tabName}\" is empty or already exists.");
            _tabs.Add(tabName);
        }

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            if (!_tabs.Contains(tabName)) throw new Exceptions.ArgumentException($"There is no tab \"{tabName}\".");
            if (_panels.Any(p => p.Tab == tabName && p.Name == panelName))
                throw new Exceptions.ArgumentException($"Panel \"{panelName}\" already exists on \"{tabName}\".");
            var panel = new RibbonPanel(tabName, panelName);
            _panels.Add(panel);
            return panel;
        }

        internal void RaiseViewActivated(Document document, View current) =>
            ViewActivated?.Invoke(this, new ViewActivatedEventArgs(document, current));
    }

    public class UIDocument
    {
        private View _activeView;

        internal UIDocument(Document document)
        {
            Document = document;
            Selection = new Selection.Selection();
        }

        public Document Document { get; }
        public Selection.Selection Selection { get; }

        /// <summary>Setting it opens the view and raises ViewActivated.</summary>
        public View ActiveView
        {
            get => _activeView;
            set
            {
                if (value is null || value.IsTemplate || Document.GetElement(value.Id) != value)
                    throw new Exceptions.ArgumentException("Only a view of this document can be made active.");
                if (Document.IsModifiable) throw new Exceptions.InvalidOperationException("The active view cannot change inside a transaction.");
                _activeView = value;
                Document.Application.UiControlled?.RaiseViewActivated(Document, value);
            }
        }

        public void ShowElements(ElementId elementId) => ShowElements(new[] { elementId });

        public void ShowElements(ICollection<ElementId> elementIds)
        {
            // This stub only checks that every id is in the document and shows nothing, while
            // Revit brings the elements into view; both throw ArgumentException for an id that is
            // not in the document.
            if (elementIds.Any(id => Document.GetElement(id) is null)) throw new Exceptions.ArgumentException("An element to show is not in the document.");
        }
    }

    public sealed class ContextualHelp
    {
        /// <summary>
        /// Both arguments are ignored and nothing is stored in this stub, whereas Revit keeps the
        /// help type and path so that F1 can open them.
        /// </summary>
        public ContextualHelp(ContextualHelpType helpType, string helpPath) { }
    }

    public abstract class RibbonItemData
    {
        internal RibbonItemData(string name, string text)
        {
            Name = name;
            Text = text;
        }

        internal string Name { get; }
        internal string Text { get; }
        public string ToolTip { get; set; }
    }

    public abstract class ButtonData : RibbonItemData
    {
        internal ButtonData(string name, string text, string assemblyName, string className) : base(name, text)
        {
            AssemblyName = assemblyName;
            ClassName = className;
        }

        internal string AssemblyName { get; }
        internal string ClassName { get; }
    }

    public class PushButtonData : ButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className)
            : base(name, text, assemblyName, className) { }

        public string AvailabilityClassName { get; set; }
    }

    /// <summary>A panel on a tab, holding what was added to it.</summary>
    public class RibbonPanel
    {
        private readonly List<RibbonItem> _items = new();

        internal RibbonPanel(string tab, string name)
        {
            Tab = tab;
            Name = name;
        }

        public string Tab { get; }
        public string Name { get; }
        public bool Visible { get; set; } = true;
        public IReadOnlyList<RibbonItem> Items => _items;

        /// <summary>
        /// Only PushButtonData is accepted in this stub, whereas Revit's AddItem also takes other
        /// item data such as pulldown and split buttons, combo boxes and text boxes.
        /// </summary>
        public RibbonItem AddItem(RibbonItemData itemData)
        {
            if (itemData is not PushButtonData data) throw new Exceptions.ArgumentException("Only push buttons are supported.");
            if (string.IsNullOrWhiteSpace(data.Name) || _items.Any(i => i.Name == data.Name))
                throw new Exceptions.ArgumentException($"Item \"{data.Name}\" is empty or already on the panel.");
            if (string.IsNullOrWhiteSpace(data.ClassName)) throw new Exceptions.ArgumentException("A button needs a command class.");
            var button = new PushButton(data);
            _items.Add(button);
            return button;
        }
    }

    public abstract class RibbonItem
    {
        internal RibbonItem(RibbonItemData data)
        {
            Name = data.Name;
            ItemText = data.Text;
            ToolTip = data.ToolTip;
        }

        public string Name { get; }
        public string ItemText { get; }
        public string ToolTip { get; }
        public bool Visible { get; set; } = true;

        /// <summary>
        /// This is an empty body in this stub, so the help is dropped, while Revit attaches it to
        /// the item for F1.
        /// </summary>
        public void SetContextualHelp(ContextualHelp contextualHelp) { }
    }

    public abstract class RibbonButton : RibbonItem
    {
        // Kept as object so nothing of WPF loads until an image is set or read.
        private object _image, _largeImage;

        internal RibbonButton(ButtonData data) : base(data) { }

        public System.Windows.Media.ImageSource Image
        {
            get => (System.Windows.Media.ImageSource)_image;
            set => _image = value;
        }

        public System.Windows.Media.ImageSource LargeImage
        {
            get => (System.Windows.Media.ImageSource)_largeImage;
            set => _largeImage = value;
        }

        /// <summary>Whether icons were given, read without touching WPF.</summary>
        public bool HasImages => _image is not null && _largeImage is not null;
    }

    /// <summary>A button: which class of which assembly runs, and which class says whether it may.</summary>
    public class PushButton : RibbonButton
    {
        internal PushButton(PushButtonData data) : base(data)
        {
            AssemblyName = data.AssemblyName;
            ClassName = data.ClassName;
            AvailabilityClassName = data.AvailabilityClassName;
        }

        public string AssemblyName { get; }
        public string ClassName { get; }
        public string AvailabilityClassName { get; }
    }
}

namespace Autodesk.Revit.UI.Events
{
    using Autodesk.Revit.DB.Events;

    public class ThemeChangedEventArgs : RevitAPIPostEventArgs
    {
        internal ThemeChangedEventArgs() : base(RevitAPIEventStatus.Succeeded) { }
    }

    public class ViewActivatedEventArgs : RevitAPIPostEventArgs
    {
        internal ViewActivatedEventArgs(Document document, View current) : base(RevitAPIEventStatus.Succeeded)
        {
            Document = document;
            CurrentActiveView = current;
        }

        public Document Document { get; }
        public View CurrentActiveView { get; }
    }
}
