// Stand-in for AutoCAD (a CAD host program, not rebuilt): the application, its documents, locks,
// events and system variables as the add-in calls them, written from its callers for building and
// running the add-in here. Like AutoCAD's Core Console it has no main window. A host drives it
// through the hooks marked "for a host or test".
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public enum DocumentLockMode { None, NotLocked, Write }

    public delegate void DocumentCollectionEventHandler(object sender, DocumentCollectionEventArgs e);
    public delegate void DocumentLockModeChangedEventHandler(object sender, DocumentLockModeChangedEventArgs e);
    public delegate void CommandEventHandler(object sender, CommandEventArgs e);
    public delegate void SystemVariableChangedEventHandler(object sender, SystemVariableChangedEventArgs e);
    public delegate void BeginDoubleClickEventHandler(object sender, BeginDoubleClickEventArgs e);

    public sealed class DocumentCollectionEventArgs : EventArgs
    {
        internal DocumentCollectionEventArgs(Document document) { Document = document; }

        public Document Document { get; }
    }

    public sealed class DocumentLockModeChangedEventArgs : EventArgs
    {
        internal DocumentLockModeChangedEventArgs(Document document, DocumentLockMode mode, string command)
        {
            Document = document;
            MyCurrentMode = mode;
            GlobalCommandName = command;
        }

        public Document Document { get; }
        /// <summary>The mode the document is going into.</summary>
        public DocumentLockMode MyCurrentMode { get; }
        public string GlobalCommandName { get; }
        internal bool Vetoed { get; private set; }

        public void Veto() => Vetoed = true;
    }

    public sealed class CommandEventArgs : EventArgs
    {
        internal CommandEventArgs(string name) { GlobalCommandName = name; }

        public string GlobalCommandName { get; }
    }

    public sealed class SystemVariableChangedEventArgs : EventArgs
    {
        internal SystemVariableChangedEventArgs(string name) { Name = name; }

        public string Name { get; }
    }

    public sealed class BeginDoubleClickEventArgs : EventArgs
    {
        internal BeginDoubleClickEventArgs(Point3d location) { Location = location; }

        public Point3d Location { get; }
    }

    public sealed class DocumentLock : IDisposable
    {
        private Document? _document;

        internal DocumentLock(Document document) { _document = document; }

        public void Dispose()
        {
            _document?.Unlock();
            _document = null;
        }
    }

    public sealed class Document
    {
        private readonly Stack<string> _commands = new Stack<string>();
        private int _locks;

        internal Document(Database database, string name, bool named, bool readOnly)
        {
            Database = database;
            Name = name;
            IsNamedDrawing = named;
            IsReadOnly = readOnly;
            Editor = new Editor(this);
        }

        public Database Database { get; }
        public Editor Editor { get; }
        public string Name { get; }
        public bool IsNamedDrawing { get; }
        public bool IsReadOnly { get; }
        public bool IsDisposed { get; private set; }

        public event CommandEventHandler? CommandWillStart;
        public event CommandEventHandler? CommandEnded;
        public event CommandEventHandler? CommandCancelled;
        public event CommandEventHandler? CommandFailed;

        /// <summary>For a host or test: what was sent with SendStringToExecute, in order; the host runs it.</summary>
        public List<string> SentStrings { get; } = new List<string>();

        /// <summary>What CMDACTIVE reads while this document is active.</summary>
        internal int CmdActive { get; private set; }

        /// <summary>Re-entrant; each lock raises DocumentLockModeChanged, and a veto refuses it.</summary>
        public DocumentLock LockDocument()
        {
            var name = _commands.Count > 0 ? _commands.Peek() : string.Empty;
            if (Core.Application.DocumentManager.LockChanging(this, DocumentLockMode.Write, name))
                throw new Exception(ErrorStatus.LockViolation, "Locking the drawing was vetoed.");
            _locks++;
            return new DocumentLock(this);
        }

        internal void Unlock()
        {
            if (--_locks == 0) Core.Application.DocumentManager.LockChanging(this, DocumentLockMode.NotLocked, string.Empty);
        }

        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
            if (activate) Core.Application.DocumentManager.MdiActiveDocument = this;
            SentStrings.Add(command);
        }

        /// <summary>
        /// For a host or test: runs a command as AutoCAD does: CommandWillStart, the command's lock
        /// (DocumentLockModeChanged with its name; a veto cancels it), CMDACTIVE set to
        /// <paramref name="cmdActive"/> (4 for a script) while <paramref name="body"/> runs, then
        /// CommandEnded, or CommandFailed and the exception. Returns false when it was cancelled.
        /// </summary>
        public bool RunCommand(string globalName, Action? body = null, int cmdActive = 1)
        {
            var args = new CommandEventArgs(globalName);
            _commands.Push(globalName);
            int before = CmdActive;
            try
            {
                CommandWillStart?.Invoke(this, args);
                CmdActive = before | cmdActive;
                DocumentLock docLock;
                try { docLock = LockDocument(); }
                catch (Exception)
                {
                    CommandCancelled?.Invoke(this, args);
                    return false;
                }
                using (docLock)
                {
                    try { body?.Invoke(); }
                    catch
                    {
                        CommandFailed?.Invoke(this, args);
                        throw;
                    }
                }
                CommandEnded?.Invoke(this, args);
                return true;
            }
            finally
            {
                CmdActive = before;
                _commands.Pop();
            }
        }

        /// <summary>For a host or test: closes the drawing without saving.</summary>
        public void CloseAndDiscard() => Core.Application.DocumentManager.Close(this);

        internal void Disposed()
        {
            IsDisposed = true;
            Database.Dispose();
        }
    }

    public sealed class DocumentCollection : IEnumerable
    {
        private readonly List<Document> _documents = new List<Document>();
        private Document? _active;
        private int _unnamed;

        internal DocumentCollection() { }

        public event DocumentCollectionEventHandler? DocumentCreated;
        public event DocumentCollectionEventHandler? DocumentToBeDestroyed;
        public event DocumentCollectionEventHandler? DocumentActivated;
        public event DocumentLockModeChangedEventHandler? DocumentLockModeChanged;

        /// <summary>Setting it (a host may) activates that document and makes its database the working one.</summary>
        public Document MdiActiveDocument
        {
            get => _active!;
            set
            {
                if (ReferenceEquals(value, _active)) return;
                _active = value;
                HostApplicationServices.WorkingDatabase = value?.Database!;
                if (value != null) DocumentActivated?.Invoke(this, new DocumentCollectionEventArgs(value));
            }
        }

        public IEnumerator GetEnumerator() => _documents.ToList().GetEnumerator();

        /// <summary>
        /// For a host or test: opens a new empty drawing and activates it. With a file name it
        /// counts as saved there (named); without, it is "DrawingN.dwg" and unnamed.
        /// </summary>
        public Document Add(string? fileName = null, bool readOnly = false)
        {
            var database = new Database();
            if (fileName != null) database.SetFilename(fileName);
            var document = new Document(database, fileName ?? "Drawing" + ++_unnamed + ".dwg", fileName != null, readOnly);
            _documents.Add(document);
            DocumentCreated?.Invoke(this, new DocumentCollectionEventArgs(document));
            MdiActiveDocument = document;
            return document;
        }

        internal void Close(Document document)
        {
            if (!_documents.Contains(document)) return;
            DocumentToBeDestroyed?.Invoke(this, new DocumentCollectionEventArgs(document));
            _documents.Remove(document);
            document.Disposed();
            if (ReferenceEquals(_active, document)) MdiActiveDocument = _documents.LastOrDefault()!;
        }

        /// <summary>Raises DocumentLockModeChanged; true when a handler vetoed.</summary>
        internal bool LockChanging(Document document, DocumentLockMode mode, string command)
        {
            var e = new DocumentLockModeChangedEventArgs(document, mode, command);
            DocumentLockModeChanged?.Invoke(this, e);
            return e.Vetoed;
        }
    }

    /// <summary>The full application's entry points.</summary>
    public static class Application
    {
        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;

        public static bool? ShowModalWindow(IntPtr owner, global::System.Windows.Window window, bool persistSizeAndPosition) =>
            Core.Application.ShowModalWindow(owner, window, persistSizeAndPosition);
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        /// <summary>
        /// Application-wide variables with their start values (VIEWSIZE and SCREENSIZE describe the
        /// view a host may set); TILEMODE, CVPORT and CMDACTIVE come from the active drawing.
        /// </summary>
        private static readonly Dictionary<string, object> Variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            ["ORTHOMODE"] = (short)0,
            ["COLORTHEME"] = (short)0,
            ["CPROFILE"] = "<<Unnamed Profile>>",
            ["DBLCLKEDIT"] = (short)1,
            ["MENUECHO"] = (short)0,
            ["RIBBONSTATE"] = (short)0,
            ["WSCURRENT"] = "Drafting & Annotation",
            ["PICKBOX"] = (short)3,
            ["VIEWSIZE"] = 9.0,
            ["SCREENSIZE"] = new Point2d(1024, 768),
        };

        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();

        public static event EventHandler? Idle;
        public static event BeginDoubleClickEventHandler? BeginDoubleClick;
        public static event SystemVariableChangedEventHandler? SystemVariableChanged;

        /// <summary>There is no main window to show a window on, as in the Core Console.</summary>
        public static bool? ShowModalWindow(IntPtr owner, global::System.Windows.Window window, bool persistSizeAndPosition) =>
            throw new InvalidOperationException("The AutoCAD stand-in has no main window; " + window.GetType().Name + " cannot be shown.");

        /// <summary>An unknown name throws.</summary>
        public static object GetSystemVariable(string name)
        {
            var document = DocumentManager.MdiActiveDocument;
            var db = document?.Database;
            switch (name.ToUpperInvariant())
            {
                case "TILEMODE": return (short)(db == null || db.IsModelLayout ? 1 : 0);
                case "CVPORT": return db?.Cvport ?? (short)2;
                case "CMDACTIVE": return (short)(document?.CmdActive ?? 0);
            }
            return Variables.TryGetValue(name, out var value) ? value : throw new Exception(ErrorStatus.InvalidInput, "Unknown system variable " + name);
        }

        /// <summary>Stores the value as the variable's type and raises SystemVariableChanged; TILEMODE switches layouts.</summary>
        public static void SetSystemVariable(string name, object value)
        {
            var db = DocumentManager.MdiActiveDocument?.Database;
            var upper = name.ToUpperInvariant();
            switch (upper)
            {
                case "TILEMODE":
                    LayoutManager.Current.CurrentLayout = Convert.ToInt32(value, CultureInfo.InvariantCulture) == 1 ? "Model" : db!.LastPaperLayout;
                    break;
                case "CVPORT":
                    db!.Cvport = Convert.ToInt16(value, CultureInfo.InvariantCulture);
                    break;
                default:
                    if (!Variables.TryGetValue(upper, out var old))
                        throw new Exception(ErrorStatus.InvalidInput, "Unknown or read-only system variable " + name);
                    Variables[upper] = Convert.ChangeType(value, old.GetType(), CultureInfo.InvariantCulture);
                    break;
            }
            SystemVariableChanged?.Invoke(null!, new SystemVariableChangedEventArgs(upper));
        }

        /// <summary>For a host: AutoCAD's idle moment.</summary>
        public static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);

        /// <summary>For a host or test: a double-click at a world point (the pickfirst set is the editor's implied selection).</summary>
        public static void RaiseBeginDoubleClick(Point3d location) =>
            BeginDoubleClick?.Invoke(null!, new BeginDoubleClickEventArgs(location));
    }
}
