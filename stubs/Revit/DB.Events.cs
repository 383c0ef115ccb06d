// Stand-in for Revit's API (Autodesk.Revit.DB.Events), for building and running the Schedule Link
// add-in here. Written from the add-in's calls; not Autodesk's code. A host raises these through
// ControlledApplication's Raise… methods; DocumentChanged comes from each committed transaction.
namespace Autodesk.Revit.DB.Events;

public enum RevitAPIEventStatus { Succeeded, Failed }

public class RevitAPIEventArgs : EventArgs
{
    internal RevitAPIEventArgs(bool cancellable) => Cancellable = cancellable;
    public bool Cancellable { get; }
}

public class RevitAPIPreEventArgs : RevitAPIEventArgs
{
    private bool _cancelled;

    internal RevitAPIPreEventArgs() : base(true) { }

    public void Cancel()
    {
        if (!Cancellable) throw new Exceptions.InvalidOperationException("This event cannot be cancelled.");
        _cancelled = true;
    }

    /// <summary>Whether a handler cancelled the operation.</summary>
    internal bool IsCancelled() => _cancelled;
}

public class RevitAPIPostEventArgs : RevitAPIEventArgs
{
    internal RevitAPIPostEventArgs(RevitAPIEventStatus status) : base(false) => Status = status;
    public RevitAPIEventStatus Status { get; }
}

public class RevitAPIPreDocEventArgs : RevitAPIPreEventArgs
{
    internal RevitAPIPreDocEventArgs(Document document) => Document = document;
    public Document Document { get; }
}

public class RevitAPIPostDocEventArgs : RevitAPIPostEventArgs
{
    internal RevitAPIPostDocEventArgs(Document document, RevitAPIEventStatus status) : base(status) => Document = document;
    public Document Document { get; }
}

public class DocumentOpenedEventArgs : RevitAPIPostDocEventArgs
{
    internal DocumentOpenedEventArgs(Document document, RevitAPIEventStatus status) : base(document, status) { }
}

public class DocumentClosingEventArgs : RevitAPIPreDocEventArgs
{
    internal DocumentClosingEventArgs(Document document) : base(document) { }
}

public class DocumentPrintingEventArgs : RevitAPIPreDocEventArgs
{
    internal DocumentPrintingEventArgs(Document document) : base(document) { }
}

public class FileExportingEventArgs : RevitAPIPreDocEventArgs
{
    internal FileExportingEventArgs(Document document) : base(document) { }
}

public class DocumentReloadingLatestEventArgs : RevitAPIPreDocEventArgs
{
    internal DocumentReloadingLatestEventArgs(Document document) : base(document) { }
}

public class DocumentReloadedLatestEventArgs : RevitAPIPostDocEventArgs
{
    internal DocumentReloadedLatestEventArgs(Document document, RevitAPIEventStatus status) : base(document, status) { }
}

public class DocumentSynchronizingWithCentralEventArgs : RevitAPIPreDocEventArgs
{
    internal DocumentSynchronizingWithCentralEventArgs(Document document) : base(document) { }
}

public class DocumentSynchronizedWithCentralEventArgs : RevitAPIPostDocEventArgs
{
    internal DocumentSynchronizedWithCentralEventArgs(Document document, RevitAPIEventStatus status) : base(document, status) { }
}

/// <summary>What one committed transaction added, modified and deleted.</summary>
public class DocumentChangedEventArgs : RevitAPIEventArgs
{
    private readonly Document _document;
    private readonly string _transactionName;
    private readonly List<ElementId> _added, _modified, _deleted;

    internal DocumentChangedEventArgs(Document document, string transactionName,
        List<ElementId> added, List<ElementId> modified, List<ElementId> deleted) : base(false)
    {
        _document = document;
        _transactionName = transactionName;
        _added = added;
        _modified = modified;
        _deleted = deleted;
    }

    /// <summary>
    /// Operation is fixed at TransactionCommitted in this stub, whereas Revit reports the actual
    /// kind of change, such as an undo or a redo.
    /// </summary>
    public UndoOperation Operation => UndoOperation.TransactionCommitted;

    public Document GetDocument() => _document;
    /// <summary>
    /// This stub always returns exactly one name, the name passed in. Revit can return several
    /// names when one change covers more than one transaction, as with an undo or a redo of several
    /// steps.
    /// </summary>
    public ICollection<string> GetTransactionNames() => new List<string> { _transactionName };

    public ICollection<ElementId> GetAddedElementIds(ElementFilter filter) =>
        _added.Where(id => _document.GetElement(id) is { } e && filter.Passes(e)).ToList();

    public ICollection<ElementId> GetModifiedElementIds() => _modified.ToList();
    public ICollection<ElementId> GetDeletedElementIds() => _deleted.ToList();
}
