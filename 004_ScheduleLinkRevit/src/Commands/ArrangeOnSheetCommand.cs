using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using ScheduleLink.Revit.Checks;
using ScheduleLink.Ui.Hosting;
using ScheduleLink.Ui.Windows;

namespace ScheduleLink.Revit.Commands;

/// <summary>
/// Arrange on Sheet: places tables on sheets (see <see cref="ScheduleLink.Revit.Linking.ArrangeService"/>),
/// then offers to open each sheet it made.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class ArrangeOnSheetCommand : CommandBase
{
    protected override string Name => "Arrange on Sheet";

    protected override Result Run(CommandContext context)
    {
        var service = new ScheduleLink.Revit.Linking.ArrangeService(context.UiDocument, context.Owner);
        var result = service.Run();
        if (result is null) return Result.Cancelled;

        /* Each new sheet gets a button that opens it. */
        var actions = new List<NoticeAction>();
        var opener = ViewOpener.Current;
        var doc = context.Document;
        // Without an opener, the notice still shows but without buttons to open sheets.
        if (opener is not null)
            foreach (var (sheetId, number) in service.NewSheets)
            {
                // Locals are copied so each button's lambda captures its own sheet rather than a
                // shared variable.
                var id = sheetId; var num = number;
                actions.Add(new NoticeAction(ArrangeTexts.OpenSheetAction(number),
                    () => opener.Request(doc, id, num)));
            }

        context.Notice(result, "Arranged", "table", "tables", actions);
        return result.Succeeded > 0 ? Result.Succeeded : Result.Cancelled;
    }
}
