using System.Collections.Generic;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ScheduleLink.Revit.Checks;
using ScheduleLink.Revit.Linking;
using ScheduleLink.Ui.Diagnostics;
using ScheduleLink.Ui.Hosting;
using ScheduleLink.Ui.Settings;
using ScheduleLink.Ui.Windows;

namespace ScheduleLink.Revit.Commands;

/// <summary>
/// Manual mode lets the arrangement service open and commit its own transactions, so the whole
/// arrangement can be one undo step.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class QuickArrangeCommand : CommandBase
{
    protected override string Name => "Quick Arrange";

    protected override Result Run(CommandContext context)
    {
        //The area's arrangement rule, with the last-used settings, no windows. Cancel or no stored area -> nothing happens.
        var arrange = new ArrangeService(context.UiDocument, context.Owner);
        var outcome = arrange.RunQuick();
        if (outcome == null)
        {
            // A null outcome means the user cancelled or no area is stored; nothing was changed.
            return Result.Cancelled;
        }
        //Each sheet this run added keeps its number: buttons in the notice open it.
        var actions = new List<NoticeAction>();
        var opener = ViewOpener.Current;
        var document = context.Document;
        if (opener != null)
        {
            // Open-sheet buttons are offered only when a view opener exists; without one the
            // notice still appears, just without actions.
            foreach (var (id, number) in arrange.NewSheets)
            {
                actions.Add(new NoticeAction(ArrangeTexts.OpenSheetAction(number), () => opener.Request(document, id, number)));
            }
        }
        context.Notice(outcome, "Arranged", "table", "tables", actions);
        // A run that arranged no table reports Cancelled even though the notice was shown.
        return outcome.Succeeded > 0 ? Result.Succeeded : Result.Cancelled;
    }
}
