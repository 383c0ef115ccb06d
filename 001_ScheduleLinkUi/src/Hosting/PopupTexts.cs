namespace ScheduleLink.Ui.Hosting
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;

    // ----------------------------------------- popup wording all in one place (behaviour U-06)

    // Button ids and the not-licensed message are AddIn behaviour: file names that never reach a user's
    // screen carry no typography rule, so they stay out here. Headings, text lines and button labels
    // are PopupMessage.Voice's job, and sit here only while their title is still configuration
    // - T-1 and the shared strings in BehaviourMessages carry the rest (engine-and-panel.md).
    public static class PopupTexts
    {
        public const string GoId = "Go";
        public const string CancelId = "Cancel";
        public const string PrintHeading = "Linked schedules may be out of date";
        public const string PrintWarningSetting = "Warn before printing, plotting or exporting when a linked file changed";


        public const string NewSheetId = "NewSheet";
        public const string StopHereId = "Stop";

        public const string LicenseActionId = "Do";
        public const string KeepId = "Keep";

        public const string OpenId = "Open";

        /// <summary>Relink one link and link the others to files with the same name.</summary>
        public const string RelinkAllId = "RelinkAll";

        /// <summary>Relink only the link that was asked to.</summary>
        public const string RelinkOneId = "RelinkOne";

        public const string UnlinkId = "Unlink";

        /// <summary>The "Log:" line a failure popup gets when this session has one.</summary>
        public static string LogLine(string logFile)
            => string.IsNullOrWhiteSpace(logFile) ? string.Empty : "Log: " + logFile;

        /// <summary>
        /// Returns whichever part is non-blank, or both on separate lines; two blanks give an empty
        /// string, never null.
        /// </summary>
        private static string Join(string first, string second)
            => string.IsNullOrWhiteSpace(first) ? second ?? string.Empty : string.IsNullOrWhiteSpace(second) ? first : first + Environment.NewLine + second;

        /// <summary>
        /// An unexpected command failure, shown from a Host.Run catch (not-done-yet.md). This is the one
        /// place that failure wording is written (message-style.md).
        /// When <paramref name="logFile"/> names this session's log, the popup ends with a "Log:" line
        /// (message-style.md) so the person who sends support email attaches the right file.
        /// </summary>
        public static PopupMessage Unexpected(string command, string error, string logFile)
            => PopupMessage.Ok(PopupKind.Error, command + " stopped", "An unexpected problem stopped " + command + ". If it happens again, send the log named below to support@velvifen.example.", Join(error, LogLine(logFile)));

        /// <summary>A window that did not open (Column Width's drafting view), shown from a Host.Run catch.</summary>
        public static PopupMessage WindowDidNotOpen(string window, string error, string logFile)
            => PopupMessage.Ok(PopupKind.Error, window + " did not open", "Try again. If it happens again, send the log named below to support@velvifen.example.", Join(error, LogLine(logFile)));

        /// <summary>
        /// The edit-barrier's popup (message-style.md, ux-behaviour.md): a Schedule Link is never
        /// droppable, Excel or Word is closed, or the license has run out for this computer, so whatever
        /// it was would do cannot be done and the value in the drawing is back where it was. R1 wrote
        /// this message six times, twice with "changes" instead of "value" (copy T-06).
        /// </summary>
        public static PopupMessage EditNotLicensed(string reason)
            => PopupMessage.Ok(PopupKind.Warning, "Schedule Link needs a license", (string.IsNullOrWhiteSpace(reason) ? "Schedule Link is not licensed on this computer." : reason.Trim()) + "\n\nThe change you made in the drawing will be put back.", null);


        /// <summary>The print/plot/export re-import check (project-models.md the flow, ux-behaviour.md), one command for both hosts.</summary>
        public static PopupMessage PrintCheck(string body)
            => new PopupMessage(PopupKind.Warning, PrintHeading, body, null);

        /// <summary>How to turn the print/plot/export warning off, through the setting in Settings.</summary>
        public static string PrintWarningOffHint => "To turn this warning off for good, open Settings on the Schedule Link tab and untick \"Warn before printing, plotting or exporting when a linked file changed\".";

        /// <summary>
        /// The print/export popup's text (ux-behaviour.md, the print/export check and the flow in
        /// project-models.md): a sentence first, then what each linked schedule says, then the one
        /// action that clears it - the command itself while the files are readable, otherwise Manage
        /// files.
        /// </summary>
        public static string PrintCheckBody(IReadOnlyList<LinkCheck> problems, string manage)
        {
            var lines = new List<string>();
            // At most ten files are listed, then one "...and N more" line, so 13 problems give 10
            // lines plus "...and 3 more".
            for (int i = 0; i < problems.Count && i < 10; i++)
            {
                LinkCheck problem = problems[i];
                // A null path gives an empty file name, and the bracketed file part is then left
                // out.
                string file = Path.GetFileName(problem.Record.Link.FullPath ?? string.Empty);
                lines.Add("  " + problem.Record.Name + (file.Length > 0 ? " (" + file + ")" : string.Empty) + ": " + LinkCheck.Describe(problem.State).ToLowerInvariant());
            }

            if (problems.Count > 10)
            {
                lines.Add("  ...and " + (problems.Count - 10).ToString(CultureInfo.InvariantCulture) + " more");
            }

            return "These linked schedules are out of date:\n" + string.Join("\n", lines)
                + "\n\nTo update them, stop and reload, or use " + manage + " for a missing file.";
        }


        /// <summary>
        /// The open/switch-back check (message-style.md, the flow in project-models.md, the arrival behaviour in
        /// ux-behaviour.md's teardown-and-reattach section). The license-status line rides along while the
        /// license is not valid; the command reads it.
        /// </summary>
        public static PopupMessage OpenCheck(string documentName, string body)
            => new PopupMessage(PopupKind.Question, "Linked schedules changed in " + documentName, body, null);

        /// <summary>Schedule reload could not find some files (PopupWindow; the telling byte-equal to the old WPF window).</summary>
        public static PopupMessage MissingFiles(string documentName, string body)
            => new PopupMessage(PopupKind.Warning, "Linked files not found for " + documentName, body, null);

        public static PopupMessage AreaFull(int count, string sheetWord, string sheetName, string sameAs, IReadOnlyList<string> reasons = null)
        {
            var message = new PopupMessage(
                PopupKind.Question,
                (count == 1 ? "1 table does not fit" : count.ToString() + " tables do not fit"),
                (count == 1 ? "It does" : "They do") + " not fit on " + sheetWord + " " + sheetName
                    + ReasonLines(reasons) + "Schedule Link can continue on a new " + sheetWord + " with the same " + sameAs + ". "
                    + "If you stop here, tables that did not fit stay where they were and new ones are not placed.",
                null);

            return message
                .Button(NewSheetId, "Continue on a new " + sheetWord, PopupRole.Recommended)
                .Button(StopHereId, "Stop here", PopupRole.Normal)
                .Cancel(StopHereId);
        }

        private static string ReasonLines(IReadOnlyList<string> reasons)
        {
            if (reasons == null || reasons.Count == 0)
            {
                // The full stop closing the "does not fit" sentence lives here, so both shapes
                // read correctly.
                return ". ";
            }

            var lines = new List<string>();
            // At most ten reasons, then "...and N more", in the same way as PrintCheckBody.
            for (int i = 0; i < reasons.Count && i < 10; i++)
            {
                lines.Add("- " + reasons[i]);
            }

            if (reasons.Count > 10)
            {
                lines.Add("- ...and " + (reasons.Count - 10).ToString(CultureInfo.InvariantCulture) + " more");
            }

            return ":\n" + string.Join("\n", lines) + "\n\n";
        }

        public static PopupMessage NarrowColumn(string question)
        {
            var message = new PopupMessage(PopupKind.Question, "Set a narrower column than its longest word?", question, null);
            return message
                .Button(GoId, "Set narrower width", PopupRole.Recommended)
                .Button(CancelId, CancelId, PopupRole.Normal)
                .Cancel(CancelId);
        }

        public static PopupMessage RetryWrite(string problemTitle, string problemMessage)
        {
            var message = new PopupMessage(PopupKind.Warning, problemTitle, problemMessage + "\n\nFix that, then choose Retry.", null);
            return message
                .Button(GoId, "Retry", PopupRole.Recommended)
                .Button(CancelId, CancelId, PopupRole.Normal)
                .Cancel(CancelId);
        }

        public static PopupMessage RemoveLicense(string folder)
        {
            // Remove is Destructive, so Enter and the coral fill go to Keep license and Esc keeps
            // it too.
            var message = new PopupMessage(PopupKind.Question, "Remove the license file from this computer?", "Schedule Link stops accepting it here. A copy is kept as ScheduleLink.lic.bak in the folder below.", folder);
            return message
                .Button(LicenseActionId, "Remove license", PopupRole.Destructive)
                .Button(KeepId, "Keep license", PopupRole.Normal)
                .Cancel(KeepId);
        }

        public static PopupMessage MoveLicense(string product, string host)
        {
            // Each of the three license actions has a Destructive action and a Keep button set as
            // Cancel, so the default never makes the change.
            var message = new PopupMessage(PopupKind.Question, "Move this license to another computer?", product + " tells " + host + " to release this computer, then removes the license from it. Then enter the same license key on the other computer. Each user can move a license 2 times in 12 months.", null);
            return message
                .Button(LicenseActionId, "Move license", PopupRole.Destructive)
                .Button(KeepId, "Keep it here", PopupRole.Normal)
                .Cancel(KeepId);
        }

        public static PopupMessage ConvertToOffline(string product, string host, string supportEmail)
        {
            var message = new PopupMessage(PopupKind.Question, "Switch to an offline license?", product + " asks " + host + " for a license file for this computer that never needs a check-in, and installs it. Your current license file is kept as ScheduleLink.lic.bak. An offline license file stays on this computer: to move it to another computer later, email " + supportEmail + ".", null);
            return message
                .Button(LicenseActionId, "Switch to offline", PopupRole.Destructive)
                .Button(KeepId, "Keep online license", PopupRole.Normal)
                .Cancel(KeepId);
        }

        /// <summary>
        /// A licensing action that failed (message-style.md, behaviour U-21). The message says what was
        /// being done and what happened next: "stopped" would leave the person unsure whether anything
        /// changed, and nothing changed in this case - the license on the computer is as it was.
        /// </summary>
        public static PopupMessage ActionFailed(string action, string error, string logFile)
            => PopupMessage.Ok(PopupKind.Error, action + " did not work", "Nothing more was done. Try again, or send the log named below to support@velvifen.example.", Join(error, LogLine(logFile)));

        public static PopupMessage FolderNotFound(string folder)
            => PopupMessage.Ok(PopupKind.Warning, "Folder not found", "The folder of this link does not exist. Use Relink to point the link at its file.", folder);

        public static PopupMessage FilesSkipped(int count, string names)
            => PopupMessage.Ok(
                PopupKind.Warning,
                count == 1 ? "1 file not found" : count.ToString() + " files not found",
                (count == 1 ? "It is" : "They are") + " skipped in this reload. Use Relink to point each one at the right file.",
                names);

        /// <summary>The "Refresh one...?" error (message-style.md): one popup that owns the word and the file.</summary>
        public static PopupMessage FileNotFound(bool word, string path)
            => PopupMessage.Ok(
                PopupKind.Warning,
                word ? "Document not found" : "Workbook not found",
                "The file of this link does not exist. Use Relink to point the link at its file.",
                path);

        /// <summary>
        /// Drafting view / other-project fallback (ux-behaviour.md): the file is not where the link says but
        /// does exist at that path - Open anyway reads it, Cancel steps away without changing anything.
        /// </summary>
        public static PopupMessage OpenAtOriginalPath(string path)
        {
            var message = new PopupMessage(PopupKind.Question,
                "Open the file at its original path?",
                "The file is missing from this project's folder, but it exists at the path below. It may belong to another project.", path);
            return message
                .Button(OpenId, "Open it", PopupRole.Recommended)
                .Button(CancelId, CancelId, PopupRole.Normal)
                .Cancel(CancelId);
        }

        /// <summary>
        /// The relink application step (project-models.md table, message-style.md: one reversible question
        /// decided once for the other matches). <paramref name="body"/> arrives ready: how many, that each
        /// keeps its sheet and position, that the String Old/New values carry over.
        /// </summary>
        public static PopupMessage RelinkOthers(int others, string body)
        {
            var message = new PopupMessage(PopupKind.Question,
                others == 1 ? "Relink 1 other link too?" : "Relink " + others + " other links too?",
                body, null);
            return message
                .Button(RelinkAllId, others == 1 ? "Relink it too" : "Relink them too", PopupRole.Recommended)
                .Button(RelinkOneId, "Only this one", PopupRole.Normal)
                .Cancel(RelinkOneId);
        }

        /// <summary>The product named in the running host's name, for wording spans (message-style.md).</summary>
        public static string HostWord(string hostName)
        {
            string host = hostName ?? string.Empty;
            // Revit is checked first, so a name that contains both words gives Revit; no match
            // gives null, and callers then use both names.
            return host.IndexOf("Revit", StringComparison.OrdinalIgnoreCase) >= 0 ? "Revit"
                : host.IndexOf("AutoCAD", StringComparison.OrdinalIgnoreCase) >= 0 ? "AutoCAD" : null;
        }

        /// <summary>The unlink question, asked once for a list (message-style.md: a sentence, then consequences).</summary>
        public static PopupMessage Unlink(int count, string name, string host = null)
        {
            var message = new PopupMessage(PopupKind.Question,
                count == 1 ? "Unlink \"" + name + "\"?" : "Unlink " + count + " links?",
                "What was drawn stays, but it no longer updates from Excel or Word. "
                    + "Schedule Link cannot undo this; use Undo in " + (host ?? "Revit or AutoCAD") + ".", null);
            return message
                .Button(UnlinkId, UnlinkId, PopupRole.Recommended)
                .Button(KeepId, count == 1 ? "Keep link" : "Keep links", PopupRole.Normal)
                .Cancel(KeepId);
        }

        public static PopupMessage GapNotUnderstood()
            => PopupMessage.Ok(PopupKind.Warning, "Gap not understood", "Enter the gap in inches, for example 0.5 or 1/2. It can be 0 to 12 inches.", null);

        public static PopupMessage OpenProjectFirst()
            => PopupMessage.Ok(PopupKind.Information, "Open a project first", "Schedule Link works in an open project model. Open one, then run the command again.", null);

        public static PopupMessage NotInFamilyEditor()
            => PopupMessage.Ok(PopupKind.Information, "Not available in the Family Editor", "Schedule Link works in project models. Open a project, then run the command again.", null);

        public static PopupMessage ReadOnlyModel()
            => PopupMessage.Ok(PopupKind.Information, "This model is read-only", "It is open read-only, so linked schedules cannot be changed.", null);

        public static PopupMessage NothingToReload()
            => PopupMessage.Ok(PopupKind.Information, "Nothing to reload here", "Select a linked schedule (a table drawn on a sheet, its viewport or its view) or linked Word notes, or open a linked view or a sheet that has linked schedules or notes. Use Reload All to reload every link.", null);

        public static PopupMessage NoLinks()
            => PopupMessage.Ok(PopupKind.Information, "No links in this model", "This model has no linked schedules or Word notes.", null);

        public static PopupMessage OpenNotesViewFirst()
            => PopupMessage.Ok(PopupKind.Information, "Open the sheet or view first", "Open the sheet (or the plan, section or drafting view) the notes go on, then run the command again.", null);

        public static PopupMessage OpenSheetFirst()
            => PopupMessage.Ok(PopupKind.Information, "Open the sheet first", "Open the sheet to arrange, then run Arrange on Sheet again.", null);

        public static PopupMessage NothingToArrange()
            => PopupMessage.Ok(PopupKind.Information, "Nothing to arrange", "There are no linked schedules on this sheet or waiting to be placed, and no linked Word notes on this sheet.", null);

        public static PopupMessage OpenDraftingViewFirst()
            => PopupMessage.Ok(PopupKind.Information, "Open the schedule's sheet or drafting view first", "Open the sheet the schedule is drawn on, or double-click its drafting view in the Project Browser, then run Column Width.", null);

        public static PopupMessage NothingUnderClick(string text)
            => PopupMessage.Ok(PopupKind.Information, "No value under that click", text, null);

        public static PopupMessage NothingToPick()
            => PopupMessage.Ok(PopupKind.Information, "Nothing can be picked in this view", "Open the schedule's drafting view, or the sheet or view that holds the Word notes.", null);

        public static PopupMessage NotLinked()
            => PopupMessage.Ok(PopupKind.Information, "Not part of a link", "That is not part of a linked schedule or linked Word notes. It may have been unlinked, or copied by hand.", null);

        /// <summary>Undo and Redo move tables the drawn record still holds; another project is closed (undo.md).</summary>
        public static PopupMessage SwitchToDocument(string title)
            => PopupMessage.Ok(PopupKind.Information, $"Switch to {title} first", "Then use Reload All to update its schedules.", null);

        public static PopupMessage SeveralDirectEdits(int count, string names)
            => new PopupMessage(
                PopupKind.Question,
                count + " linked values were changed at once",
                "Linked schedules and notes (" + names
                    + ") are redrawn from Excel and Word, so changes made in the drawing are lost at the next Reload. "
                    + "Change one value at a time to send it to Excel or Word with Edit Cell, Edit Notes or Column Width.",
                null);

        public static PopupMessage KeepOuts(int count)
            => new PopupMessage(
                PopupKind.Question,
                count == 0 ? "Any keep-out areas?" : count + " keep-out area" + (count == 1 ? string.Empty : "s") + " so far",
                "Keep-out areas stay clear (for example a key plan or stamp area). Press Enter to check the arrangement (nothing changes yet), or Esc to cancel.", null);

        /// <summary>
        /// A linked file missing from this project's folder that exists at its original path, asked
        /// during a reload: use it or skip it, for this link or for every other link in the reload.
        /// </summary>
        public static PopupMessage OriginalPath(string fileWord, string folderWord, string name, string path, string useId, string useAllId, string skipId, string skipAllId)
        {
            var message = new PopupMessage(PopupKind.Question,
                "Use the " + fileWord + " at its original location?",
                "The " + fileWord + " for " + name + " is not in this " + folderWord + " folder, but it exists at the original path below. "
                    + "That file may belong to another project (for example if this project folder was copied).\n\nUse all and Skip all answer for every other link in this reload.",
                path);
            // Skip is both Recommended and Cancel, so Enter and Esc both skip and an older file is
            // used only on a clear choice.
            return message
                .Button(useId, "Use it", PopupRole.Normal)
                .Button(useAllId, "Use all", PopupRole.Normal)
                .Button(skipId, "Skip", PopupRole.Recommended)
                .Button(skipAllId, "Skip all", PopupRole.Normal)
                .Cancel(skipId);
        }
    }
}
