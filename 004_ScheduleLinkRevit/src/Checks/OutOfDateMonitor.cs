using System.Collections.Concurrent;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using ScheduleLink.Revit.Linking;
using ScheduleLink.Revit.Logic;
using ScheduleLink.Ui.Diagnostics;
using ScheduleLink.Ui.Hosting;
using ScheduleLink.Ui.Licensing;
using ScheduleLink.Ui.Links;
using ScheduleLink.Ui.Settings;
using ScheduleLink.Ui.Windows;

namespace ScheduleLink.Revit.Checks;

/// <summary>
/// Watches for files changing behind Revit's back: checks a model's linked files when it is
/// opened, and again before printing or exporting it, and offers to reload what is out of
/// date. It never changes anything by itself; it asks.
/// </summary>
public sealed class OutOfDateMonitor : IExternalEventHandler, IDisposable
{
    private readonly ExternalEvent _event;
    private bool _disposed;

    private readonly ConcurrentQueue<Autodesk.Revit.DB.Document> _opened = new();
    private readonly ConcurrentQueue<PendingOffer> _offers = new();
    // Reloads a person chose to start before printing or exporting; the operation they asked
    // about is abandoned at that moment, and the Revit thread carries out the reload.
    private readonly ConcurrentQueue<PendingOffer> _reloads = new();
    // Links are read through the same code the Schedule Link tab uses.
    private readonly LinkStatusChecker _checker = new(null, null, null);
    // Remembers the answers given in this run; closing a model forgets that model's answers.
    private readonly PromptMemory _printAnswers = new();
    // "Do not ask again in this session" from the dialog; clean on restart.
    private bool _suppressedForSession;

    public OutOfDateMonitor() { _event = ExternalEvent.Create(this); }

    public void Attach(UIControlledApplication app)
    {
        app.ControlledApplication.DocumentOpened += OnDocumentOpened;
        app.ControlledApplication.DocumentClosing += OnDocumentClosing;
        app.ControlledApplication.DocumentPrinting += OnDocumentPrinting;
        app.ControlledApplication.FileExporting += OnFileExporting;
    }

    public void Detach(UIControlledApplication app)
    {
        app.ControlledApplication.DocumentOpened -= OnDocumentOpened;
        app.ControlledApplication.DocumentClosing -= OnDocumentClosing;
        app.ControlledApplication.DocumentPrinting -= OnDocumentPrinting;
        app.ControlledApplication.FileExporting -= OnFileExporting;
    }

    public string GetName() => "Schedule Link out-of-date check";

    /// <summary>
    /// Runs on the Revit thread when the event is raised; one raise may find several items queued,
    /// so each queue is drained fully. Opened models are handled first, so offers found by their
    /// checks in the same pass can follow.
    /// </summary>
    public void Execute(UIApplication app)
    {
        try
        {
            while (_opened.TryDequeue(out var doc)) StartCheck(app, doc);
            while (_offers.TryDequeue(out var offer)) ShowOffer(app, offer);
            // These reloads were asked for while a print or export was being cancelled, so they
            // run here, after that event has returned.
            while (_reloads.TryDequeue(out var reload))
                ReloadNow(app, reload, "Reload before print or export",
                    "Print or export again now.");
        }
        catch (Exception ex)
        {
            // An exception here is logged rather than thrown, so Revit's event handling is not
            // disturbed; items left in the queues wait for the next raise.
            ScheduleLink.Ui.Diagnostics.Log.Error("Out-of-date check", ex);
        }
    }

    private void OnDocumentOpened(object? sender, DocumentOpenedEventArgs e)
    {
        try
        {
            if (e.Status != RevitAPIEventStatus.Succeeded) return;
            var doc = e.Document;
            if (doc is null) return;
            // The why-not rules are in one testable place; here is only what Revit tells us
            // about the model.
            var facts = new OpenedDocumentFacts
            {
                IsFamily = doc.IsFamilyDocument,
                IsReadOnly = doc.IsReadOnly,
                IsLinked = doc.IsLinked,
            };
            // A cheap first filter on the open event itself; StartCheck applies the rules again
            // with more facts.
            if (OpenCheckPolicy.SkipReason(facts) != null) return;
            _opened.Enqueue(doc);
            _event.Raise();
        }
        catch (Exception ex)
        {
            ScheduleLink.Ui.Diagnostics.Log.Error("DocumentOpened", ex);
        }
    }

