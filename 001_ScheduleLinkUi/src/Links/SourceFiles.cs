using System;
using System.IO;
using Excel = ScheduleLink.Core.Excel;

namespace ScheduleLink.Ui.Links;

/// <summary>
/// What the user needs to know about a workbook that could not be read.
/// </summary>
/// <remarks>
/// Schedule Link only reads .xlsx and .xlsm, so the Browse dialog is filtered to those and
/// <see cref="IsPlain"/> lets <see cref="ReadFailure"/> pass on the reader's own sentence for a
/// file in a format it does not read.
/// </remarks>
public static class SourceFiles
{
    /// <summary>
    /// The Browse filter for the workbook box.
    /// </summary>
    public const string ExcelFilter =
        "Excel workbooks (*.xlsx;*.xlsm)|*.xlsx;*.xlsm|All files (*.*)|*.*";

    /// <summary>The status line for a file whose extension lies about what it is.</summary>
    /// <remarks>
    /// A CSV saved as <c>.xlsx</c> is not a valid package; this says so and gives the fix.
    /// </remarks>
    public const string NotAWorkbook =
        "This file is not an Excel workbook (it may be a CSV file renamed to .xlsx). "
        + "Open it in Excel and save it as an Excel Workbook.";

    /// <summary>
    /// A read failure as a sentence that says which problem it is.
    /// </summary>
    public static string ReadFailure(Exception ex)
    {
        switch (ex)
        {
            // FileNotFoundException comes before IOException, which it derives from, so it is not
            // reported as a locked file.
            case FileNotFoundException:
                return "The file was not found.";
            // A reader failure with an InvalidDataException inside means the bytes are not a zip
            // package, as with a renamed CSV; the reader's own wordings are left to the next case.
            case Excel.WorkbookReadException read when !IsPlain(read.Reason) &&
                read.InnerException is InvalidDataException:
                return NotAWorkbook;
            case Excel.WorkbookReadException read when IsPlain(read.Reason):
                return read.Reason;
            case Excel.WorkbookReadException read:
                return "The workbook could not be read: " + read.Reason;
            // This comes after the WorkbookReadException cases, so a reader failure that is also
            // an IOException keeps its specific wording.
            case IOException io:
                return "The file could not be opened (it may be locked): " + io.Message;
            case UnauthorizedAccessException:
                return "You do not have permission to read this file.";
            // A null exception has no Message, so it gets a fixed sentence rather than reaching
            // default.
            case null:
                return "The workbook could not be read.";
            default:
                return "The workbook could not be read: " + ex.Message;
        }
    }

    // Wordings the workbook reader gives for a file in a format it does not read; each names
    // its own fix, so ReadFailure passes them on unchanged.
    public static bool IsPlain(string? reason) =>
        reason == "This is an old-format Excel workbook (.xls). Schedule Link reads .xlsx and .xlsm. In Excel, choose File > Save As, pick Excel Workbook (*.xlsx), and link the new file."
        || reason == "This is an Excel Binary Workbook (.xlsb). Schedule Link reads .xlsx and .xlsm. In Excel, choose File > Save As, pick Excel Workbook (*.xlsx), and link the new file."
        || reason == "This workbook is protected with a password to open it, so Schedule Link cannot read it. In Excel, choose File > Info > Protect Workbook > Encrypt with Password, clear the password, save, and link it again.";
}
