// Stand-in for Revit's API (Autodesk.Revit.DB transactions and failure handling), for building and
// running the Schedule Link add-in here. Written from the add-in's calls; not Autodesk's code.
// A rollback undoes the document's journal back to where the transaction, sub-transaction or group
// started. Failures a host posts are handed to the transaction's preprocessor on commit.
namespace Autodesk.Revit.DB;

public sealed class Transaction : IDisposable
{
    private readonly Document _document;
    private FailureHandlingOptions _options = new();
    private TransactionStatus _status = TransactionStatus.Uninitialized;
    private int _journalMark, _failureMark;

    public Transaction(Document document, string name)
    {
        _document = document;
        Name = name;
    }

    internal string Name { get; }

    public TransactionStatus Start()
    {
        if (_status != TransactionStatus.Uninitialized) throw new Exceptions.InvalidOperationException("The transaction has already started.");
        if (!_document.IsValidObject || _document.IsReadOnly)
            throw new Exceptions.InvalidOperationException("The document is closed or read-only.");
        if (_document.OpenTransaction is not null) throw new Exceptions.InvalidOperationException("Another transaction is open.");
        if (string.IsNullOrEmpty(Name)) throw new Exceptions.InvalidOperationException("A transaction needs a name.");
        _document.OpenTransaction = this;
        _journalMark = _document.JournalMark;
        _failureMark = _document.FailureMark;
        return _status = TransactionStatus.Started;
    }

    public TransactionStatus Commit()
    {
        RequireOpen();
        if (_document.SubTransactions.Count > 0) throw new Exceptions.InvalidOperationException("A sub-transaction is still open.");
        var failures = _document.TakeFailures();
        if (failures.Count > 0 && !Survives(failures)) return End(rollBack: true);
        return End(rollBack: false);
    }

    public TransactionStatus RollBack()
    {
        RequireOpen();
        return End(rollBack: true);
    }

    public bool HasStarted() => _status != TransactionStatus.Uninitialized;
    public bool HasEnded() => _status is TransactionStatus.Committed or TransactionStatus.RolledBack;

    public FailureHandlingOptions GetFailureHandlingOptions() => _options.Copy();
    public void SetFailureHandlingOptions(FailureHandlingOptions options) => _options = options.Copy();

    public void Dispose()
    {
        if (_status == TransactionStatus.Started) End(rollBack: true);
    }

    /// <summary>
    /// The preprocessor sees every failure; warnings it leaves reach the user and the commit goes on,
    /// an error it leaves (or its asking for a rollback) rolls the transaction back.
    /// </summary>
    private bool Survives(List<(FailureSeverity Severity, string Text)> failures)
    {
        var accessor = new FailuresAccessor(failures.Select(f => new FailureMessageAccessor(f.Severity, f.Text)).ToList(), _options);
        var result = _options.Preprocessor?.PreprocessFailures(accessor) ?? FailureProcessingResult.Continue;
        if (result == FailureProcessingResult.ProceedWithRollBack) return false;
        // An error the preprocessor leaves rolls the transaction back at once in this stub,
        // whereas Revit passes unresolved errors on to its failures dialog for the user.
        if (accessor.Messages.Any(m => m.GetSeverity() == FailureSeverity.Error)) return false;
        _document.AddWarnings(accessor.Messages.Where(m => m.GetSeverity() == FailureSeverity.Warning).Select(m => m.GetDescriptionText()));
        return true;
    }

    private TransactionStatus End(bool rollBack)
    {
        while (_document.SubTransactions.Count > 0) _document.SubTransactions.Peek().RollBack();
        _document.OpenTransaction = null;
        if (rollBack)
        {
            _document.UndoTo(_journalMark, _failureMark);
            return _status = TransactionStatus.RolledBack;
        }
        var (added, modified, deleted) = _document.ChangesSince(_journalMark);
        _document.AddUndo(new[] { Name });
        _status = TransactionStatus.Committed;
        _document.Application.ControlledApplication.RaiseDocumentChanged(_document, Name, added, modified, deleted);
        return _status;
    }

    private void RequireOpen()
    {
        if (_status != TransactionStatus.Started) throw new Exceptions.InvalidOperationException("The transaction is not open.");
    }
}

public sealed class SubTransaction : IDisposable
{
    private readonly Document _document;
    private bool _started, _ended;
    private int _journalMark, _failureMark;

    public SubTransaction(Document document) => _document = document;

    public TransactionStatus Start()
    {
        if (_started) throw new Exceptions.InvalidOperationException("The sub-transaction has already started.");
        if (_document.OpenTransaction is null) throw new Exceptions.InvalidOperationException("A sub-transaction needs an open transaction.");
        _started = true;
        _journalMark = _document.JournalMark;
        _failureMark = _document.FailureMark;
        _document.SubTransactions.Push(this);
        return TransactionStatus.Started;
    }

