// Stand-in for Revit's API (Autodesk.Revit.ApplicationServices and Autodesk.Revit.Creation), for
// building and running the Schedule Link add-in here. Written from the add-in's calls; not
// Autodesk's code. The Application is the session: the active document, and the application
// events a host raises through ControlledApplication's Raise… methods.
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;

namespace Autodesk.Revit.ApplicationServices
{
    public class Application
    {
        private readonly Dictionary<Document, UIDocument> _uiDocuments = new();

        public Application() => ControlledApplication = new ControlledApplication(this);

        internal ControlledApplication ControlledApplication { get; }
        internal UIControlledApplication UiControlled { get; set; }
        internal Document ActiveDocument { get; private set; }

        public double ShortCurveTolerance => Line.ShortCurveTolerance;

        /// <summary>Set by a host to stage a journal replay.</summary>
        public bool JournalPlaying { get; set; }

        public bool IsJournalPlaying() => JournalPlaying;

        /// <summary>Opens a document and makes it active: DocumentOpened, then ViewActivated on its first sheet or view.</summary>
        public UIDocument OpenDocument(Document document)
        {
            if (document.Application != this) throw new Exceptions.ArgumentException("The document belongs to another session.");
            ActiveDocument = document;
            ControlledApplication.RaiseDocumentOpened(document);
            var ui = UiDocumentOf(document);
            var first = new FilteredElementCollector(document).OfClass(typeof(View)).Cast<View>()
                .Where(v => !v.IsTemplate).OrderBy(v => v is ViewSheet ? 0 : 1).FirstOrDefault();
            if (first is not null) ui.ActiveView = first;
            return ui;
        }

        internal UIDocument UiDocumentOf(Document document)
        {
            if (!_uiDocuments.TryGetValue(document, out var ui)) _uiDocuments[document] = ui = new UIDocument(document);
            return ui;
        }
    }

    /// <summary>The application's events. A Raise… method is the host's side of one of them.</summary>
    public class ControlledApplication
    {
        private readonly Application _application;

        internal ControlledApplication(Application application) => _application = application;

        public event EventHandler<DocumentOpenedEventArgs> DocumentOpened;
        public event EventHandler<DocumentPrintingEventArgs> DocumentPrinting;
        public event EventHandler<FileExportingEventArgs> FileExporting;
        public event EventHandler<DocumentChangedEventArgs> DocumentChanged;

        // Nothing here closes, reloads or synchronizes a model, so these never fire.
        public event EventHandler<DocumentClosingEventArgs> DocumentClosing { add { } remove { } }
        public event EventHandler<DocumentReloadingLatestEventArgs> DocumentReloadingLatest { add { } remove { } }
        public event EventHandler<DocumentReloadedLatestEventArgs> DocumentReloadedLatest { add { } remove { } }
        public event EventHandler<DocumentSynchronizingWithCentralEventArgs> DocumentSynchronizingWithCentral { add { } remove { } }
        public event EventHandler<DocumentSynchronizedWithCentralEventArgs> DocumentSynchronizedWithCentral { add { } remove { } }

        public void RaiseDocumentOpened(Document document, RevitAPIEventStatus status = RevitAPIEventStatus.Succeeded) =>
            DocumentOpened?.Invoke(_application, new DocumentOpenedEventArgs(document, status));

        /// <summary>Returns true when a handler cancelled the print.</summary>
        public bool RaiseDocumentPrinting(Document document) => Pre(DocumentPrinting, new DocumentPrintingEventArgs(document));

        /// <summary>Returns true when a handler cancelled the export.</summary>
        public bool RaiseFileExporting(Document document) => Pre(FileExporting, new FileExportingEventArgs(document));

        /// <summary>Raised by every committed transaction.</summary>
        internal void RaiseDocumentChanged(Document document, string transactionName,
            List<ElementId> added, List<ElementId> modified, List<ElementId> deleted) =>
            DocumentChanged?.Invoke(_application, new DocumentChangedEventArgs(document, transactionName, added, modified, deleted));

        private bool Pre<T>(EventHandler<T> handler, T args) where T : RevitAPIPreEventArgs
        {
            handler?.Invoke(_application, args);
            return args.IsCancelled();
        }
    }
}

namespace Autodesk.Revit.Creation
{
    public class ItemFactoryBase
    {
        private readonly DB.Document _document;

        internal ItemFactoryBase(DB.Document document) => _document = document;

        /// <summary>A line drawn in one view, in the Lines style.</summary>
        public DetailCurve NewDetailCurve(View view, Curve geometryCurve)
        {
            if (view is null || view.IsTemplate || _document.GetElement(view.Id) != view)
                throw new Exceptions.ArgumentException("Detail lines go in a view of this document.");
            if (geometryCurve is null || !geometryCurve.IsBound) throw new Exceptions.ArgumentException("The curve must be bound.");
            _document.RequireModifiable();
            var curve = _document.Add(new DetailCurve(_document));
            curve.Write("Owner", view.Id);
            curve.Write("Curve", geometryCurve);
            curve.Write("Style", _document.CategoryOf(BuiltInCategory.OST_Lines)?.GetGraphicsStyle(GraphicsStyleType.Projection).Id);
            return curve;
        }
    }

    public class Document : ItemFactoryBase
    {
        internal Document(DB.Document document) : base(document) { }
    }
}
