using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using ScheduleLink.Ui.Diagnostics;
using ScheduleLink.Revit.Logic;

namespace ScheduleLink.Revit.Drawing;

/// <summary>
/// The one way this add-in alters a model.  It never repairs or resolves a failure Revit raises:
/// any that is not a swallowable warning <em>rolls the operation back</em>, which is Revit's own
/// all-or-nothing transaction doing what it was designed for.
/// </summary>
public static class Transactions
{
    /// <summary>
    /// Arms <paramref name="transaction"/> so that a warning Revit raises inside it is deleted and an
    /// error rolls the transaction back, its messages recorded in the returned capture, so the commit
    /// returns <see cref="TransactionStatus.RolledBack"/> instead of Revit showing a dialog.
    /// </summary>
    public static FailureCapture Quiet(Transaction transaction, FailureCapture capture = null)
    {
        // A caller may pass its own capture so several transactions report into one; otherwise
        // each call gets a fresh one.
        capture ??= new FailureCapture();
        FailureHandlingOptions options = transaction.GetFailureHandlingOptions();
        // The preprocessor runs before Revit would show its failure dialog, so the user sees this
        // add-in's notice instead.
        options.SetFailuresPreprocessor(new RollBackOnError(capture));
        // Clearing after rollback keeps the rolled-back failures from resurfacing as a dialog once
        // the transaction ends.
        options.SetClearAfterRollback(true);
        transaction.SetFailureHandlingOptions(options);
        return capture;
    }

    /// <summary>The message to put in front of the user when Revit refused a change.</summary>
    public static string NotCommitted(FailureCapture capture, string name, string outcome)
    {
        // A capture with nothing recorded yields null here, so a refusal without any recorded
        // message still gets a generic sentence.
        return capture.Message(name, outcome)
               ?? name + ": Revit did not accept the change. Nothing was changed.";
    }

    /// <summary>
    /// Runs <paramref name="action"/> inside a <see cref="TransactionGroup"/> named
    /// <paramref name="name"/> that is assimilated at the end, so everything the action commits reads
    /// as one Undo entry.  Without a group - a modifiable or read-only document, a workshared model
    /// unless <paramref name="alsoWhenWorkshared"/>, or a group Revit refuses to start - the action
    /// simply runs on its own.
    /// </summary>
    /// <param name="alsoWhenWorkshared">Whether the group is made on a workshared model as well.</param>
    public static T OneUndo<T>(Document doc, string name, bool alsoWhenWorkshared, Func<T> action)
    {
        // Checked before any group starts, so a null action never leaves a group open.
        if (action is null) throw new ArgumentNullException(nameof(action));

        TransactionGroup group = null;
        try
        {
            // A document that is already modifiable or is read-only refuses a group.
            if (!doc.IsModifiable && !doc.IsReadOnly
                                  && (alsoWhenWorkshared || !doc.IsWorkshared))
            {
                group = new TransactionGroup(doc, name);
                // A group that fails to start is disposed at once and the action runs ungrouped
                // rather than not at all.
                if (group.Start() != TransactionStatus.Started) { group.Dispose(); group = null; }
            }
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException ex)
        { Log.Error("Undo group " + name, ex); group?.Dispose(); group = null; }
        catch (InvalidOperationException ex)
        { Log.Error("Undo group " + name, ex); group?.Dispose(); group = null; }

        // Without a group, each transaction the action commits stays its own Undo entry.
        if (group is null) return action();

        // The finally runs on a throw as well, so the group is always assimilated or committed and
        // disposed, never left open.
        try { return action(); }
        finally { Close(group, name); group.Dispose(); }
    }

    // Assimilate merges the group into one Undo entry; when Revit refuses that, Commit ends the
    // group without merging it.

    private static void Close(TransactionGroup group, string name)
    {
        try
        {
            // The guard skips a group the action already ended or that never started, where
            // Assimilate would throw.
            if (group.HasStarted() && !group.HasEnded()) group.Assimilate();
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException ex)
        {
            Log.Error("Undo group " + name + " (assimilate)", ex);
            // A refused Assimilate falls back to Commit, keeping what the action committed; it
            // costs one Undo entry only.
            TryClose(group, name, "commit", group.Commit);
        }
        catch (InvalidOperationException ex)
        {
            Log.Error("Undo group " + name + " (assimilate)", ex);
            TryClose(group, name, "commit", group.Commit);
        }
    }

    private static void TryClose(TransactionGroup group, string name, string how, Func<TransactionStatus> close)
    {
        // A failure here is only logged, so it cannot hide an exception already thrown by the
        // action.
        try { if (group.HasStarted() && !group.HasEnded()) close(); }
        catch (Autodesk.Revit.Exceptions.ApplicationException ex) { Log.Error("Undo group " + name + " (" + how + ")", ex); }
        catch (InvalidOperationException ex) { Log.Error("Undo group " + name + " (" + how + ")", ex); }
    }

    private static FailureKind Kind(FailureSeverity severity)
    {
        switch (severity)
        {
            case FailureSeverity.None: return FailureKind.None;
            case FailureSeverity.Warning: return FailureKind.Warning;
            case FailureSeverity.Error: return FailureKind.Error;
            // Any severity not listed, including one a later Revit adds, is treated as the most
            // severe kind.
            default: return FailureKind.DocumentCorruption;
        }
    }

    /// <summary>
    /// Rolls a doomed transaction back as it arrives: a warning is deleted, and an error ends the
    /// transaction with a rollback after its description has been recorded.
    /// </summary>
    private sealed class RollBackOnError : IFailuresPreprocessor
    {
        private readonly FailureCapture _capture;

        public RollBackOnError(FailureCapture capture) { _capture = capture; }

        public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
        {
            var rolledBack = new List<string>();
            // One error is enough to doom the whole transaction, but the loop goes on so every
            // description is recorded.
            bool doomed = false;

            foreach (FailureMessageAccessor failure in accessor.GetFailureMessages())
            {
                switch (FailurePolicy.Classify(Kind(failure.GetSeverity())))
                {
                    case FailureAction.DeleteWarning:
                        accessor.DeleteWarning(failure);
                        break;

                    case FailureAction.RollBack:
                        doomed = true;
                        rolledBack.Add(failure.GetDescriptionText());
                        break;
                }
            }

            // Warnings alone are deleted and the commit goes ahead.
            if (!doomed) return FailureProcessingResult.Continue;

            _capture.Record(rolledBack);
            FailureHandlingOptions options = accessor.GetFailureHandlingOptions();
            // Set again on the accessor because this rollback is decided here, inside failure
            // processing.
            options.SetClearAfterRollback(true);
            accessor.SetFailureHandlingOptions(options);
            // Revit rolls the transaction back, and its commit reports RolledBack to the caller.
            return FailureProcessingResult.ProceedWithRollBack;
        }
    }

}
