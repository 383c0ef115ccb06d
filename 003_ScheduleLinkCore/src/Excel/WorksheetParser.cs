/*
 * Turns one worksheet XML part of a workbook package into a Worksheet holding cells, row and
 * column settings, merged ranges, sheet-wide default sizes and drawing shapes. Parse drives the
 * work: ReadSheetData walks rows and cells in document order and fills two dictionaries, one keyed
 * by cell reference and one by row number, and ReadCell turns each cell element into a typed Cell
 * with its display text. Shared strings, styles, print areas and the 1904 date flag come from the
 * workbook package, and display text comes from the injected formatter. Attribute numbers are read
 * with the invariant culture, and attributes that fail to parse fall back to defaults or implicit
 * positions. An empty part or an out-of-range row number throws InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using ScheduleLink.Core.Formatting;
using ScheduleLink.Core.Packaging;

namespace ScheduleLink.Core.Excel
{
    // Reads a worksheet part into the model.
    internal sealed class WorksheetParser
    {
        /// <summary>
        /// Source of the package, shared strings, style table, date system and print areas that
        /// every parse reads from.
        /// </summary>
        private readonly WorkbookPackage _workbook;
        private readonly CellTextFormatter _formatter;

        public WorksheetParser(WorkbookPackage workbook, CellTextFormatter formatter)
        {
            _workbook = workbook;
            _formatter = formatter;
        }

        /// <summary>
        /// Builds the cell and row dictionaries first, constructs the Worksheet around them, and
        /// then adds shapes, which need the finished worksheet.
        /// </summary>
        public Worksheet Parse(SheetEntry sheet)
        {
            var root = _workbook.Package.LoadXml(sheet.PartName).Root
                       ?? throw new InvalidDataException("Sheet '" + sheet.Name + "' is empty.");
            // May be null, so each default size is read through a null check; base width then
            // falls back to 8, default row height to 15, and default column width stays null.
            var properties = XmlNames.Child(root, "sheetFormatPr");
            var cells = new Dictionary<CellReference, Cell>();
            var rows = new Dictionary<int, RowInfo>();

            ReadSheetData(XmlNames.Child(root, "sheetData"), cells, rows);
            var worksheet = new Worksheet(
                sheet.Name,
                sheet.PartName,
                _workbook.Date1904,
                _workbook.Styles[0],
                cells,
                ReadMerges(root),
                rows,
                ReadColumns(root),
                Number(properties == null ? null : XmlNames.Attr(properties, "defaultColWidth")),
                Number(properties == null ? null : XmlNames.Attr(properties, "baseColWidth")) ?? 8,
                Number(properties == null ? null : XmlNames.Attr(properties, "defaultRowHeight")) ?? 15,
                _workbook.PrintAreaFor(sheet));
            // Shapes are assigned after construction because DrawingParser is given the worksheet
            // itself.
            worksheet.Shapes = new DrawingParser(_workbook.Package, worksheet).Read(sheet.PartName, root);
            return worksheet;
        }

        /// <summary>
        /// A missing sheetData leaves both dictionaries empty, so the sheet parses as having no
        /// cells.
        /// </summary>
        private void ReadSheetData(
            XElement? sheetData,
            Dictionary<CellReference, Cell> cells,
            Dictionary<int, RowInfo> rows)
        {
            if (sheetData == null)
            {
                return;
            }
            var implicitRow = 0;
            foreach (var row in XmlNames.Children(sheetData, "row"))
            {
                // A row without a usable r attribute takes the number after the previous row; rows
                // r=3, then none, then r=7 become 3, 4 and 7.
                implicitRow = Integer(XmlNames.Attr(row, "r")) ?? implicitRow + 1;
                // Checked after the implicit fallback as well, so a run of unnumbered rows past
                // the last allowed row also throws.
                if (implicitRow < 1 || implicitRow > CellReference.MaxRow)
                {
                    throw new InvalidDataException($"Row number {implicitRow} is out of range.");
                }
                // A repeated row number replaces the earlier RowInfo, so the last one in the
                // document wins.
                rows[implicitRow] = new RowInfo(
                    implicitRow,
                    Number(XmlNames.Attr(row, "ht")),
                    XmlNames.BoolAttr(row, "hidden"));
                // Column counting restarts for each row, so an unreferenced first cell lands in
                // column 1.
                var implicitColumn = 0;
                foreach (var cell in XmlNames.Children(row, "c"))
                {
                    // A cell whose r attribute is missing or unparseable goes one column past the
                    // previous cell; after C5, such a cell becomes D5.
                    var reference = CellReference.TryParse(XmlNames.Attr(cell, "r"), out var parsed)
                        ? parsed
                        : new CellReference(implicitRow, implicitColumn + 1);
                    implicitColumn = reference.Column;
                    // A repeated reference overwrites the earlier cell, so the last occurrence is
                    // kept.
                    cells[reference] = ReadCell(cell, reference);
                }
            }
        }

        /// <summary>
        /// Chooses the value kind from the t attribute; a missing s attribute means style 0, and
        /// the formula text is carried along whatever the kind.
        /// </summary>
        private Cell ReadCell(XElement c, CellReference reference)
        {
            var styleIndex = Integer(XmlNames.Attr(c, "s")) ?? 0;
            var style = _workbook.Styles[styleIndex];
            var formula = XmlNames.Child(c, "f")?.Value;
            var value = XmlNames.Child(c, "v")?.Value;
            var date1904 = _workbook.Date1904;
            switch (XmlNames.Attr(c, "t"))
            {
                case "s":
                {
                    // An index that is missing, negative or past the end of the shared-string
                    // table yields empty text, but the parsed index is still stored; index 5 with
                    // three shared strings gives "" with shared index 5.
                    var index = Integer(value);
                    var text = index.HasValue && index.Value >= 0 && index.Value < _workbook.SharedStrings.Length
                        ? _workbook.SharedStrings[index.Value]
                        : string.Empty;
                    return Text(reference, text, formula, index, styleIndex, style);
                }
                case "inlineStr":
                {
                    var inline = XmlNames.Child(c, "is");
                    // Inline string cells read their text from the is element; without one the
                    // text is empty.
                    return Text(reference, inline == null ? string.Empty : OoxmlText.ReadStringItem(inline), formula, null, styleIndex, style);
                }
                case "str":
                    // A str cell holds its text in v, which is unescaped before use; a missing v
                    // gives empty text.
                    return Text(reference, OoxmlText.Unescape(value ?? string.Empty), formula, null, styleIndex, style);
                case "b":
                    // Only "1" or any casing of "true" is true, so "0", "yes" and every other text
                    // read as FALSE; a missing value gives empty display text instead.
                    var boolean = value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
                    return new Cell(reference, CellValueKind.Boolean, value ?? string.Empty, null, formula, null, styleIndex, style, value == null ? string.Empty : boolean ? "TRUE" : "FALSE");
                case "e":
                    // The error code itself becomes both the raw value and the display text.
                    return new Cell(reference, CellValueKind.Error, value ?? string.Empty, null, formula, null, styleIndex, style, value ?? string.Empty);
                case "d":
                    return ReadIsoDate(reference, value, formula, styleIndex, style, date1904);
                // Covers plain numeric cells, cells with no t attribute and any unrecognised type;
                // a value that does not parse as a number gives an Empty cell that still keeps its
                // formula.
                default:
                    var number = Number(value);
                    return number == null
                        ? new Cell(reference, CellValueKind.Empty, string.Empty, null, formula, null, styleIndex, style, string.Empty)
                        : new Cell(
                            reference,
                            CellValueKind.Number,
                            value ?? string.Empty,
                            number,
                            formula,
                            null,
                            styleIndex,
                            style,
                            _formatter.FormatNumber(number.Value, style.NumberFormatCode, date1904));
            }
        }

        /// <summary>
        /// Every text-kind cell goes through here, so text display always passes through the
        /// style's number format code via FormatText.
        /// </summary>
        private Cell Text(
            CellReference reference,
            string text,
            string? formula,
            int? sharedIndex,
            int styleIndex,
            CellStyle style)
        {
            return new Cell(
                reference,
                CellValueKind.Text,
                text,
                null,
                formula,
                sharedIndex,
                styleIndex,
                style,
                _formatter.FormatText(text, style.NumberFormatCode));
        }

        /// <summary>
        /// Parses an ISO date with the invariant culture, treating a missing zone as UTC and
        /// converting the result to UTC, then stores the date serial for the workbook's date system
        /// as the number and formats it like a numeric cell.
        /// </summary>
        private Cell ReadIsoDate(
            CellReference reference,
            string? rawValue,
            string? formula,
            int styleIndex,
            CellStyle style,
            bool date1904)
        {
            if (rawValue == null || !DateTime.TryParse(
                    rawValue,
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
                    out var parsed))
            {
                // An unparseable or missing date gives an Empty cell that keeps the raw text but
                // shows nothing.
                return new Cell(reference, CellValueKind.Empty, rawValue ?? string.Empty, null, formula, null, styleIndex, style, string.Empty);
            }
            var serial = Formatting.ExcelDates.ToSerial(parsed, date1904);
            return new Cell(
                reference,
                CellValueKind.Date,
                rawValue,
                serial,
                formula,
                null,
                styleIndex,
                style,
                _formatter.FormatNumber(serial, style.NumberFormatCode, date1904));
        }

        /// <summary>
        /// Keeps only ranges that parse and cover more than one cell; A1:A1 or a malformed ref is
        /// dropped.
        /// </summary>
        private static IReadOnlyList<CellRange> ReadMerges(XElement root)
        {
            var merges = XmlNames.Child(root, "mergeCells");
            return (merges == null
                    ? Enumerable.Empty<XElement>()
                    : XmlNames.Children(merges, "mergeCell"))
                .Select(m => CellRange.TryParse(XmlNames.Attr(m, "ref"), out var r) ? r : (CellRange?)null)
                .Where(r => r.HasValue && (r.Value.RowCount > 1 || r.Value.ColumnCount > 1))
                .Select(r => r!.Value)
                .ToList();
        }

        /// <summary>
        /// Each col element becomes one ColumnInfo; min is raised to at least 1, and max falls back
        /// to min, then to 1, and is capped at MaxColumn, so min=3 with no max gives column 3
        /// alone.
        /// </summary>
        private static IReadOnlyList<ColumnInfo> ReadColumns(XElement root)
        {
            var columns = XmlNames.Child(root, "cols");
            return (columns == null
                    ? Enumerable.Empty<XElement>()
                    : XmlNames.Children(columns, "col"))
                .Select(col =>
                    new ColumnInfo(
                        Math.Max(1, Integer(XmlNames.Attr(col, "min")) ?? 1),
                        Math.Min(CellReference.MaxColumn, Integer(XmlNames.Attr(col, "max")) ?? Integer(XmlNames.Attr(col, "min")) ?? 1),
                        Number(XmlNames.Attr(col, "width")),
                        XmlNames.BoolAttr(col, "hidden")))
                .ToList();
        }

        /// <summary>
        /// Accepts signs, a decimal point and exponents but not thousands separators; null or
        /// unparseable text gives null.
        /// </summary>
        private static double? Number(string? text) =>
            double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value)
                ? value
                : null;

        /// <summary>
        /// Accepts an optional sign and digits only, so "2.0" or "1e3" gives null and the caller's
        /// fallback is used.
        /// </summary>
        private static int? Integer(string? text) =>
            int.TryParse(text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var value)
                ? value
                : null;
    }
}
