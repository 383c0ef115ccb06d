/*
 * Lets a double-click on a linked block cell run the cell edit instead of AutoCAD's own editor.
 * Attach picks a marker file for the current release and profile, puts back values left over from
 * the legacy marker or from a session that did not end normally, and only then hooks
 * BeginDoubleClick. On a hit, the handler saves DBLCLKEDIT, records it in the marker, and sets it
 * to 0. It then arms DoubleClickGuard, hooks the command, lock-mode and idle events, and sends the
 * edit macro. Restore undoes all of this. The saved fields being null is what tells later calls
 * that nothing is changed.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using ScheduleLink.AutoCad.Commands;
using ScheduleLink.AutoCad.Logic;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace ScheduleLink.AutoCad.Editing
{
    /// <summary>
    /// A double-click on a linked block edits the cell under it in place
    /// (<see cref="AcadEdits"/>) instead of opening AutoCAD's own editor. While
    /// that happens <c>DBLCLKEDIT</c> is set to <c>0</c>; the original value is put
    /// back once the guard lets a starting command or an idle moment restore it.
    /// The value is also written to a marker file so a session that did not end
    /// normally can be put right on the next start.
    /// </summary>
    public sealed class DoubleClickEditor : IDisposable
    {
        private const string Variable = "DBLCLKEDIT";
        private const string MenuEcho = "MENUECHO";
        /// <summary>
        /// Name of the single marker file shared by every release and profile; Attach later points
        /// the field below at a per-release, per-profile file.
        /// </summary>
        private const string LegacyMarker = "pending-restore.txt";
        /// <summary>
        /// Attach replaces this before the double-click handler is hooked, so Save and Clear from a
        /// double-click go to the per-release, per-profile marker.
        /// </summary>
        private PendingVariableRestore _pending = new PendingVariableRestore(
            Path.Combine(Ui.Diagnostics.AppPaths.Root, LegacyMarker));

        private readonly DoubleClickGuard _guard = new DoubleClickGuard();
        /// <summary>
        /// Null while DBLCLKEDIT is untouched; otherwise it holds the value Restore puts back.
        /// </summary>
        private object _savedDblClkEdit;
        private object _savedMenuEcho;
        private bool _idleHooked;
        /// <summary>
        /// The document whose command events are hooked; only one document is hooked at a time.
        /// </summary>
        private Document _armedDoc;
        private bool _lockHooked;

        // One file per release and profile.
        private static string MarkerName()
        {
            // If reading either value throws, whatever is still null is passed on, and
            // MarkerFileName chooses the name from that.
            string product = null;
            string profile = null;
            try
            {
                product = Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.Current.UserRegistryProductRootKey;
                profile = Convert.ToString(Application.GetSystemVariable("CPROFILE"), CultureInfo.InvariantCulture);
            }
            catch (Exception ex) when (!(ex is OutOfMemoryException))
            {
                Ui.Diagnostics.Log.Error("Reading the AutoCAD release and profile for the DBLCLKEDIT marker", ex);
            }
            return PendingVariableRestore.MarkerFileName(product, profile);
        }

        private static MarkerOwner CurrentOwner()
        {
            // The owner pairs the process id with the start time in UTC ticks, so a later process
            // that reuses the id does not count as the owner.
            using (var process = Process.GetCurrentProcess())
                return new MarkerOwner(process.Id, process.StartTime.ToUniversalTime().Ticks);
        }

        private static bool IsRunning(MarkerOwner owner)
        {
            try
            {
                // Any exception while looking up the process counts as not running; a process that
                // has exited or has a different start time also counts as not running.
                using (var process = Process.GetProcessById(owner.ProcessId))
                    return !process.HasExited
                        && owner.Matches(process.Id, process.StartTime.ToUniversalTime());
            }
            catch (ArgumentException) { return false; }
            catch (InvalidOperationException) { return false; }
            catch (System.ComponentModel.Win32Exception) { return false; }
            catch (NotSupportedException) { return false; }
        }

        // An earlier version wrote this one file for every release and profile.
        // It is cleared once its value is put back, when it holds nothing, or
        // when it is older than two weeks.
        private void RecoverLegacyMarker()
        {
            try
            {
                var path = Path.Combine(Ui.Diagnostics.AppPaths.Root, LegacyMarker);
                if (!File.Exists(path)) return;
                var pending = new PendingVariableRestore(path);

                // The value the legacy marker holds, or null if it holds none.
                var saved = pending.Pending(Variable);
                int current = Convert.ToInt32(Application.GetSystemVariable(Variable),
                                              CultureInfo.InvariantCulture);
                // The current value, the saved value and 0 go to ValueToRestore; the variable is
                // changed only when it returns a number.
                var restoreTo = PendingVariableRestore.ValueToRestore(current, saved, 0);
                if (restoreTo is int legacyValue)
                {
                    // The cast to short is how an integer system variable is set here.
                    Application.SetSystemVariable(Variable, (short)legacyValue);
                    Ui.Diagnostics.Log.Warn(Variable + " was left at 0 by an earlier version's session; "
                        + "put back to " + legacyValue + ".");
                    pending.Clear();
                }
                else if (saved == null || DateTime.UtcNow - File.GetLastWriteTimeUtc(path) > TimeSpan.FromDays(14))
                    pending.Clear();
            }
            catch (Exception ex)
            {
                Ui.Diagnostics.Log.Error("Restoring DBLCLKEDIT from an earlier version's marker", ex);
            }
        }

        /// <remarks>
        /// A marker still owned by a running session is left alone.
        /// </remarks>
        private void RecoverAfterCrash()
        {
            try
            {
                var saved = _pending.Pending(Variable);
                // A marker with no saved value means there is nothing to recover, and the file is
                // left alone.
                if (saved == null) return;

                // MayRecover gets the marker's owner, this process's id and IsRunning as the check
                // for a live owner.
                if (!PendingVariableRestore.MayRecover(_pending.Owner(), CurrentOwner().ProcessId, IsRunning))
                    return;

                var current = Convert.ToInt32(Application.GetSystemVariable(Variable), CultureInfo.InvariantCulture);
                var restoreTo = PendingVariableRestore.ValueToRestore(current, saved, 0);
                if (restoreTo is int value)
                {
                    Application.SetSystemVariable(Variable, (short)value);
                    Ui.Diagnostics.Log.Warn(Variable + " was left at 0 by an earlier session that did not end normally; "
                                            + "put back to " + value + ".");
                }
                // Once recovery is allowed, the marker is cleared whether or not a value was put
                // back.
                _pending.Clear();
            }
            catch (Exception ex)
            {
                Ui.Diagnostics.Log.Error("Restoring DBLCLKEDIT after an earlier session", ex);
            }
        }

        public void Attach()
        {
            // Set before the two recovery steps, so RecoverAfterCrash reads the per-release,
            // per-profile file.
            _pending = new PendingVariableRestore(Path.Combine(Ui.Diagnostics.AppPaths.Root, MarkerName()));
            RecoverLegacyMarker();
            RecoverAfterCrash();
            // Hooked last, so no double-click is handled before recovery has finished.
            Application.BeginDoubleClick += OnBeginDoubleClick;
        }

        private void OnBeginDoubleClick(object sender, Autodesk.AutoCAD.ApplicationServices.BeginDoubleClickEventArgs e)
        {
            try
            {
                var doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;

                // While a command is running nothing is hit-tested; the guard
                // decides what becomes of the double-click.
                bool commandActive = CommandContext.IntVariable("CMDACTIVE") != 0;
                // Stays null when a command is active, so the guard is then told that nothing was
                // hit.
                BlockTarget hit = null;
                if (!commandActive)
                {
                    // The implied selection is the double-click's own pick.
                    var implied = doc.Editor.SelectImplied();
                    if (implied.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.OK
                        && implied.Value != null && implied.Value.Count > 0)
                    {
                        // The tolerance is floored at 1e-09, so HitAt never gets a zero or
                        // negative tolerance.
                        double pickTolerance = Math.Max(AcadEdits.PickTolerance(), 1e-09);
                        hit = AcadEdits.HitAt(doc, new System.Collections.Generic.List<Autodesk.AutoCAD.DatabaseServices.ObjectId>(implied.Value.GetObjectIds()),
                                              e.Location, pickTolerance, true);
                    }
                }

                // The guard decides from three things: whether a linked block was hit, whether a
                // command is running, and the current time.
                var action = _guard.DoubleClick(hit != null, commandActive, DateTime.UtcNow);
                if (action == DoubleClickAction.PassThrough)
                    return;
                if (action == DoubleClickAction.Consume)
                {
                    QuietEcho();
                    Ui.Diagnostics.Log.Info("A double-click during or right after Edit Cell was consumed.");
                    return;
                }
                // Any other action without a hit leaves everything as it was.
                if (hit == null) return;

                // The block is still selected from the double-click's own pick;
                // the edit starts with nothing selected.
                try
                {
                    doc.Editor.SetImpliedSelection(new Autodesk.AutoCAD.DatabaseServices.ObjectId[0]);
                }
                catch (Exception un) when (!(un is OutOfMemoryException))
                {
                    Ui.Diagnostics.Log.Error("Clearing the selection of a double-click on a linked block", un);
                }

                // Only the first double-click of an armed period saves the value; later ones
                // before Restore would otherwise save the 0 set below.
                if (_savedDblClkEdit == null)
                {
                    _savedDblClkEdit = Application.GetSystemVariable(Variable);
                    // A value of 0 is not written to the marker. A failed Save only logs a
                    // warning, and the change goes ahead anyway.
                    if (Convert.ToInt32(_savedDblClkEdit, CultureInfo.InvariantCulture) != 0
                        && !_pending.Save(Variable, Convert.ToInt32(_savedDblClkEdit, CultureInfo.InvariantCulture), CurrentOwner()))
                        Ui.Diagnostics.Log.Warn("Could not record " + Variable + " before changing it; "
                                                + "it is still restored when the command starts.");
                    Application.SetSystemVariable(Variable, (short)0);
                }
                // Armed only after the variable has been changed, so the guard's timing starts
                // from the change.
                _guard.Arm(DateTime.UtcNow);
                QuietEcho();

                // The command events are hooked on the document that was active at the first
                // double-click of the armed period.
                if (_armedDoc == null)
                {
                    _armedDoc = doc;
                    doc.CommandWillStart += OnCommandWillStart;
                    doc.CommandEnded += OnCommandFinished;
                    doc.CommandCancelled += OnCommandFinished;
                    doc.CommandFailed += OnCommandFinished;
                }
                if (!_lockHooked)
                {
                    Application.DocumentManager.DocumentLockModeChanged += OnLockModeChanged;
                    _lockHooked = true;
                }
                if (!_idleHooked)
                {
                    Application.Idle += OnIdle;
                    _idleHooked = true;
                }

                // The pick point is turned from world coordinates into the current UCS, because
                // the macro's coordinates are read as typed input.
                var p = e.Location.TransformBy(doc.Editor.CurrentUserCoordinateSystem.Inverse());
                doc.SendStringToExecute(CommandText.EditAtMacro(p.X, p.Y), true, false, false);
            }
            catch (Exception ex)
            {
                Ui.Diagnostics.Log.Error("Double-click on a linked block", ex);
                // Any failure restores at once, so DBLCLKEDIT is not left at 0.
                Restore();
            }
        }

        private void OnCommandWillStart(object sender, Autodesk.AutoCAD.ApplicationServices.CommandEventArgs e)
        {
            try
            {
                // True when this starting command ends the armed state.
                if (_guard.CommandStarting(e.GlobalCommandName, DateTime.UtcNow))
                    Restore();
            }
            catch (Exception ex)
            {
                Ui.Diagnostics.Log.Error("Double-click restore (command start)", ex);
            }
        }

        private void OnCommandFinished(object sender, Autodesk.AutoCAD.ApplicationServices.CommandEventArgs e)
        {
            try
            {
                // This only informs the guard; the value is put back on a command start or at
                // idle.
                _guard.CommandFinished(e.GlobalCommandName, DateTime.UtcNow);
            }
            catch (Exception ex)
            {
                Ui.Diagnostics.Log.Error("Double-click restore (command end)", ex);
            }
        }

        // A command that locks the document after a double-click on a linked
        // block is vetoed whenever the guard says so; the edit commands handle
        // the double-click instead.
        private void OnLockModeChanged(object sender, Autodesk.AutoCAD.ApplicationServices.DocumentLockModeChangedEventArgs e)
        {
            try
            {
                if (!_guard.ShouldVeto(e.GlobalCommandName)) return;
                // Vetoing the lock change stops the command that follows the double-click.
                e.Veto();
                Ui.Diagnostics.Log.Warn(e.GlobalCommandName + " after a double-click on a linked block was "
                                        + "stopped; Edit Cell or Edit Notes handled the double-click.");
            }
            catch (Exception ex)
            {
                Ui.Diagnostics.Log.Error("Double-click Block Editor veto", ex);
            }
        }

        private void OnIdle(object sender, EventArgs e)
        {
            try
            {
                // The guard decides from the time elapsed and whether a command is running.
                if (_guard.IdleMayRestore(DateTime.UtcNow, CommandContext.IntVariable("CMDACTIVE") != 0))
                    Restore();
            }
            catch (Exception ex)
            {
                Ui.Diagnostics.Log.Error("Double-click restore", ex);
            }
        }

        /// <remarks>
        /// Lowers MENUECHO when the guard asks for it; the old value is kept until
        /// <see cref="Restore"/>.
        /// </remarks>
        private void QuietEcho()
        {
            // Only the first call of an armed period saves MENUECHO, and only when the guard asks
            // for quiet.
            if (_savedMenuEcho != null || !_guard.QuietEcho) return;
            try
            {
                _savedMenuEcho = Application.GetSystemVariable(MenuEcho);
                int current = Convert.ToInt32(_savedMenuEcho, CultureInfo.InvariantCulture);
                Application.SetSystemVariable(MenuEcho, (short)DoubleClickGuard.QuietMenuEcho(current));
            }
            catch (Exception ex) when (!(ex is OutOfMemoryException))
            {
                // Reset so that Restore does not write back a value after the change failed.
                _savedMenuEcho = null;
                Ui.Diagnostics.Log.Error("Quieting the menu echo for a double-click", ex);
            }
        }

        private void Restore()
        {
            // The guard is reset first, so its state ends even if a later step throws.
            _guard.Restored();

            if (_savedMenuEcho != null)
            {
                var saved = _savedMenuEcho;
                // Cleared before the write, so a failing write is not tried again.
                _savedMenuEcho = null;
                try { Application.SetSystemVariable(MenuEcho, saved); }
                catch (Exception ex) when (!(ex is OutOfMemoryException))
                {
                    Ui.Diagnostics.Log.Error("Restoring " + MenuEcho, ex);
                }
            }
            if (_lockHooked)
            {
                try { Application.DocumentManager.DocumentLockModeChanged -= OnLockModeChanged; }
                catch (Exception ex) when (!(ex is OutOfMemoryException))
                {
                    Ui.Diagnostics.Log.Error("Double-click unhook (lock mode)", ex);
                }
                _lockHooked = false;
            }

            if (_idleHooked)
            {
                Application.Idle -= OnIdle;
                _idleHooked = false;
            }

            // A document can go away without its CommandWillStart reaching us
            // (closed while the command was running), so its events are let go as
            // soon as the armed state ends instead of being left on whichever
            // document happens to be current next.
            if (_armedDoc != null)
            {
                try
                {
                    // A disposed document is skipped, and its handlers are not removed.
                    if (!_armedDoc.IsDisposed)
                    {
                        _armedDoc.CommandWillStart -= OnCommandWillStart;
                        _armedDoc.CommandEnded -= OnCommandFinished;
                        _armedDoc.CommandCancelled -= OnCommandFinished;
                        _armedDoc.CommandFailed -= OnCommandFinished;
                    }
                }
                catch (Exception ex) when (!(ex is OutOfMemoryException))
                {
                    Ui.Diagnostics.Log.Error("Double-click unhook", ex);
                }
                _armedDoc = null;
            }

            // Nothing to put back when this instance never changed DBLCLKEDIT.
            if (_savedDblClkEdit == null) return;
            var value = _savedDblClkEdit;
            // If the write fails, the marker is not cleared, so the next start can still recover
            // the value.
            _savedDblClkEdit = null;
            try
            {
                Application.SetSystemVariable(Variable, value);
                // Cleared only once the value is back.
                _pending.Clear();
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                Ui.Diagnostics.Log.Error("Restoring " + Variable, ex);
            }
        }

        /// <summary>
        /// Unhooks the double-click and puts back whatever is still changed.
        /// </summary>
        public void Dispose()
        {
            // The double-click is unhooked first, so no new arming can start while Restore runs.
            Application.BeginDoubleClick -= OnBeginDoubleClick;
            Restore();
        }
    }
}