    private void OnDocumentClosing(object? sender, DocumentClosingEventArgs e)
    {
        try
        {
            // The next time this model is touched it deserves the question again.
            if (e.Document is not null) _printAnswers.Forget(Key(e.Document));
        }
        catch (Exception ex)
        {
            ScheduleLink.Ui.Diagnostics.Log.Error("DocumentClosing", ex);
        }
    }

    private void StartCheck(UIApplication app, Autodesk.Revit.DB.Document doc)
    {
        // The model may have been closed between the open event and this handler running.
        if (!doc.IsValidObject) return;
        var active = app.ActiveUIDocument?.Document;
        // The rules are applied again with the active-model fact, which was not known when the
        // open event fired.
        var skip = OpenCheckPolicy.SkipReason(new OpenedDocumentFacts
        {
            IsFamily = doc.IsFamilyDocument,
            IsReadOnly = doc.IsReadOnly,
            IsLinked = doc.IsLinked,
            IsActiveInUi = active != null && active.Equals(doc),
        });
        if (skip != null)
        {
            ScheduleLink.Ui.Diagnostics.Log.Info("Open check skipped for " + doc.Title + ": " + skip);
            return;
        }

        var records = RevitLinks.Records(doc);
        if (records.Count == 0) return;
        var docPath = HostPaths.For(doc);

        // The file checks run off the Revit thread so opening a model is not held up; the Revit
        // objects needed (records, path) are read before this point, on the Revit thread.
        Task.Run(() =>
        {
            try
            {
                // A full check may search further than the quick one used before printing, which
                // is why it is only done here in the background.
                var checks = records.Select(r => _checker.FullCheck(r, docPath)).ToList();
                var changed = checks.Where(c => c.State == LinkState.Changed).ToList();
                var missing = checks.Count(c => c.State is LinkState.FoundOnlyAtOriginalPath or LinkState.NotFound);
                // Nothing to offer: leave quietly.
                if (changed.Count == 0 && missing == 0) return;
                // The handler may have been disposed while the scan ran on a worker thread;
                // raising a disposed event is not attempted.
                if (_disposed) return;
                _offers.Enqueue(new PendingOffer(doc, changed, missing));
                _event.Raise();
            }
            catch (Exception ex)
            {
                ScheduleLink.Ui.Diagnostics.Log.Error("Open check (background)", ex);
            }
        });
    }

    private static void ShowOffer(UIApplication app, PendingOffer offer)
    {
        var doc = offer.Document;
        // The model may have closed or become read-only while the offer waited in the queue.
        if (!doc.IsValidObject || doc.IsReadOnly) return;

        var names = offer.Changed.Select(c => c.Record.Name).ToList();
        // Only in this case is the "do not remind" choice shown and the per-model quiet setting
        // consulted; any changed file means the prompt always appears.
        bool onlyMissing = names.Count == 0 && offer.Missing > 0;
        if (onlyMissing && MissingFileReminders.IsQuiet(UserSettings.Load(), Key(doc)))
        {
            ScheduleLink.Ui.Diagnostics.Log.Info($"Open check for {doc.Title}: {offer.Missing} missing file(s); " +
                                 "the reminder is turned off for this model.");
            return;
        }

        var popup = new ThemedTaskDialog(onlyMissing
            ? PopupTexts.MissingFiles(doc.Title, MissingFileReminders.MissingOnlyText(offer.Missing, "Manage Links"))
            : PopupTexts.OpenCheck(doc.Title, Logic.OpenCheckPolicy.OfferText(names, offer.Missing, doc.IsWorkshared)))
        { AllowCancellation = true };

        if (names.Count > 0)
        {
            popup.AddCommandLink(TaskDialogCommandLinkId.CommandLink1,
                "Reload the changed schedules now",
                null);
            popup.DefaultButton = TaskDialogResult.CommandLink1;
        }
        popup.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Not now",
            "You can reload later from the Schedule Link tab or Manage Links.");
        if (onlyMissing)
            popup.AddCommandLink(TaskDialogCommandLinkId.CommandLink3,
                "Do not remind me about missing files",
                "Only for you and only for this file. Manage Links still lists them; Reset to defaults in Settings brings the reminder back.");

