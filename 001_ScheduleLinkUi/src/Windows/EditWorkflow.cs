using ScheduleLink.Core.Excel;
using ScheduleLink.Core.Layout;
using ScheduleLink.Ui.Editing;
using ScheduleLink.Ui.Hosting;
using ScheduleLink.Ui.Links;

namespace ScheduleLink.Ui.Windows;

/// <summary>
/// The common path every host's Edit commands run through: check the
/// record's own workbook, let the editor window check each change as it is
/// typed, write only after the final confirmation, then redraw and report.
///
/// Every problem names what happened and is shown in a popup.  Every
/// refusal is written to the log as well, so the log can be read without
/// what was on screen.
/// </summary>
public static class EditWorkflow
{
    /// <summary>
    /// Edit one value: a cell, or a notes block as a whole (its Notes
    /// popup passes that cell's reference).
    /// </summary>
    public static EditEnd EditValue(
        EditHost host, LinkRecord record, string cell, string? typed, TypedNotes? typedNotes = null) => Guard(host, "Edit", () =>
    {
        // A reference that does not parse is refused before the record's workbook is opened or
        // checked.
        if (!CellReference.TryParse(cell, out CellReference reference))
        {
            return Refuse(host, "Edit Cell",
                new EditProblem("That is not a schedule value",
                    "Pick a value in the table, or the notes under it."));
        }

        // The source is checked before anything is drawn, so a missing or moved workbook is
        // refused with its own problem rather than a layout error.
        EditSourceCheck check = EditSource.Check(record, host.DocumentPath);
        if (!check.Ok)
        {
            return Refuse(host, "Edit Cell", check.Problem!);
        }

        // The drawing is rebuilt from the source here, not taken from what is on screen, so the
        // notes test below sees the workbook as it is now.
        SourceDrawing? drawing = SourceDrawing.Build(check, out EditProblem? now);
        if (drawing is null)
        {
            return Refuse(host, "Edit Cell", now!);
        }

        // A notes cell opens the whole notes block instead of a single cell editor; the typed cell
        // text is not used on that path.
        return drawing.IsNotesBlock(cell)
            ? NotesExcel(host, check, reference, typedNotes)
            : Cell(host, check, reference, typed);
    });

    /// <summary>
    /// Edit the notes of a linked schedule as described by its source.
    /// </summary>
    public static EditEnd EditWordNotes(
        EditHost host, LinkRecord record, TypedNotes? typedNotes = null) => Guard(host, "Edit Notes", () =>
    {
        EditSourceCheck check = EditSource.Check(record, host.DocumentPath);
        if (!check.Ok)
        {
            return Refuse(host, "Edit Notes", check.Problem!);
        }

        NotesEditInfo? info = NotesEdits.DescribeWord(check, out EditProblem? problem);
        if (info is null)
        {
            return Refuse(host, "Edit Notes", problem!);
        }

        return Notes(host, check.Record, info, typedNotes);
    });

    /// <summary>
    /// Change the width of the column whose divider was dragged.  A width
    /// that cannot hold its longest word is asked about first.  A redraw
    /// that cannot finish afterwards is reported with a Reload hint - as
    /// for every edit.
    /// </summary>
    public static EditEnd ColumnWidth(
        EditHost host, LinkRecord record, double borderX, double newX) => Guard(host, "Column Width", () =>
    {
        EditSourceCheck check = EditSource.Check(record, host.DocumentPath);
        if (!check.Ok)
        {
            return Refuse(host, "Column Width", check.Problem!);
        }

        SourceDrawing? drawing = SourceDrawing.Build(check, out EditProblem? now);
        if (drawing is null)
        {
            return Refuse(host, "Column Width", now!);
        }

        ColumnWidthProposal? proposal = ColumnWidthPlanner.Plan(drawing.Sheet, drawing.Layout,
            drawing.Plan, record.Options, borderX, newX, out EditProblem? problem);
        if (proposal is null)
        {
            return Refuse(host, "Column Width", problem!);
        }

        // Only a width narrower than the longest word is asked about; any answer but Go cancels
        // with nothing written.
        if (proposal.NarrowerThanLongestWord && host.Ask(PopupTexts.NarrowColumn(proposal.Question)) != "Go")
        {
            return EditEnd.Cancelled;
        }

        // Retry a write that can be retried for as long as the user says Go.
        EditOutcome outcome;
        // Each pass writes the whole proposal again; the loop ends on success, on a problem that
        // cannot be retried, or when the user declines.
        for (;;)
        {
            outcome = ColumnWidthPlanner.Write(record, check.Path, drawing.Sheet.Name, proposal);
            if (outcome.Ok)
            {
                break;
            }

            EditProblem? broken = outcome.Problem;
            // A problem that cannot be retried is refused at once without asking.
            if (!broken!.CanRetry || host.Ask(PopupTexts.RetryWrite(broken.Title, broken.Message)) != "Go")
            {
                return Refuse(host, "Column Width", broken);
            }
        }

        return Finish(host, "Column Width", outcome, record.Name);
    });

