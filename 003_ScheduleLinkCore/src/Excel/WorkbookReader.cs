using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ScheduleLink.Core.Formatting;
using ScheduleLink.Core.IO;

namespace ScheduleLink.Core.Excel
{
    /// <summary>
    /// Reads a workbook from .xlsx/.xlsm OPC packages and presents it through sheet and cell
    /// abstractions that renderers work against, rather than exposing package part details.
    /// A file on disk is read into an in-memory snapshot first, and the package and the
    /// requested worksheet are resolved from that snapshot.
    /// </summary>
    public sealed class WorkbookReader
    {
        private readonly SharedFileReader _files;
        private readonly CellTextFormatter _formatter;

        public WorkbookReader(SharedFileReader files = null, CellTextFormatter formatter = null)
        {
            _files = files ?? new SharedFileReader();
            _formatter = formatter ?? new CellTextFormatter();
        }

        /// <summary>
        /// The file is read through a memory snapshot. Errors name the path as their source.
        /// </summary>
        public IReadOnlyList<SheetEntry> ListSheets(string path) => WithFile(path, stream => ListSheets(stream, path));

        /// <summary>
        /// Errors from a caller's stream name their source as "stream".
        /// </summary>
        public IReadOnlyList<SheetEntry> ListSheets(Stream stream) => ListSheets(stream, "stream");

        public Worksheet ReadSheet(string path, string sheetName = null) =>
            WithFile(path, stream => ReadSheet(stream, sheetName, path));

        public Worksheet ReadSheet(Stream stream, string sheetName = null) =>
            ReadSheet(stream, sheetName, "stream");

        private static IReadOnlyList<SheetEntry> ListSheets(Stream stream, string source) =>
            WithPackage(source, stream, workbook => workbook.Sheets);

        private Worksheet ReadSheet(Stream stream, string sheetName, string source) =>
            WithPackage(source, stream, workbook =>
            {
                // The sheet name is matched ignoring case. With no name given, the first visible
                // sheet is read, or else the first sheet even when it is hidden.
                var sheet = sheetName != null
                    ? workbook.Sheets.FirstOrDefault(s => string.Equals(s.Name, sheetName, StringComparison.OrdinalIgnoreCase))
                    : workbook.Sheets.FirstOrDefault(s => !s.IsHidden) ?? workbook.Sheets.FirstOrDefault();
                // The two failures are kept apart so a caller can check MissingSheet.
                if (sheet == null)
                    throw sheetName == null
                        ? new WorkbookReadException(source, "The workbook has no worksheets.")
                        : WorkbookReadException.SheetNotFound(source, sheetName);
                return new WorksheetParser(workbook, _formatter).Parse(sheet);
            });

        private T WithFile<T>(string path, Func<Stream, T> read)
        {
            if (path == null) throw new ArgumentNullException(nameof(path));
            MemoryStream snapshot;
            // Only I/O and permission failures are wrapped; anything else propagates.
            try { snapshot = _files.ReadAll(path); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                throw new WorkbookReadException(path, ex.Message, ex);
            }
            // The snapshot is disposed as soon as read returns, so a result must not hold on to
            // the stream.
            using (snapshot) return read(snapshot);
        }

        /// <summary>Wraps a package that cannot be read in one exception that names the file and says why.</summary>
        private static T WithPackage<T>(string source, Stream stream, Func<WorkbookPackage, T> read)
        {
            try
            {
                // The package is disposed before the result reaches the caller.
                using (var workbook = new WorkbookPackage(stream))
                    return read(workbook);
            }
            catch (InvalidDataException ex)
            {
                // A password-protected .xlsx is an OLE file underneath, so this names that
                // cause rather than reporting the inner part that failed to decompress.
                var names = WorkbookFormat.Diagnose(stream);
                // When the bytes match no known format, the message falls back to generic text
                // plus the package error.
                throw new WorkbookReadException(source, names ?? "Not a readable .xlsx/.xlsm workbook. " + ex.Message, ex);
            }
        }
    }
}