        var result = popup.Show();
        // Result 3 is only meaningful when that command link was added, hence the second test.
        if (result == TaskDialogResult.CommandLink3 && onlyMissing)
        {
            var settings = UserSettings.Load();
            MissingFileReminders.Quiet(settings, Key(doc));
            settings.Save();
            return;
        }
        if (result != TaskDialogResult.CommandLink1) return;
        // No next step is passed: there is no interrupted print or export to repeat.
        ReloadNow(app, offer, "Reload on open", null);
    }

    private static void ReloadNow(UIApplication app, PendingOffer offer, string what, string? nextStep)
    {
        var doc = offer.Document;
        if (!doc.IsValidObject || doc.IsReadOnly) return;

        // Reload works on the active model, which this may not be when the question came from a
        // background check that finished after another model was brought forward, or from a
        // print that is being stopped. Say so rather than acting on the wrong model.
        if (app.ActiveUIDocument?.Document is not { } active || !active.Equals(doc))
        {
            ThemedTaskDialog.Show(PopupTexts.SwitchToDocument(doc.Title));
            return;
        }

        var verdict = License.Current.Check(LicenseCheckPoint.Command, "Reload");
        if (!verdict.Allowed)
        {
            var owner = app.MainWindowHandle;
            LicensePrompt.Show(owner, verdict.Message,
                () => new LicenseWindow(owner, AddinInfo.HostName).ShowDialog());
            return;
        }

        var result = RevitLinks.Reload(doc, offer.Changed.Select(c => c.Record.Id).ToList());
        foreach (string problem in result.Problems) Log.Warn($"{what}: {problem}");
        // The hint to print again is only added when at least one reload worked.
        if (nextStep != null && result.Succeeded > 0) result.Note(nextStep);
        ResultNotice.Show(
            app.MainWindowHandle, result.Summary("Reloaded"), result.Lines,
            NoticePolicy.KindOf(result.Ok, result.Succeeded));
    }

    private void OnDocumentPrinting(object? sender, DocumentPrintingEventArgs e)
    {
        try
        {
            // The question is asked before anything goes out, while it can still be cancelled.
            if (e.Cancellable && !ContinueDespiteChanges(sender, e.Document, "printing")) e.Cancel();
        }
        catch (Exception ex)
        {
            ScheduleLink.Ui.Diagnostics.Log.Error("DocumentPrinting", ex);
        }
    }

    private void OnFileExporting(object? sender, FileExportingEventArgs e)
    {
        try
        {
            if (e.Cancellable && !ContinueDespiteChanges(sender, e.Document, "exporting")) e.Cancel();
        }
        catch (Exception ex)
        {
            ScheduleLink.Ui.Diagnostics.Log.Error("FileExporting", ex);
        }
    }

    // True = let Revit print, asked for confirmation first if there is anything out of date.
    private bool ContinueDespiteChanges(object? sender, Autodesk.Revit.DB.Document? doc, string action)
    {
        if (doc is null) return true; // nothing to decide about; never block printing

        var facts = new PrintEventFacts
        {
            IsFamily = doc.IsFamilyDocument,
            WarningEnabled = UserSettings.Load().WarnBeforePrintExport,
            SuppressedForSession = _suppressedForSession,
        };
        // A journal replay has no one at the screen to answer the question.
        if (sender is Autodesk.Revit.ApplicationServices.Application app)
        {
            facts.JournalPlaying = app.IsJournalPlaying();
            // Only when the sender is the Application can journal playback and the active model be
            // read; otherwise those facts keep their defaults.
            facts.IsActiveInUi = new UIApplication(app).ActiveUIDocument?.Document is { } active && active.Equals(doc);
        }
        if (PrintPromptPolicy.SkipReason(facts) is { } skip)
        {
            // The skip is only logged when the user would otherwise have been asked, so turned-off
            // warnings leave no noise in the log.
            if (facts.WarningEnabled && !facts.SuppressedForSession)
                ScheduleLink.Ui.Diagnostics.Log.Info(
                    $"Out-of-date prompt before {action} skipped for {doc.Title}: {skip}");
            return true;
        }

        var records = RevitLinks.Records(doc);
        if (records.Count == 0) return true;

        // Quick scan only: no drive crawling on what must answer synchronously. Its answer for a
        // file whose size and time still match is Checking, never UpToDate.
        var docPath = HostPaths.For(doc);
        var stale = records.Select(r => _checker.QuickCheck(r, docPath))
                           .Where(c => c.State is not (LinkState.UpToDate or LinkState.Checking)).ToList();
        if (stale.Count == 0) return true;

        // Keyed by the model and the prompt's content: a prompt should come back when
        // something new is out of date, not while the same files are still stale on the
        // next sheet.
        string key = Key(doc), signature = PromptMemory.Signature(stale);
        // The same set of stale files for the same model is asked about once, so printing a set of
        // sheets prompts only for the first.
        if (_printAnswers.AlreadyAnswered(key, signature)) return true;

        var message = PopupTexts.PrintCheck(PopupTexts.PrintCheckBody(stale, "Manage Links"));
        // Closing the dialog is mapped to the same result as pressing Continue.
        message.Button(TaskDialogResult.CommandLink1.ToString(), "Continue " + action, PopupRole.Recommended)
             .Cancel(TaskDialogResult.CommandLink1.ToString());
        var popup = new ThemedTaskDialog(message);

        // Missing files cannot be reloaded into existence; only the changed ones are offered.
        var changed = stale.Where(c => c.State == LinkState.Changed).ToList();
        popup.AddCommandLink(TaskDialogCommandLinkId.CommandLink3, "Continue, and do not ask again in this session",
                             PopupTexts.PrintWarningOffHint);
        if (changed.Count > 0)
            popup.AddCommandLink(TaskDialogCommandLinkId.CommandLink4,
                             "Stop " + action + " and reload the changed ones now",
                             "Then print or export again.");
        popup.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Cancel " + action, null);

        var answer = popup.Show() switch
        {
            TaskDialogResult.CommandLink4 => PrintPromptPolicy.Answer.CancelAndReload,
            TaskDialogResult.CommandLink3 => PrintPromptPolicy.Answer.ContinueAndStopAsking,
            TaskDialogResult.CommandLink2 => PrintPromptPolicy.Answer.Cancel,
            TaskDialogResult.CommandLink1 => PrintPromptPolicy.Answer.Continue,
            _ => PrintPromptPolicy.Answer.Dismissed,
        };
        if (answer == PrintPromptPolicy.Answer.CancelAndReload)
        {
            // Missing count is 0: only the changed files are reloaded, and missing ones cannot be.
            _reloads.Enqueue(new PendingOffer(doc, changed, 0));
            _event.Raise();
        }
        // A cancelled operation is not remembered, so the question comes back next time.
        if (PrintPromptPolicy.CancelsTheOperation(answer)) return false;
        if (answer == PrintPromptPolicy.Answer.ContinueAndStopAsking) _suppressedForSession = true;
        _printAnswers.Remember(key, signature);
        return true;
    }

    /// <summary>
    /// Unsaved models have no path and fall back to the title, so two unsaved models with the same
    /// title share answers.
    /// </summary>
    private static string Key(Autodesk.Revit.DB.Document doc) =>
        !string.IsNullOrEmpty(doc.PathName) ? doc.PathName : "unsaved:" + doc.Title;

    public void Dispose()
    {
        // Dispose may be called more than once; the event is disposed only the first time.
        if (_disposed) return;
        _disposed = true;
        _event.Dispose();
    }

    private sealed class PendingOffer(
        Autodesk.Revit.DB.Document document, IReadOnlyList<LinkCheck> changed, int missing)
    {
        public Autodesk.Revit.DB.Document Document { get; } = document;
        public IReadOnlyList<LinkCheck> Changed { get; } = changed;
        public int Missing { get; } = missing;
    }
}