    /// <summary>A refusal, named in the popup itself.</summary>
    public static EditEnd Refuse(EditHost host, string action, EditProblem problem)
    {
        // The log line comes first, so a refusal is recorded even when the popup or command line
        // fails.
        Diagnostics.Log.Warn($"{action}: {problem}");
        Echo(host, $"{action}: {problem.Title}. {problem.Message}");
        string? location = problem.OpenPath;
        // An Open button is offered only when the problem names a path to open.
        NoticeAction[]? actions = location is null
            ? null
            : [new NoticeAction(problem.OpenLabel, () => WebLinks.Open(location))];
        ResultNotice.Show(
            host.Owner,
            action + ": " + problem.Title,
            [problem.Message],
            NoticeKind.Error, actions: actions);
        return EditEnd.Refused;
    }

    // --- The two ways a value is written ---------------------------------

    private static EditEnd Cell(EditHost host, EditSourceCheck check, CellReference reference,
                                string? typed)
    {
        CellEditInfo? info = CellEdits.Describe(check, reference, out EditProblem? problem);
        if (info is null)
        {
            return Refuse(host, "Edit Cell", problem!);
        }

        LinkRecord record = check.Record;
        // The window writes through the callback on its final confirmation; this method only reads
        // the outcome afterwards.
        var window = new EditCellWindow(host.Owner, info,
            current: typed ?? info.CurrentText,
            typed is not null,
            newState => CellEdits.Write(record, info, newState));

        bool? accepted = host.ShowModal(window);
        // Closing without a write leaves Outcome null, and that counts as a cancel even when the
        // dialog result is true.
        if (accepted is not true || window.Outcome is null)
        {
            return EditEnd.Cancelled;
        }

        // The formula note is added only when the drawn range has formulas, since only those
        // values stay stale until Excel recalculates them.
        return Finish(host, "Edit Cell", window.Outcome, record.Name,
            note: info.DrawnRangeHasFormulas
                ? "Values calculated by formulas update after the workbook is opened and saved in Excel (Excel stores their results); then Reload."
                : null);
    }

    private static EditEnd NotesExcel(EditHost host, EditSourceCheck check,
                                      CellReference sourceCell, TypedNotes? typed)
    {
        NotesEditInfo? info = NotesEdits.DescribeExcel(check, sourceCell, out EditProblem? problem);
        if (info is null)
        {
            return Refuse(host, "Edit Notes", problem!);
        }

        return Notes(host, check.Record, info, typed);
    }

    private static EditEnd Notes(EditHost host, LinkRecord record, NotesEditInfo info, TypedNotes? typed)
    {
        // Without typed text the window opens on the notes as they are in the source.
        IReadOnlyList<string> shown = info.Lines;
        string? note = null;
        if (typed is not null)
        {
            // A full rewrite sent as the Notes popup's content: map every
            // change onto its drawn line, and put that change in the popup.
            NotesProposal proposal = DirectEditText.Propose(info.Lines, typed.Drawn, typed.Typed,
                                                            info.LinesAboveNotes);
            shown = proposal.Lines;
            var notes = new List<string>
            {
                proposal.Exact
                    ? "Your typing in the drawing is shown below. Write sends it to "
                        + $"{info.Program}; Cancel puts the drawing back as it was."
                    : "Your typing could not be matched line for line (a note in "
                        + $"{info.Program} spans several rows), so the notes are shown as "
                        + $"they are in {info.Program}. Make the change again below, or "
                        + "Cancel to put the drawing back.",
            };
            if (proposal.LeadingChanged)
            {
                notes.Add("The heading and lines above note 1 are only changed in "
                    + $"{info.Program}; that part of your typing is not used.");
            }

            // All notes are joined into one paragraph for the window.
            note = string.Join(" ", notes);
        }

        var window = new EditNotesWindow(host.Owner, info, shown, note,
            (lines, renumber) => NotesEdits.Write(record, info, lines, renumber));

        bool? accepted = host.ShowModal(window);
        if (accepted is not true || window.Outcome is null)
        {
            return EditEnd.Cancelled;
        }

        return Finish(host, "Edit Notes", window.Outcome, record.Name,
            note: info.SheetHasFormulas
                ? "Values calculated by formulas update after the workbook is opened and saved in Excel (Excel stores their results); then Reload."
                : null);
    }

