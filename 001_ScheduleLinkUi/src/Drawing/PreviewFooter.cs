/*
 * Builds the one-line footer text shown under a drawing preview: optional plan name, drawn size in
 * inches, and row and column counts.
 */
namespace ScheduleLink.Ui.Drawing;
using System;
using System.Globalization;
using System.Linq;
public static class PreviewFooter
{
public static string Text(DrawingPlan plan)
    {
        if (plan == null) throw new ArgumentNullException("plan");
        CultureInfo inv = CultureInfo.InvariantCulture;
        // Counts distinct source rows among texts outside note blocks, then adds one row per note
        // block. For example, texts on rows 0, 0 and 1 plus two note blocks give 4 rows.
        int rows = plan.Texts.Where(delegate(PlannedText t)
        {
            return !t.IsInNoteBlock;
        }).Select(delegate(PlannedText t)
        {
            return t.Source.Row;
        }).Distinct().Count()
                   + plan.NoteBlocks.Count;
        // Uses the plan's column list when it has entries; otherwise counts the distinct source
        // columns of all texts.
        int columns = plan.Columns.Count > 0
            ? plan.Columns.Count
            : plan.Texts.Select(delegate(PlannedText t)
            {
                return t.Source.Column;
            })
                .Distinct().Count();

        // The "0.##" format drops trailing zeros, so a width of 10.5 and a height of 7.25 give
        // drawn size 10.5" x 7.25".
        string drawn = string.Format(
            inv, "drawn size {0:0.##}\" x {1:0.##}\"",
            plan.Width, plan.Height);

        string count = string.Format(
            inv, "{0} row{1} x {2} column{3}",
            rows, rows == 1 ? "" : "s", columns, columns == 1 ? "" : "s");

        if (!string.IsNullOrWhiteSpace(plan.Name))
        {
return plan.Name + "    " + drawn + "    " + count;
        }

        return drawn + "    " + count;
    }
}
