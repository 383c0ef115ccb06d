using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using ScheduleLink.Core.Excel;
using ScheduleLink.Core.Formatting;
using ScheduleLink.Core.Packaging;

namespace ScheduleLink.Core.WriteBack
{
    /// <summary>
    /// A workbook opened from its bytes for editing: one cell, a column width or a notes block at
    /// a time, each refused before anything changes when the cell cannot be written safely. Save
    /// returns the edited package, or the original bytes when nothing changed.
    /// </summary>
    public sealed class WorkbookEditor
    {
        private const string PrintAreaDefinedName = "_xlnm.Print_Area";

        private readonly byte[] _original;
        private readonly CultureInfo _culture;
        private readonly PackageEditor _package;
        private readonly string _workbookPart;
        private readonly XElement _workbook;
        private readonly IReadOnlyList<PackageRelationship> _workbookRelationships;
        private readonly Dictionary<string, SheetContext> _contexts = new Dictionary<string, SheetContext>(StringComparer.OrdinalIgnoreCase);
        private CellValueWriter? _writer;

        private WorkbookEditor(byte[] content, CultureInfo culture)
        {
            _original = content;
            _culture = culture;
            // An .xls, an .xlsb or a workbook encrypted with a password to open is named for what it is.
            var diagnosis = WorkbookFormat.Diagnose(content, content.Length);
            if (diagnosis != null)
                throw new WriteBackRefusedException(WriteBackRefusal.UnsupportedFile, diagnosis);
            try
            {
                _package = PackageEditor.Open(content);
                var officeDocument = _package.Relationships(string.Empty).FirstOrDefault(r => r.IsOfType("officeDocument") && !r.IsExternal)
                                     ?? throw new InvalidDataException("The package has no office document relationship.");
                _workbookPart = officeDocument.TargetPart;
                _workbook = _package.Xml(_workbookPart).Root ?? throw new InvalidDataException("The workbook part is empty.");
                if (_workbook.Name.LocalName != "workbook")
                    throw new InvalidDataException("The office document is not a spreadsheet workbook.");
                _workbookRelationships = _package.Relationships(_workbookPart).ToList();
            }
            catch (InvalidDataException ex)
            {
                throw Unsupported("The file is not an Excel workbook Schedule Link can edit. " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Typed values are read in <paramref name="culture"/>, the invariant culture when null.
        /// Throws a refusal for a file that is not an editable .xlsx/.xlsm.
        /// </summary>
        public static WorkbookEditor Open(byte[] content, CultureInfo? culture = null)
        {
            if (content == null) throw new ArgumentNullException(nameof(content));
            return new WorkbookEditor(content, culture ?? CultureInfo.InvariantCulture);
        }

        /// <summary>15 March 2024 in the culture's short date form, as an example of a date to type.</summary>
        public static string DateExample(CultureInfo culture) =>
            new DateTime(2024, 3, 15).ToString("d", culture ?? CultureInfo.InvariantCulture);

        /// <summary>Refuses a workbook that asks for a password before it may be changed.</summary>
        public void RefuseIfPasswordToModify()
        {
            var sharing = _workbook.Child("fileSharing");
            if (sharing != null && (sharing.Attr("reservationPassword") != null || sharing.Attr("hashValue") != null))
                throw new WriteBackRefusedException(WriteBackRefusal.PasswordToModify,
                    "This workbook asks for a password before it can be changed, so Schedule Link will not save to it. " +
                    "Remove the password to modify in Excel (File > Save As > Tools > General Options), or make the change in Excel.");
        }

        /// <summary>The refusal an edit of this cell would meet, or null when it can be written.</summary>
        public WriteBackRefusedException? CheckCell(string sheetName, CellReference cell)
        {
            try
            {
                RefuseIfPasswordToModify();
                RefuseCell(Context(sheetName), cell);
                return null;
            }
            catch (WriteBackRefusedException ex)
            {
                return ex;
            }
        }

        /// <summary>
        /// Writes typed text to one cell, keeping the cell's kind: a number stays a number, a date
        /// a date, TRUE/FALSE a boolean, text stays text. An empty cell takes a number when the
        /// text reads as one and text otherwise. Blank text clears the cell.
        /// </summary>
        public void EditCell(string sheetName, CellReference cell, string typed)
        {
            RefuseIfPasswordToModify();
            var context = Context(sheetName);
            RefuseCell(context, cell);

            var text = typed ?? string.Empty;
            var writer = Writer();
            if (text.Trim().Length == 0)
            {
                var element = context.Xml.Cell(cell);
                if (element != null)
                {
                    writer.Clear(element);
                    Touch(context, cell);
                }
                return;
            }

            var write = Plan(context, cell, text, writer);
            write(Element(context, cell, context.Xml.DefaultStyleFor(cell), null));
        }

        public void SetColumnWidth(string sheetName, int column, double width)
        {
            RefuseIfPasswordToModify();
            var context = Context(sheetName);
            if (column < 1 || column > CellReference.MaxColumn) throw new ArgumentOutOfRangeException(nameof(column));
            if (!(width >= 0 && width <= 255))
                throw new WriteBackRefusedException(WriteBackRefusal.InvalidValue, "A column width must be between 0 and 255 characters.");
            var protection = context.Xml.Root.Child("sheetProtection");
            // formatColumns="1", the default, keeps column widths locked on a protected sheet.
            if (protection != null && protection.BoolAttr("sheet") && protection.BoolAttr("formatColumns", true))
                throw ProtectedSheet(context, "its column widths are locked");
            context.Xml.SetColumnWidth(column, width);
            _package.MarkChanged(context.Xml.PartName);
        }

        public ExcelNotesEditResult EditNotes(string sheetName, IReadOnlyList<string> lines, ExcelNotesOptions? options)
        {
            if (lines == null) throw new ArgumentNullException(nameof(lines));
            RefuseIfPasswordToModify();
            var context = Context(sheetName);
            return new ExcelNotesWriter(this, context, options ?? new ExcelNotesOptions()).Apply(lines);
        }

        /// <summary>The notes block as it stands, one entry per line, markers included.</summary>
        public IReadOnlyList<string> ReadNotes(string sheetName, ExcelNotesOptions? options)
        {
            var context = Context(sheetName);
            return new ExcelNotesWriter(this, context, options ?? new ExcelNotesOptions()).Current();
        }

        /// <summary>The edited workbook; refused when the edit left the package with a problem it did not have.</summary>
        public byte[] Save()
        {
            if (!_package.HasChanges) return _original;
            var saved = _package.Save();
            var issues = PackageValidator.NewProblems(_original, saved);
            if (issues.Count > 0)
                throw new WriteBackRefusedException(WriteBackRefusal.ValidationFailed,
                    "The edit was not saved because the result failed validation: " + string.Join(" ", issues));
            return saved;
        }

        // ------------------------------------------------------------ used by the notes writer

        internal CellValueWriter Writer()
        {
            if (_writer == null)
            {
                var strings = _workbookRelationships.FirstOrDefault(r => !r.IsExternal && r.IsOfType("sharedStrings") && _package.HasPart(r.TargetPart));
                // Without a shared string table, text is written inline.
                _writer = new CellValueWriter(strings == null ? null : new SharedStringsWriter(_package, strings.TargetPart));
            }
            return _writer;
        }

        /// <summary>Records that the sheet's XML changed at this cell, so its part is saved.</summary>
        internal void Touch(SheetContext context, CellReference cell) => _package.MarkChanged(context.Xml.PartName);

        /// <summary>The cell's element, created in row and column order with the given style when missing.</summary>
        internal XElement Element(SheetContext context, CellReference cell, string? style, XElement? rowTemplate)
        {
            var element = context.Xml.GetOrCreateCell(cell, style, rowTemplate);
            Touch(context, cell);
            return element;
        }

        /// <summary>
        /// Refuses a cell holding a formula, or lying in the range of an array, shared or
        /// data-table formula. The message starts with <paramref name="messagePrefix"/>.
        /// </summary>
        internal static void RefuseFormulaCell(SheetContext context, CellReference cell, string messagePrefix)
        {
            if (context.Xml.Cell(cell)?.Child("f") != null)
                throw new WriteBackRefusedException(WriteBackRefusal.FormulaCell,
                    messagePrefix + " holds a formula. Formulas are only changed in Excel; change the cells it uses instead.");
            foreach (var formula in context.Xml.SheetData.Descendants().Where(e => e.Name.LocalName == "f"))
            {
                if (CellRange.TryParse(formula.Attr("ref"), out var range) && range.Contains(cell))
                    throw new WriteBackRefusedException(WriteBackRefusal.FormulaRange,
                        messagePrefix + " is inside the formula range " + range + ", so changing it would change every result of that formula. Change it in Excel.");
            }
        }

        /// <summary>Refuses a locked cell on a protected sheet.</summary>
        internal void RefuseLockedCell(SheetContext context, CellReference cell)
        {
            var protection = context.Xml.Root.Child("sheetProtection");
            if (protection == null || !protection.BoolAttr("sheet")) return;
            var style = context.Xml.Cell(cell)?.Attr("s") ?? context.Xml.DefaultStyleFor(cell);
            if (IsLocked(SheetXml.Int(style) ?? 0))
                throw ProtectedSheet(context, cell + " is locked");
        }

        /// <summary>The sheet's print area definition, or null when it has none.</summary>
        internal XElement? PrintAreaName(SheetEntry slot) =>
            (_workbook.Child("definedNames")?.Children("definedName") ?? Enumerable.Empty<XElement>())
            .FirstOrDefault(n => string.Equals(n.Attr("name"), PrintAreaDefinedName, StringComparison.OrdinalIgnoreCase)
                                 && SheetXml.Int(n.Attr("localSheetId")) == slot.Index);

        internal void MarkWorkbookChanged() => _package.MarkChanged(_workbookPart);

        // ------------------------------------------------------------ internals

        /// <summary>One sheet as the editor sees it: the model as read, its XML, tables and place in the workbook.</summary>
        internal sealed class SheetContext
        {
            public SheetContext(SheetEntry slot, Worksheet sheet, SheetXml xml, IReadOnlyList<ExcelTable> tables)
            {
                Slot = slot;
                Sheet = sheet;
                Xml = xml;
                Tables = tables;
            }

            public SheetEntry Slot { get; }
            public Worksheet Sheet { get; }
            public SheetXml Xml { get; }
            public IEnumerable<ExcelTable> Tables { get; }
        }

        private SheetContext Context(string sheetName)
        {
            if (sheetName != null && _contexts.TryGetValue(sheetName, out var cached)) return cached;
            SheetEntry? slot;
            Worksheet sheet;
            try
            {
                using (var workbook = new WorkbookPackage(new MemoryStream(_original, writable: false)))
                {
                    slot = workbook.Sheets.FirstOrDefault(s => string.Equals(s.Name, sheetName, StringComparison.OrdinalIgnoreCase));
                    if (slot == null)
                        throw Unsupported("The workbook has no sheet named '" + sheetName + "'.", null);
                    sheet = new WorksheetParser(workbook, new CellTextFormatter()).Parse(slot);
                }
            }
            catch (InvalidDataException ex)
            {
                throw Unsupported("Sheet '" + sheetName + "' cannot be read. " + ex.Message, ex);
            }

            var xml = new SheetXml(Xml(slot.PartName), slot.PartName, slot.Name);
            xml.RequireCellReferences();
            var tables = _package.Relationships(slot.PartName)
                .Where(r => !r.IsExternal && r.IsOfType("table") && _package.HasPart(r.TargetPart))
                .Select(r => ExcelTable.Parse(Xml(r.TargetPart).Root))
                .Where(t => t != null)
                .ToList();
            var context = new SheetContext(slot, sheet, xml, tables);
            _contexts[sheetName!] = context;
            return context;
        }

        private XDocument Xml(string part)
        {
            try
            {
                return _package.Xml(part);
            }
            catch (InvalidDataException ex)
            {
                throw Unsupported(ex.Message, ex);
            }
        }

        /// <summary>Everything that stops a cell edit whatever is typed.</summary>
        private void RefuseCell(SheetContext context, CellReference cell)
        {
            RefuseFormulaCell(context, cell, cell + " on '" + context.Slot.Name + "'");
            RefuseLockedCell(context, cell);
            foreach (var table in context.Tables)
            {
                if (table.IsHeaderCell(cell) || table.IsTotalsCell(cell))
                    throw new WriteBackRefusedException(WriteBackRefusal.TableHeaderCell,
                        cell + " is a " + (table.IsHeaderCell(cell) ? "header" : "totals") + " cell of Excel Table '" + table.Name +
                        "', which Excel keeps in step with the table itself. Change it in Excel.");
            }
            if (context.Sheet.MergeAt(cell.Row, cell.Column) is { } merge && !merge.First.Equals(cell))
                throw new WriteBackRefusedException(WriteBackRefusal.MergedCell,
                    cell + " is inside merged cells " + merge + "; only " + merge.First + " holds their value.");
        }

        /// <summary>How typed text is written to the cell, or the refusal when it does not fit the cell's kind.</summary>
        private Action<XElement> Plan(SheetContext context, CellReference cell, string text, CellValueWriter writer)
        {
            var existing = context.Sheet.GetCell(cell.Row, cell.Column);
            var kind = existing?.Kind ?? CellValueKind.Empty;
            var format = (existing?.Style ?? context.Sheet.StyleAt(cell.Row, cell.Column)).NumberFormatCode;
            var isDate = FormatCodeTokens.IsDateTimeFormat(format);
            var isPercent = !isDate && FormatCodeTokens.ScalesByPercent(format);

            if (kind == CellValueKind.Date || (isDate && (kind == CellValueKind.Number || kind == CellValueKind.Empty)))
            {
                if (TypedValueParser.TryParseDate(text, _culture, out var date, out var hasDate))
                {
                    // An ISO date cell keeps its ISO form; a serial keeps counting days in the workbook's date system.
                    if (kind == CellValueKind.Date && hasDate)
                        return c => writer.IsoDate(c, date);
                    var serial = hasDate ? ExcelDates.ToSerial(date, context.Sheet.Date1904) : date.TimeOfDay.TotalDays;
                    return c => writer.Number(c, serial);
                }
                if (kind != CellValueKind.Empty)
                    throw new WriteBackRefusedException(WriteBackRefusal.InvalidValue,
                        cell + " holds a date, and \"" + text + "\" is not a date. Type a date such as " + DateExample(_culture) + ".");
            }

            switch (kind)
            {
                case CellValueKind.Text:
                    return c => writer.Text(c, text);
                case CellValueKind.Boolean:
                    var word = text.Trim();
                    if (string.Equals(word, "TRUE", StringComparison.OrdinalIgnoreCase)) return c => writer.Boolean(c, true);
                    if (string.Equals(word, "FALSE", StringComparison.OrdinalIgnoreCase)) return c => writer.Boolean(c, false);
                    throw new WriteBackRefusedException(WriteBackRefusal.WouldChangeCellType,
                        cell + " holds TRUE or FALSE; Schedule Link will not change it to \"" + text + "\".");
                case CellValueKind.Error:
                    throw new WriteBackRefusedException(WriteBackRefusal.WouldChangeCellType,
                        cell + " holds an error value; change it in Excel.");
            }

            var number = TypedValueParser.ParseNumber(text, isPercent, _culture, out var value, out _);
            // In a percent cell "40" means 40%, as Excel reads it; "40%" has already been divided.
            if (isPercent && !text.Trim().EndsWith("%", StringComparison.Ordinal)) value /= 100;
            switch (number)
            {
                case TypedNumberKind.Number:
                    return c => writer.Number(c, value);
                case TypedNumberKind.Ambiguous:
                    throw new WriteBackRefusedException(WriteBackRefusal.AmbiguousNumber,
                        TypedValueParser.Explain(number, text, _culture, isPercent));
            }
            // An empty cell takes anything else as text, leading zeros and forms like 1E2 included.
            if (kind == CellValueKind.Empty)
                return c => writer.Text(c, text);
            throw new WriteBackRefusedException(
                number == TypedNumberKind.NonFinite ? WriteBackRefusal.NonFiniteNumber : WriteBackRefusal.WouldChangeCellType,
                cell + " holds a number, so it only takes a number. " + TypedValueParser.Explain(number, text, _culture, isPercent));
        }

        private bool IsLocked(int styleIndex)
        {
            var styles = _workbookRelationships.FirstOrDefault(r => !r.IsExternal && r.IsOfType("styles") && _package.HasPart(r.TargetPart));
            var xf = styles == null ? null : Xml(styles.TargetPart).Root?.Child("cellXfs")?.Children("xf").ElementAtOrDefault(styleIndex);
            // A cell is locked unless its style says otherwise.
            return xf?.Child("protection")?.BoolAttr("locked", true) ?? true;
        }

        private static WriteBackRefusedException ProtectedSheet(SheetContext context, string what) =>
            new WriteBackRefusedException(WriteBackRefusal.ProtectedSheet,
                "Sheet '" + context.Slot.Name + "' is protected and " + what + ". Unprotect it in Excel (Review > Unprotect Sheet), then try again.");

        private static WriteBackRefusedException Unsupported(string message, Exception? inner) =>
            new WriteBackRefusedException(WriteBackRefusal.UnsupportedFile, message, inner);
    }
}