    /// <summary>
    /// After the final confirmation: redraw from the saved file, and say
    /// what changed together with the undo and backup notes.
    /// </summary>
    private static EditEnd Finish(EditHost host, string action, EditOutcome outcome,
                                  string name, string? note = null)
    {
        // A write that changed nothing skips the reload and backup notes and is reported as a
        // success.
        if (!outcome.Written)
        {
            Echo(host, outcome.Summary);
            ResultNotice.Show(host.Owner, outcome.Summary, null, NoticeKind.Success);
            return EditEnd.Unchanged;
        }

        // The backup path is logged before the reload, so it is kept even if the redraw then
        // throws.
        Diagnostics.Log.Info($"{action}: {outcome.Summary} Backup: {outcome.BackupPath}");

        HostResult reload;
        try
        {
            // The file is already written, so a reload failure is turned into a reported problem
            // instead of reaching Guard, which would report the whole edit as stopped.
            reload = host.Reload();
        }
        catch (Exception exception)
        {
            Diagnostics.Log.Error(action + " reload", exception);
            reload = new HostResult();
            reload.Problem("Redraw failed: " + exception.Message);
        }

        var lines = new List<string>();
        if (outcome.Change is not null)
        {
            lines.Add(outcome.Change);
        }

        if (note is not null)
        {
            lines.Add(note);
        }

        if (outcome.BackupLine is not null)
        {
            lines.Add(outcome.BackupLine);
        }

        var actions = new List<NoticeAction>();
        string? backup = outcome.BackupPath;
        if (backup is not null)
        {
            // The undo warning goes with the backup, because host undo does not restore the
            // workbook.
            lines.Add(EditMessages.UndoDoesNotRevertIn(host.HostWord));
            actions.Add(new NoticeAction("Open backup folder", () => WebLinks.OpenFolder(backup!)));
        }

        // A reload counts as a success only when it reports no problem and redrew at least one
        // schedule.
        if (reload.Ok && reload.Succeeded > 0)
        {
            // The first line says whether the schedule was redrawn, placed above the change and
            // backup lines.
            lines.Insert(0, $"{name} was redrawn from the file.");
            Echo(host, outcome.Summary, lines);
            ResultNotice.Show(host.Owner, outcome.Summary, lines, NoticeKind.Success, actions: actions);
        }
        else
        {
            lines.Insert(0, $"The file was changed, but {name} could not be redrawn yet. "
                + "Use Reload once the problem below is fixed.");
            lines.AddRange(reload.Problems);
            foreach (string problem in reload.Problems)
            {
                Diagnostics.Log.Warn(action + " reload: " + problem);
            }

            Echo(host, outcome.Summary, lines);
            ResultNotice.Show(host.Owner, outcome.Summary, lines, NoticeKind.Warning,
                              actions: actions);
        }

        // The result is Written even when the redraw failed, because the workbook did change.
        return EditEnd.Written;
    }

    private static void Echo(EditHost host, string summary,
                             IEnumerable<string>? lines = null)
    {
        if (host.Say is null)
        {
            return;
        }

        // A failing command line is only logged, so it never hides the popup or changes the
        // result.
        try
        {
            host.Say("Schedule Link: " + summary);
            foreach (string line in lines ?? [])
            {
                host.Say("  " + line);
            }
        }
        catch (Exception exception)
        {
            Diagnostics.Log.Error("Writing the edit result to the command line", exception);
        }
    }

    /// <summary>One place that turns a crash into a popup, per host.</summary>
    private static EditEnd Guard(EditHost host, string action, Func<EditEnd> run)
    {
        // Guard wraps each public entry point, so any exception ends as Refused with a popup
        // naming the log file.
        try
        {
            return run();
        }
        catch (Exception exception)
        {
            Diagnostics.Log.Error(action, exception);
            ResultNotice.Show(
                host.Owner,
                action + " stopped because of an unexpected problem",
                [exception.Message, "Details were written to " + Diagnostics.Log.CurrentFile],
                NoticeKind.Error);
            return EditEnd.Refused;
        }
    }
}

/// <summary>
/// The notes the editor window put in the grid, as separate paragraphs: the
/// drawn text's own lines, and what the typist left behind.
/// </summary>
public sealed class TypedNotes
{
    /// <summary>Throws ArgumentNullException when <paramref name="drawn"/> or
    /// <paramref name="typed"/> is null.</summary>
    public TypedNotes(IReadOnlyList<string> drawn, IReadOnlyList<string> typed)
    {
        // Both lists are required; an empty list is accepted, null is not.
        Drawn = drawn ?? throw new ArgumentNullException(nameof(drawn));
        Typed = typed ?? throw new ArgumentNullException(nameof(typed));
    }

    /// <summary>Both texts, split the same way the grid and the drawing count them.</summary>
    public static TypedNotes FromText(string before, string after) =>
        new(DirectEditText.Paragraphs(before), DirectEditText.Paragraphs(after));

    /// <summary>The drawn text, one entry per line the schedule shows.</summary>
    public IReadOnlyList<string> Drawn { get; }

    /// <summary>What the typist left in the notes as paragraphs.</summary>
    public IReadOnlyList<string> Typed { get; }
}
