using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ScheduleLink.Ui.Hosting;

// What a drag out of File Explorer onto the arrange dialog may bring. Only workbooks can be linked.
public static class ArrangeDrop
{
    // The workbook formats that can be linked; an old .xls must be saved as .xlsx.
    public static IReadOnlyList<string> ExcelFiles(IEnumerable<string?>? paths) =>
        (paths ?? Enumerable.Empty<string?>()).Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p!)
            .Where(p => string.Equals(Path.GetExtension(p), ".xlsx", StringComparison.OrdinalIgnoreCase)
                     || string.Equals(Path.GetExtension(p), ".xlsm", StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    // The line the dialog shows when a drop brings nothing it can link; null when it brings a workbook.
    public static string? Refusal(IEnumerable<string?>? paths)
    {
        List<string> given = (paths ?? Enumerable.Empty<string?>()).ToList();
        // Any linkable workbook in the drop means no refusal, even if other files came with it.
        if (ExcelFiles(given).Count > 0)
        {
            return null;
        }
        return
            given.Any(p => string.Equals(Path.GetExtension(p), ".xls", StringComparison.OrdinalIgnoreCase))
                ? "An old .xls workbook cannot be linked. Open it in Excel, save it as .xlsx, then drop it here."
            : WordDrop.WordFiles(given).Count > 0
                ? "That is a Word document. Use Link Word Notes to link notes; this window takes Excel workbooks (.xlsx or .xlsm)."
                : "Only Excel workbooks (.xlsx or .xlsm) can be dropped here to link them.";
    }

    // The hint that workbooks can be dropped onto the window.
    public const string Hint = "Drop Excel files from File Explorer onto this window to link them and add them here.";
}