    public TransactionStatus Commit()
    {
        Close();
        return TransactionStatus.Committed;
    }

    public TransactionStatus RollBack()
    {
        Close();
        _document.UndoTo(_journalMark, _failureMark);
        return TransactionStatus.RolledBack;
    }

    public bool HasStarted() => _started;
    public bool HasEnded() => _ended;

    public void Dispose()
    {
        if (_started && !_ended) RollBack();
    }

    private void Close()
    {
        if (!_started || _ended) throw new Exceptions.InvalidOperationException("The sub-transaction is not open.");
        if (_document.SubTransactions.Peek() != this) throw new Exceptions.InvalidOperationException("A nested sub-transaction is still open.");
        _document.SubTransactions.Pop();
        _ended = true;
    }
}

/// <summary>Transactions started after this one make one Undo entry when it is assimilated.</summary>
public sealed class TransactionGroup : IDisposable
{
    private readonly Document _document;
    private readonly string _name;
    private bool _started, _ended;
    private int _journalMark, _failureMark;

    public TransactionGroup(Document document, string name)
    {
        _document = document;
        _name = name;
    }

    public TransactionStatus Start()
    {
        if (_started) throw new Exceptions.InvalidOperationException("The group has already started.");
        if (!_document.IsValidObject || _document.IsReadOnly || _document.OpenTransaction is not null)
            throw new Exceptions.InvalidOperationException("A group cannot start while a transaction is open or on a read-only document.");
        _started = true;
        _journalMark = _document.JournalMark;
        _failureMark = _document.FailureMark;
        _document.Groups.Push(this);
        _document.GroupUndo.Push(new List<string>());
        return TransactionStatus.Started;
    }

    /// <summary>Merges what was committed inside into one Undo entry under the group's name.</summary>
    public TransactionStatus Assimilate()
    {
        var inside = Close();
        _document.AddUndo(inside.Count > 0 ? new[] { _name } : Array.Empty<string>());
        return TransactionStatus.Committed;
    }

    /// <summary>Ends the group, each transaction inside keeping its own Undo entry.</summary>
    public TransactionStatus Commit()
    {
        _document.AddUndo(Close());
        return TransactionStatus.Committed;
    }

    public TransactionStatus RollBack()
    {
        Close();
        _document.UndoTo(_journalMark, _failureMark);
        return TransactionStatus.RolledBack;
    }

    public bool HasStarted() => _started;
    public bool HasEnded() => _ended;

    public void Dispose()
    {
        if (_started && !_ended) RollBack();
    }

    private List<string> Close()
    {
        if (!_started || _ended) throw new Exceptions.InvalidOperationException("The group is not open.");
        if (_document.OpenTransaction is not null || _document.Groups.Peek() != this)
            throw new Exceptions.InvalidOperationException("A transaction or an inner group is still open.");
        _document.Groups.Pop();
        _ended = true;
        return _document.GroupUndo.Pop();
    }
}

public interface IFailuresPreprocessor
{
    FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
}

public sealed class FailureHandlingOptions
{
    internal IFailuresPreprocessor Preprocessor { get; private set; }
    /// <summary>
    /// Stored and copied but read nowhere in this stub; in Revit, this setting clears the failures
    /// that caused a rollback so they are not shown to the user.
    /// </summary>
    internal bool ClearAfterRollback { get; private set; }

    public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor preprocessor)
    {
        Preprocessor = preprocessor;
        return this;
    }

    public FailureHandlingOptions SetClearAfterRollback(bool clearAfterRollback)
    {
        ClearAfterRollback = clearAfterRollback;
        return this;
    }

    internal FailureHandlingOptions Copy() => (FailureHandlingOptions)MemberwiseClone();
}

public sealed class FailureMessageAccessor
{
    private readonly FailureSeverity _severity;
    private readonly string _text;

    internal FailureMessageAccessor(FailureSeverity severity, string text)
    {
        _severity = severity;
        _text = text;
    }

    public FailureSeverity GetSeverity() => _severity;
    public string GetDescriptionText() => _text;
}

public sealed class FailuresAccessor
{
    private FailureHandlingOptions _options;

    internal FailuresAccessor(List<FailureMessageAccessor> messages, FailureHandlingOptions options)
    {
        Messages = messages;
        _options = options;
    }

    internal List<FailureMessageAccessor> Messages { get; }

    public IList<FailureMessageAccessor> GetFailureMessages() => Messages.ToList();

    public void DeleteWarning(FailureMessageAccessor failure)
    {
        if (failure.GetSeverity() != FailureSeverity.Warning || !Messages.Remove(failure))
            throw new Exceptions.ArgumentException("Only a pending warning can be deleted.");
    }

    public FailureHandlingOptions GetFailureHandlingOptions() => _options.Copy();
    public void SetFailureHandlingOptions(FailureHandlingOptions options) => _options = options.Copy();
}
