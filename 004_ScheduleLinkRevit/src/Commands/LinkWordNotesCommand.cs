/*
 * Links a Word document as notes. It first asks NotesService which targets exist and stops with a
 * popup when neither a sheet nor a view is available. It then shows the dialog with those choices
 * and passes the confirmed request to NotesService.Link. The outcome goes into one HostResult, and
 * the command succeeds only when a note was made.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using ScheduleLink.Revit.Linking;
using ScheduleLink.Ui.Hosting;
using ScheduleLink.Ui.Settings;
using ScheduleLink.Ui.Windows;

namespace ScheduleLink.Revit.Commands;

/// <summary>Links a .docx into the active sheet or a view's notes area.</summary>
[Transaction(TransactionMode.Manual)]
public sealed class LinkWordNotesCommand : CommandBase
{
    protected override string Name => "Link Word Notes";

    protected override Result Run(CommandContext context)
    {
        var choices = NotesService.Choices(context.UiDocument);
        if (!choices.SheetAvailable && !choices.ViewAvailable)
        {
            ThemedTaskDialog.Show(PopupTexts.OpenNotesViewFirst());
            return Result.Cancelled;
        }

        var window = new WordNotesWindow(context.Owner, UserSettings.Load(), choices);
        var shown = window.ShowDialog();
        if (shown != true || window.Request is null) return Result.Cancelled;

        var result = new HostResult();
        var note = new NotesService(context.Document)
            .Link(context.UiDocument, context.Owner, window.Request, result);
        context.Notice(result, "Linked", "set of Word notes", "sets of Word notes");
        return note is null ? Result.Cancelled : Result.Succeeded;
    }
}
