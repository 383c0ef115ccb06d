/*
 * Watches every open drawing for linked schedules whose source files have changed or gone, both
 * after a drawing opens and when a Print, Publish or export locks it. Event handlers only queue
 * work, and OnIdle drains the queues at AutoCAD's idle moment once no command is active. At idle
 * it starts background open checks, whose results come back through a concurrent queue, and it
 * shows offers and print questions. A print with stale links is vetoed in the lock event and asked
 * about at idle; if the user continues it is sent again, and _allowed and _restart let that rerun
 * through. Attach must run first, on the thread whose dispatcher later wakes the idle hook.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using ScheduleLink.Ui.Diagnostics;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using ScheduleLink.AutoCad.Commands;
using ScheduleLink.AutoCad.Hosting;
using ScheduleLink.AutoCad.Linking;
using ScheduleLink.AutoCad.Logic;
using ScheduleLink.AutoCad.Storage;
using ScheduleLink.Ui.Hosting;
using ScheduleLink.Ui.Links;
using ScheduleLink.Ui.Licensing;
using ScheduleLink.Ui.Settings;
using ScheduleLink.Ui.Windows;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace ScheduleLink.AutoCad.Checks
{
    /// <summary>
    /// Checks for changed and missing linked schedules when a drawing is
    /// opened and when Print or Publish is used, and asks before reloading
    /// them. Everything reaching the screen is scheduled for AutoCAD's idle
    /// moment, which is where document commands are allowed to run.
    /// </summary>
    public sealed class OutOfDateMonitor : IDisposable
    {
        /// <summary>A check result waiting for its drawing to become active.</summary>
        private sealed class PendingOffer
        {
            /// <summary>
            /// Holds what the background check produced, so the idle handler can show it without
            /// reading the drawing again; Missing counts links that were not found or could not be
            /// read.
            /// </summary>
            public PendingOffer(Document document, string title, IReadOnlyList<LinkCheck> changed, int missing)
            {
                Document = document;
                Title = title;
                Changed = changed;
                Missing = missing;
            }

            public Document Document { get; }
            public string Title { get; }
            public IReadOnlyList<LinkCheck> Changed { get; }
            public int Missing { get; }
        }

        /// <summary>A Print or Publish that found stale links, waiting to ask.</summary>
        private sealed class PendingPrint
        {
            /// <summary>
            /// Signature is kept so that, if the user continues, the same set of problems is not
            /// asked about again for this drawing.
            /// </summary>
            public PendingPrint(Document document, string command, IReadOnlyList<LinkCheck> problems, string signature)
            {
                Document = document;
                Command = command;
                Problems = problems;
                Signature = signature;
            }

            public Document Document { get; }
            public string Command { get; }
            public IReadOnlyList<LinkCheck> Problems { get; }
            public string Signature { get; }
        }

        /// <summary>
        /// Drawings waiting for an open check; only AutoCAD events and the idle handler touch it,
        /// so a plain queue is enough.
        /// </summary>
        private readonly Queue<Document> _toCheck = new Queue<Document>();
        /// <summary>
        /// Filled by background check tasks and drained at idle, which is why this queue is
        /// concurrent.
        /// </summary>
        private readonly ConcurrentQueue<PendingOffer> _offers = new ConcurrentQueue<PendingOffer>();
        /// <summary>
        /// Offers taken from _offers whose drawing was not the active one; they stay here until
        /// that drawing is activated or closed.
        /// </summary>
        private readonly List<PendingOffer> _waiting = new List<PendingOffer>();
        /// <summary>
        /// Print questions vetoed in the lock event and answered at idle.
        /// </summary>
        private readonly Queue<PendingPrint> _prints = new Queue<PendingPrint>();

        /// <summary>Documents with command hooks, so a document is not hooked twice.</summary>
        private readonly HashSet<Document> _hooked = new HashSet<Document>();

        /// <summary>Documents a command has already been allowed to finish.</summary>
        private readonly Dictionary<Document, string> _allowed = new Dictionary<Document, string>();

        /// <summary>Documents whose command is being run again after the user chose to continue.</summary>
        private readonly Dictionary<Document, string> _restart = new Dictionary<Document, string>();

        /// <summary>
        /// Used both by background open checks (FullCheck) and inside the lock event (QuickCheck).
        /// </summary>
        private readonly LinkStatusChecker _checker = new LinkStatusChecker();
        /// <summary>
        /// Remembers, per drawing Key, the problem signatures the user has already chosen to print
        /// past.
        /// </summary>
        private readonly PromptMemory _printAnswers = new PromptMemory();

        /// <summary>
        /// Captured in Attach so a finished background check can wake the idle hook back on this
        /// dispatcher.
        /// </summary>
        private Dispatcher _dispatcher;
        /// <summary>
        /// True while OnIdle is subscribed; it stops a second subscription, which would run the
        /// handler twice per idle.
        /// </summary>
        private bool _idleHooked;
        /// <summary>
        /// Number of background open checks still running; while it is above zero the idle hook is
        /// kept, so their results are not left sitting in _offers.
        /// </summary>
        private int _inFlight;
        /// <summary>
        /// Volatile because background tasks read it to decide whether to queue results or wake the
        /// idle hook.
        /// </summary>
        private volatile bool _disposed;

        private static DocumentCollection Documents => AcadApp.DocumentManager;

        /// <summary>Starts watching.</summary>
        public void Attach()
        {
            // Attach must run on the UI thread, because this is the dispatcher that background
            // tasks post back to.
            _dispatcher = Dispatcher.CurrentDispatcher;
            Documents.DocumentCreated += OnDocumentCreated;
            Documents.DocumentToBeDestroyed += OnDocumentToBeDestroyed;
            Documents.DocumentActivated += OnDocumentActivated;
            Documents.DocumentLockModeChanged += OnLockModeChanged;

            // Drawings already open when watching starts get the same hooks and open check as
            // drawings opened later.
            foreach (Document doc in Documents)
            {
                Hook(doc);
                _toCheck.Enqueue(doc);
            }
            if (_toCheck.Count > 0) EnsureIdle();
        }

        /// <summary>Stops watching and gives back every hook.</summary>
        public void Detach()
        {
            Documents.DocumentCreated -= OnDocumentCreated;
            Documents.DocumentToBeDestroyed -= OnDocumentToBeDestroyed;
            Documents.DocumentActivated -= OnDocumentActivated;
            Documents.DocumentLockModeChanged -= OnLockModeChanged;

            // ToList copies the set first, because Unhook removes from it while it is being
            // walked.
            foreach (Document doc in _hooked.ToList()) Unhook(doc);
            if (_idleHooked) AcadApp.Idle -= OnIdle;
            _idleHooked = false;
        }

        private void Hook(Document doc)
        {
            // HashSet.Add returns false for a document already in the set, so repeated calls add
            // no second handler.
            if (!_hooked.Add(doc)) return;
            // All three endings go to one handler, so a Print that is cancelled or fails clears
            // its allowance just as one that ends normally.
            doc.CommandEnded += OnCommandFinished;
            doc.CommandCancelled += OnCommandFinished;
            doc.CommandFailed += OnCommandFinished;
        }

        private void Unhook(Document doc)
        {
            if (!_hooked.Remove(doc)) return;
            doc.CommandEnded -= OnCommandFinished;
            doc.CommandCancelled -= OnCommandFinished;
            doc.CommandFailed -= OnCommandFinished;
        }

        // -- keeping track of drawings ---------------------------------

        private void OnDocumentCreated(object sender, DocumentCollectionEventArgs e)
        {
            try
            {
                if (e.Document == null) return;
                Hook(e.Document);
                // The check itself waits for idle, when the new drawing can be read and dialogs
                // can be shown.
                _toCheck.Enqueue(e.Document);
                EnsureIdle();
            }
            catch (Exception ex)
            {
                Log.Error("DocumentCreated", ex);
            }
        }

        private void OnDocumentToBeDestroyed(object sender, DocumentCollectionEventArgs e)
        {
            try
            {
                Document doc = e.Document;
                if (doc == null) return;
                // Clears every per-drawing record; work for this drawing still in the queues is
                // dropped later by the IsDisposed checks in StartCheck, ShowOffer and AskPrint.
                Unhook(doc);
                _allowed.Remove(doc);
                _restart.Remove(doc);
                _waiting.RemoveAll(o => ReferenceEquals(o.Document, doc));
                _printAnswers.Forget(Key(doc));
            }
            catch (Exception ex)
            {
                Log.Error("DocumentToBeDestroyed", ex);
            }
        }

        private void OnDocumentActivated(object sender, DocumentCollectionEventArgs e)
        {
            // Offers wait until their drawing is the one on screen.
            try
            {
                // Offers in _waiting do not keep the idle hook alive, so activation is what brings
                // the hook back for them.
                if (_waiting.Count > 0) EnsureIdle();
            }
            catch (Exception ex)
            {
                Log.Error("DocumentActivated", ex);
            }
        }

        private void OnCommandFinished(object sender, CommandEventArgs e)
        {
            // Once a Print or Publish ends, its allowance ends with it, so the
            // next one is checked again.
            try
            {
                if (sender is Document doc && CommandText.IsPrintOrExport(e.GlobalCommandName))
                    _allowed.Remove(doc);
            }
            catch (Exception ex)
            {
                Log.Error("Command finished", ex);
            }
        }

        // -- idle ------------------------------------------------------

        private void EnsureIdle()
        {
            // After Dispose nothing subscribes again, even when a late background task posts
            // SafeEnsureIdle.
            if (_idleHooked || _disposed) return;
            AcadApp.Idle += OnIdle;
            _idleHooked = true;
        }

        private void OnIdle(object sender, EventArgs e)
        {
            // Returning early while a command runs still reaches finally, which keeps the hook
            // while any queue holds work.
            try
            {
                // Never talk over a command that is still running.
                if (CommandContext.IntVariable("CMDACTIVE") != 0) return;

                while (_toCheck.Count > 0) StartCheck(_toCheck.Dequeue());

                while (_offers.TryDequeue(out PendingOffer offer)) _waiting.Add(offer);
                // An offer is shown only while its own drawing is active; the rest stay in
                // _waiting.
                Document active = Documents.MdiActiveDocument;
                // ToList takes a copy so offers can be removed from _waiting inside the loop.
                foreach (PendingOffer offer in _waiting.Where(o => ReferenceEquals(o.Document, active)).ToList())
                {
                    _waiting.Remove(offer);
                    ShowOffer(offer);
                }

                while (_prints.Count > 0) AskPrint(_prints.Dequeue());
            }
            catch (Exception ex)
            {
                Log.Error("Out-of-date check", ex);
            }
            finally
            {
                // Once everything is dealt with there is nothing left to wait
                // for, and staying subscribed only buys periodic wake-ups.
                if (Volatile.Read(ref _inFlight) == 0
                    && _toCheck.Count == 0
                    && _offers.IsEmpty
                    && _prints.Count == 0
                    && _idleHooked)
                {
                    // Any later EnsureIdle subscribes again, whether it comes from a new drawing,
                    // an activation, a vetoed print or a finished background check.
                    AcadApp.Idle -= OnIdle;
                    _idleHooked = false;
                }
            }
        }

        // -- open check ------------------------------------------------

        private void StartCheck(Document doc)
        {
            // The drawing may have closed between being queued and this idle.
            if (doc.IsDisposed) return;

            // OpenCheckPolicy decides from these facts; any non-null reason skips the check and is
            // only logged.
            string skip = OpenCheckPolicy.SkipReason(new OpenedDrawingFacts
            {
                HasUserInterface = HostUi.Available,
                IsReadOnly = doc.IsReadOnly,
                IsNamed = doc.IsNamedDrawing,
                ScriptRunning = PrintGuard.ScriptRunning(CommandContext.IntVariable("CMDACTIVE")),
            });
            if (skip != null)
            {
                Log.Info($"Open check skipped for {doc.Name}: {skip}");
                return;
            }

            LinkService service = new LinkService(doc);
            // Links are read here on the UI thread; the background task works only on these
            // records, the path and the title, and passes doc through to the offer.
            List<LinkRecord> records = service.ReadAll().Select(l => l.ToRecord()).ToList();
            // A drawing with no links gets no background task and no offer.
            if (records.Count == 0) return;

            string docPath = service.DocPath;
            string title = Path.GetFileName(doc.Name);

            // The count goes up before the task starts, so the idle handler cannot unhook between
            // the start of the check and its result.
            Interlocked.Increment(ref _inFlight);
            Task.Run(() =>
            {
                try
                {
                    // FullCheck runs off the UI thread, with one call per link.
                    List<LinkCheck> checks = records.Select(r => _checker.FullCheck(r, docPath)).ToList();
                    List<LinkCheck> changed = checks.Where(c => c.State == LinkState.Changed).ToList();
                    // A file that can't be read (Error) is counted as missing, because neither can be reloaded.
                    int missing = checks.Count(c => c.State == LinkState.NotFound || c.State == LinkState.Error);
                    if (changed.Count > 0 || missing > 0)
                    {
                        // No offer is queued once the monitor is disposed, since nothing would
                        // drain it.
                        if (!_disposed) _offers.Enqueue(new PendingOffer(doc, title, changed, missing));
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("Open check (background)", ex);
                }
                finally
                {
                    Interlocked.Decrement(ref _inFlight);
                    Dispatcher dispatcher = _dispatcher;
                    // The decrement comes first, so the idle this wake-up leads to can see zero
                    // and unhook once everything is drained; BeginInvoke moves the wake-up onto
                    // the dispatcher captured in Attach.
                    if (dispatcher != null && !_disposed) dispatcher.BeginInvoke(new Action(SafeEnsureIdle));
                }
            });
        }

        /// <summary>
        /// Wraps EnsureIdle for the dispatcher, so an exception is logged rather than thrown out of
        /// the posted call.
        /// </summary>
        private void SafeEnsureIdle()
        {
            try { EnsureIdle(); }
            catch (Exception ex) { Log.Error("Out-of-date check (wake)", ex); }
        }

        private static void ShowOffer(PendingOffer offer)
        {
            Document doc = offer.Document;
            // No offer is shown for a read-only drawing, because it cannot take a reload.
            if (doc.IsDisposed || doc.IsReadOnly) return;

            List<string> changed = offer.Changed.Select(c => c.Record.Name).ToList();
            string message = OpenCheckPolicy.OfferText(offer.Title, changed, offer.Missing);

            // When only files are missing, reloading cannot help: reload works
            // from saved paths, and these files are not at them. So the user is
            // told, and may turn the reminder off for this drawing.
            if (changed.Count == 0)
            {
                // The reminder switch is kept in the user's settings under the drawing's Key, so
                // it outlasts closing the drawing.
                UserSettings settings = UserSettings.Load();
                if (MissingFileReminders.IsQuiet(settings, Key(doc)))
                {
                    Log.Info($"Open check for {offer.Title}: {offer.Missing} missing file(s); the reminder is turned off for this drawing.");
                    return;
                }
                bool shown = Dialogs.MissingFiles(offer.Title, MissingFileReminders.MissingOnlyText(offer.Missing, "SCHEDMANAGE"), "Do not remind me about missing files", "Only for you and only for this file. Manage Links still lists them; Reset to defaults in Settings brings the reminder back.");
                // When the dialog returns true, the drawing is quieted and the settings are saved
                // at once.
                if (shown)
                {
                    MissingFileReminders.Quiet(settings, Key(doc));
                    settings.Save();
                }
                return;
            }

            // Cancel maps to NotNow, and any answer other than Reload leaves the drawing
            // unchanged.
            string answer = Dialogs.Show(
                PopupTexts.OpenCheck(offer.Title, message)
                    .Button("Reload", "Reload now", PopupRole.Recommended)
                    .Button("NotNow", "Not now", PopupRole.Normal)
                    .Cancel("NotNow"));
            if (answer != "Reload")
            {
                doc.Editor.WriteMessage("\nSchedule Link: not reloaded. Use SCHEDRELOAD or SCHEDMANAGE later.");
                return;
            }

            // Only the Changed links are reloaded; missing ones are left as they are.
            ReloadNow(doc, offer.Changed, "Reload on open" + null);
        }

        /// <summary>Reloads the given links and tells the user what happened.</summary>
        private static void ReloadNow(Document doc, IReadOnlyList<LinkCheck> changed, string what, string nextStep = null)
        {
            // The drawing is being changed, so this is a write-point check and
            // is done here rather than trusting the dialog above it.
            LicenseResult licence = License.Current.Check(LicenseCheckPoint.Command, "Reload");
            // A refused licence puts its message on the command line, with blank-line breaks
            // joined into spaces, and shows the licence prompt; nothing is reloaded.
            if (!licence.Allowed)
            {
                doc.Editor.WriteMessage("\n" + (licence.Message ?? "Schedule Link is not licensed on this computer.").Replace("\n\n", " "));
                CommandRunner.ShowLicensePrompt(licence.Message);
                return;
            }

            // Ids are matched ignoring case, so a stored Id that differs only in letter case still
            // counts.
            HashSet<string> ids = new HashSet<string>(changed.Select(c => c.Record.Id), StringComparer.OrdinalIgnoreCase);
            LinkService service = new LinkService(doc);

            HostResult result;
            using (WaitCursor.Show())
            {
                // Links are read again under the document lock, so the reload acts on the drawing
                // as it is now; a link removed since the check simply drops out.
                using (doc.LockDocument())
                {
                    List<BlockLink> toReload = service.ReadAll().Where(l => ids.Contains(l.Id)).ToList();
                    result = service.Reload(toReload);
                }
            }

            // Each problem is logged with the caller's label, for example "Reload before
            // plotting".
            foreach (string problem in result.Problems) Log.Warn(what + ": " + problem);
            // The next-step note, for example "Run PLOT again now.", is added only when at least
            // one link reloaded.
            if (nextStep != null && result.Succeeded > 0) result.Note(nextStep);
            doc.Editor.WriteMessage("\nSchedule Link: " + result.Summary("Reloaded"));
            // The same summary goes to the command line and to a notice whose kind follows Ok and
            // the success count.
            ResultNotice.Show(
                HostUi.MainHandle,
                result.Summary("Reloaded"),
                result.Lines,
                NoticePolicy.KindOf(result.Ok, result.Succeeded));
        }

        // -- before Print and Publish ----------------------------------

        private void OnLockModeChanged(object sender, DocumentLockModeChangedEventArgs e)
        {
            try
            {
                // Commands that CommandText.IsPrintOrExport rejects are ignored, after the name
                // has been normalised.
                string command = CommandText.Normalize(e.GlobalCommandName);
                if (!CommandText.IsPrintOrExport(command)) return;

                // Nothing to do when the drawing is being let go rather than locked.
                if (e.MyCurrentMode == DocumentLockMode.NotLocked
                    || e.MyCurrentMode == DocumentLockMode.None) return;

                Document doc = e.Document;
                if (doc == null || doc.IsDisposed) return;

                // A command already allowed for this drawing passes straight through, so later
                // lock changes within the same run are not checked again.
                if (_allowed.TryGetValue(doc, out string alreadyAllowed) && alreadyAllowed == command)
                    return;

                // The setting is loaded on each lock, so turning the warning off takes effect for
                // the next print.
                if (!UserSettings.Load().WarnBeforePrintExport) return;

                // A restart mark is used once: the first matching lock removes it and tells
                // PrintGuard.Decide this print is a rerun.
                bool restarting = _restart.TryGetValue(doc, out string restartCommand) && restartCommand == command;
                if (restarting) _restart.Remove(doc);

                // This runs inside the lock event, before the print goes on. So it reads without a
                // new lock and uses QuickCheck rather than FullCheck, whose answer for a file whose
                // size and time still match is Checking, never UpToDate.
                List<LinkRecord> records = LinkService.ReadUnlocked(doc.Database)
                    .Select(l => l.ToRecord())
                    .ToList();
                string docPath = doc.IsNamedDrawing ? doc.Name : null;
                List<LinkCheck> problems = records
                    .Select(r => _checker.QuickCheck(r, docPath))
                    .Where(c => c.State is not (LinkState.UpToDate or LinkState.Checking))
                    .ToList();

                // The signature describes this set of problems, so an earlier Continue counts only
                // while the problems stay the same.
                string signature = PromptMemory.Signature(problems);
                PrintGuardAction action = PrintGuard.Decide(
                    problems.Count,
                    _printAnswers.AlreadyAnswered(Key(doc), signature),
                    restarting,
                    CommandText.IsDashForm(command),
                    PrintGuard.ScriptRunning(CommandContext.IntVariable("CMDACTIVE")));

                // Allow and WarnOnly both record the command in _allowed until OnCommandFinished
                // clears it.
                if (action == PrintGuardAction.Allow)
                {
                    _allowed[doc] = command;
                    return;
                }
                if (action == PrintGuardAction.WarnOnly)
                {
                    _allowed[doc] = command;
                    doc.Editor.WriteMessage($"\nSchedule Link: {problems.Count} linked schedule{(problems.Count == 1 ? " is" : "s are")} out of date or missing. Use SCHEDRELOAD to update.");
                    return;
                }

                // Veto the print, then offer; the print is re-run only if the
                // user chooses to continue.
                e.Veto();
                // The print is already vetoed inside the event; the question waits for idle, when
                // no command is active.
                _prints.Enqueue(new PendingPrint(doc, command, problems, signature));
                EnsureIdle();
            }
            catch (Exception ex)
            {
                Log.Error("DocumentLockModeChanged", ex);
            }
        }

        private void AskPrint(PendingPrint print)
        {
            Document doc = print.Document;
            if (doc.IsDisposed) return;

            // The verb follows the command's prefix: PUBLISH gives publishing, PLOT gives
            // plotting, and anything else gives exporting.
            string what = print.Command.StartsWith("PUBLISH", StringComparison.Ordinal) ? "publishing"
                : print.Command.StartsWith("PLOT", StringComparison.Ordinal) ? "plotting"
                : "exporting";

            string message = PopupTexts.PrintCheckBody(print.Problems.ToList(), "SCHEDMANAGE");
            // Only Changed problems can be reloaded, so the dialog is told whether any exist and
            // ReloadNow gets only those.
            List<LinkCheck> changed = print.Problems.Where(p => p.State == LinkState.Changed).ToList();
            string answer = Dialogs.AskPrint(message, what, changed.Count > 0);

            if (answer == "Reload")
            {
                doc.Editor.WriteMessage($"\nSchedule Link: {print.Command} stopped to reload.");
                // After a reload the print stays vetoed, and the user is told to run it again.
                ReloadNow(doc, changed, "Reload before " + what, $"Run {print.Command} again now.");
                return;
            }
            if (answer != "Continue")
            {
                doc.Editor.WriteMessage($"\nSchedule Link: {print.Command} stopped. Use SCHEDRELOAD, then run it again.");
                return;
            }

            // Ask once per drawing while the problem stays the same.
            _printAnswers.Remember(Key(doc), print.Signature);
            // The remembered signature and the restart mark are both in place before the command
            // is sent again, so the next lock event treats it as the rerun the user chose.
            _restart[doc] = print.Command;
            // The command is sent only into the active drawing; the underscore and period ask for
            // the global, built-in command, and the trailing space ends it like Enter, while in
            // other drawings the marks wait for the user.
            if (ReferenceEquals(doc, Documents.MdiActiveDocument))
                doc.SendStringToExecute($"_.{print.Command} ", true, false, false);
        }

        /// <summary>A stable name for a drawing, whether or not it has been saved yet.</summary>
        private static string Key(Document doc) =>
            doc.IsNamedDrawing ? doc.Name : "unsaved:" + doc.Name;

        // -- lifetime --------------------------------------------------

        public void Dispose()
        {
            // Dispose runs once; _disposed is set before Detach, so background tasks that finish
            // meanwhile stop queueing results and waking the hook.
            if (_disposed) return;
            _disposed = true;
            try { Detach(); }
            catch (Exception ex) { Log.Error("Out-of-date monitor dispose", ex); }
        }
    }
}
