using System;

namespace ScheduleLink.Core.Excel
{
    /// <summary>
    /// A workbook could not be read, naming the file so the cause surfaces as a message rather
    /// than an unhandled exception: a missing or locked path, a package that is not a readable
    /// workbook, or a sheet name that is not there.
    /// </summary>
    public sealed class WorkbookReadException : Exception
    {
        /// <summary>
        /// Message carries "source: reason". Reason keeps the bare text, without the path.
        /// </summary>
        public WorkbookReadException(string source, string message, Exception inner = null)
            : base($"{source}: {message}", inner)
        {
            // This Source hides Exception.Source, so code holding the base type reads the base
            // property.
            Source = source;
            Reason = message;
        }

        /// <summary>The file or stream that could not be read.</summary>
        public string Source { get; }

        /// <summary>Why it could not be read, without the source prefix.</summary>
        public string Reason { get; }

        /// <summary>The requested sheet name, when the failure was a missing sheet rather than a bad file.</summary>
        public string MissingSheet { get; private set; }

        /// <summary>A missing sheet, carrying its name so a caller can tell this case apart.</summary>
        public static WorkbookReadException SheetNotFound(string source, string sheetName) =>
            new WorkbookReadException(source, $"There is no sheet named '{sheetName}'.") { MissingSheet = sheetName };
    }
}
