/*
 * Wraps one worksheet's XML so cells can be found, created and restyled in place, and so merged
 * ranges and column widths can be added, while keeping SpreadsheetML's element order. The
 * constructor refuses a document without a root or without sheetData. Every lookup matches rows
 * and cells by their parsed r attributes, which is why RequireCellReferences refuses sheets that
 * leave them out. Creating a cell creates its row if needed, inserts both in ascending order, and
 * then widens the row's spans and the sheet's dimension. Containers such as mergeCells and cols
 * are created on first use and placed where the schema expects them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using ScheduleLink.Core.Excel;
using ScheduleLink.Core.Packaging;

namespace ScheduleLink.Core.WriteBack
{
    // Worksheet structure: finding and inserting rows, cells, merged ranges and
    // column widths in the order SpreadsheetML requires.
    internal sealed class SheetXml
    {
        // Every child of worksheet other than sheetData, in the order the schema
        // requires. A new element is placed before the first existing child that
        // follows it in this order.
        static readonly string[] AfterSheetData =
        {
            "sheetCalcPr", "sheetProtection", "protectedRanges", "scenarios",
            "autoFilter", "sortState", "dataConsolidate", "customSheetViews",
            "mergeCells", "phoneticPr", "conditionalFormatting", "dataValidations",
            "hyperlinks", "printOptions", "pageMargins", "pageSetup", "headerFooter",
            "rowBreaks", "colBreaks", "customProperties", "cellWatches",
            "ignoredErrors", "smartTags", "drawing", "legacyDrawing",
            "legacyDrawingHF", "drawingHF", "picture", "oleObjects", "controls",
            "webPublishItems", "tableParts", "extLst",
        };

        public SheetXml(XDocument document, string partName, string sheetName)
        {
            Document = document;
            PartName = partName;
            SheetName = sheetName;
            Root = document.Root
                   ?? throw new WriteBackRefusedException(
                       WriteBackRefusal.UnsupportedFile,
                       $"Sheet '{sheetName}' is empty.");
            // New rows, cells, cols and merges are built in the root's own namespace, so they
            // match whichever namespace the sheet already uses.
            Ns = Root.Name.Namespace;
            SheetData = XmlNames.Child(Root, "sheetData")
                        ?? throw new WriteBackRefusedException(
                            WriteBackRefusal.UnsupportedFile,
                            $"Sheet '{sheetName}' has no cell data.");
        }

        public XDocument Document { get; }
        public string PartName { get; }
        public string SheetName { get; }
        public XElement Root { get; }
        public XNamespace Ns { get; }
        public XElement SheetData { get; }

        // Rows and cells may omit r, in which case their position follows from
        // the one before. Positions that are not written out cannot be edited
        // safely, so such a sheet is refused.
        public void RequireCellReferences()
        {
            foreach (var row in XmlNames.Children(SheetData, "row"))
            {
                // NumberStyles.None accepts digits only, so a row whose r is missing, signed or
                // padded with spaces, such as "+5" or " 5", is refused.
                if (!int.TryParse(XmlNames.Attr(row, "r"), NumberStyles.None,
                        CultureInfo.InvariantCulture, out _))
                    throw MissingReferences();
                foreach (var cell in XmlNames.Children(row, "c"))
                    if (!CellReference.TryParse(XmlNames.Attr(cell, "r"), out _))
                        throw MissingReferences();
            }
        }

        WriteBackRefusedException MissingReferences() => new(
            WriteBackRefusal.MissingCellReferences,
            $"Sheet '{SheetName}' stores rows or cells without cell references, " +
            "so their positions cannot be edited safely. Open and save the workbook " +
            "in Excel, then try again.");

        /// <summary>
        /// This is a linear scan that returns the first match, or null. A row whose r cannot be
        /// parsed counts as row 0.
        /// </summary>
        public XElement Row(int row)
            => XmlNames.Children(SheetData, "row").FirstOrDefault(r => RowNumber(r) == row);

        /// <summary>
        /// Returns null when the row is absent or when no cell in it has a matching r.
        /// </summary>
        public XElement Cell(CellReference reference)
        {
            var row = Row(reference.Row);
            return row == null
                ? null
                : XmlNames.Children(row, "c").FirstOrDefault(c =>
                    CellReference.TryParse(XmlNames.Attr(c, "r"), out var r) && r == reference);
        }

        public XElement GetOrCreateRow(int row, XElement template = null)
        {
            var existing = Row(row);
            if (existing != null)
                return existing;

            var created = new XElement(Ns + "row", new XAttribute("r",
                row.ToString(CultureInfo.InvariantCulture)));
            // Every template attribute is copied except r, spans, hidden and collapsed in no
            // namespace, and except namespace declarations. Height and style, for example, carry
            // over, but the template's position and outline state do not.
            if (template != null)
                foreach (var a in template.Attributes())
                {
                    var name = a.Name.LocalName;
                    if (a.IsNamespaceDeclaration)
                        continue;
                    var rowOnly = a.Name.Namespace == XNamespace.None &&
                                  (name == "r" || name == "spans" || name == "hidden" ||
                                   name == "collapsed");
                    if (!rowOnly)
                        created.Add(new XAttribute(a.Name, a.Value));
                }

            // The new row goes after the last row numbered below it, or first when none is lower.
            // For example, with rows 2, 5 and 9, a new row 7 lands after 5, so rows that are
            // already sorted stay sorted.
            var after = XmlNames.Children(SheetData, "row").LastOrDefault(r => RowNumber(r) < row);
            if (after == null)
                SheetData.AddFirst(created);
            else
                after.AddAfterSelf(created);
            return created;
        }

        public XElement GetOrCreateCell(CellReference reference, string style, XElement rowTemplate = null)
        {
            var row = GetOrCreateRow(reference.Row, rowTemplate);
            var existing = XmlNames.Children(row, "c").FirstOrDefault(c =>
                CellReference.TryParse(XmlNames.Attr(c, "r"), out var r) && r == reference);
            if (existing != null)
                return existing;

            var created = new XElement(Ns + "c", new XAttribute("r", reference.ToString()));
            // A null style leaves out s, so the cell uses the workbook's default style.
            if (style != null)
                created.SetAttributeValue("s", style);

            // Placement works the same way as for rows: with cells A3 and D3, a new C3 goes after
            // A3, and it goes first when no cell sits to its left.
            var before = XmlNames.Children(row, "c").LastOrDefault(c =>
                CellReference.TryParse(XmlNames.Attr(c, "r"), out var r) && r.Column < reference.Column);
            if (before == null)
                row.AddFirst(created);
            else
                before.AddAfterSelf(created);

            // This runs only for a newly created cell, because an existing cell returns earlier
            // and leaves spans and dimension untouched.
            WidenSpans(row, reference.Column);
            GrowDimension(reference);
            return created;
        }

        // Row formatting first, then column formatting: a newly written cell
        // takes the style its neighbours show.
        public string DefaultStyleFor(CellReference reference)
        {
            var row = Row(reference.Row);
            // The row's s counts only when customFormat is true. Otherwise the row's style does
            // not apply to its cells, and the column formatting is used instead.
            if (row != null && XmlNames.BoolAttr(row, "customFormat") && XmlNames.Attr(row, "s") != null)
                return XmlNames.Attr(row, "s");

            // The first col whose range covers the column decides, and its s is returned even when
            // it is null, which ends the search.
            foreach (var col in (XmlNames.Child(Root, "cols") is { } cols ? XmlNames.Children(cols, "col") : null) ?? Enumerable.Empty<XElement>())
            {
                // A missing min is read as 0, and a missing max is read as min, so the col covers
                // a single column.
                var min = Int(XmlNames.Attr(col, "min")) ?? 0;
                var max = Int(XmlNames.Attr(col, "max")) ?? min;
                if (reference.Column >= min && reference.Column <= max)
                    return XmlNames.Attr(col, "s");
            }
            return null;
        }

        static void WidenSpans(XElement row, int column)
        {
            var spans = XmlNames.Attr(row, "spans");
            if (spans == null)
                return;
            var parts = spans.Split(':');
            // A spans value that is not exactly two integers around a colon is left as it is.
            if (parts.Length != 2 || Int(parts[0]) is not { } low || Int(parts[1]) is not { } high)
                return;
            // For example, spans "2:5" with column 8 becomes "2:8", and column 1 gives "1:5". A
            // column already inside the span changes nothing.
            if (column < low || column > high)
                row.SetAttributeValue("spans", FormattableString.Invariant($"{Math.Min(low, column)}:{Math.Max(high, column)}"));
        }

        void GrowDimension(CellReference reference)
        {
            var dimension = XmlNames.Child(Root, "dimension");
            // If the sheet has no dimension, or its ref does not parse, nothing is changed.
            if (dimension == null || !CellRange.TryParse(XmlNames.Attr(dimension, "ref"), out var range))
                return;
            var wider = range.Union(new CellRange(reference, reference));
            // The ref is rewritten only when adding the cell changes the range.
            if (!wider.Equals(range))
                dimension.SetAttributeValue("ref", wider.ToString());
        }

        // ---------------- merged ranges ----------------

        public IReadOnlyList<CellRange> Merges() =>
            (XmlNames.Child(Root, "mergeCells") is { } mergeCells
                    ? XmlNames.Children(mergeCells, "mergeCell")
                    : Enumerable.Empty<XElement>())
                .Select(m => CellRange.TryParse(XmlNames.Attr(m, "ref"), out var r) ? (CellRange?)r : null)
                .Where(r => r.HasValue)
                .Select(r => r.Value)
                .ToList();

        public void AddMerge(CellRange range)
        {
            var merges = XmlNames.Child(Root, "mergeCells");
            if (merges == null)
            {
                // The count of 0 is only a placeholder, because the count is recalculated below
                // once the entry has been added.
                merges = new XElement(Ns + "mergeCells", new XAttribute("count", "0"));
                InsertAfterSheetData(merges);
            }
            merges.Add(new XElement(Ns + "mergeCell", new XAttribute("ref", range.ToString())));
            // Counting the actual children also corrects a count that was already wrong in the
            // file.
            merges.SetAttributeValue("count",
                XmlNames.Children(merges, "mergeCell").Count().ToString(CultureInfo.InvariantCulture));
        }

        void InsertAfterSheetData(XElement element)
        {
            // element is placed before the first sibling after sheetData that comes later in the
            // schema order or is not listed at all. For example, mergeCells added to a sheet
            // holding autoFilter and then pageMargins lands between the two.
            var index = Array.IndexOf(AfterSheetData, element.Name.LocalName);
            var existing = SheetData.ElementsAfterSelf().FirstOrDefault(e =>
            {
                var order = Array.IndexOf(AfterSheetData, e.Name.LocalName);
                return order < 0 || order > index;
            });
            if (existing == null)
                Root.Add(element);
            else
                existing.AddBeforeSelf(element);
        }

        // ---------------- columns ----------------

        // A width given to one column splits it out of any col group it sits in,
        // so the rest of the group keeps its own width.
        public void SetColumnWidth(int column, double width)
        {
            var cols = XmlNames.Child(Root, "cols");
            if (cols == null)
            {
                cols = new XElement(Ns + "cols");
                // cols must come before sheetData, so a newly created cols is placed directly in
                // front of it.
                SheetData.AddBeforeSelf(cols);
            }

            var text = TypedValueParser.FormatNumber(width);
            // A col with no max falls back to its min, so it is treated as covering that one
            // column.
            var group = XmlNames.Children(cols, "col").FirstOrDefault(c =>
            {
                var min = Int(XmlNames.Attr(c, "min")) ?? 0;
                return min <= column && column <= (Int(XmlNames.Attr(c, "max")) ?? Int(XmlNames.Attr(c, "min")) ?? 0);
            });
            if (group == null)
            {
                var created = new XElement(Ns + "col",
                    new XAttribute("min", column.ToString(CultureInfo.InvariantCulture)),
                    new XAttribute("max", column.ToString(CultureInfo.InvariantCulture)),
                    new XAttribute("width", text),
                    new XAttribute("customWidth", "1"));
                // The new single-column col goes before the first col that starts to its right,
                // which keeps the cols in ascending order.
                var before = XmlNames.Children(cols, "col").FirstOrDefault(c => (Int(XmlNames.Attr(c, "min")) ?? 0) > column);
                if (before == null)
                    cols.Add(created);
                else
                    before.AddBeforeSelf(created);
                return;
            }

            // For example, a group covering 2 to 6 split at column 4 becomes copies covering 2 to
            // 3 and 5 to 6 around the original, which is narrowed to 4 and given the new width.
            var groupMin = Int(XmlNames.Attr(group, "min")) ?? column;
            var groupMax = Int(XmlNames.Attr(group, "max")) ?? groupMin;
            if (groupMin < column)
            {
                // Each copy keeps every attribute of the group, such as style and hidden, so only
                // the chosen column changes.
                var lower = new XElement(group);
                lower.SetAttributeValue("max", (column - 1).ToString(CultureInfo.InvariantCulture));
                group.AddBeforeSelf(lower);
            }
            if (groupMax > column)
            {
                var upper = new XElement(group);
                upper.SetAttributeValue("min", (column + 1).ToString(CultureInfo.InvariantCulture));
                group.AddAfterSelf(upper);
            }
            group.SetAttributeValue("min", column.ToString(CultureInfo.InvariantCulture));
            group.SetAttributeValue("max", column.ToString(CultureInfo.InvariantCulture));
            group.SetAttributeValue("width", text);
            group.SetAttributeValue("customWidth", "1");
        }

        // ---------------- values ----------------

        public static int RowNumber(XElement row) => Int(XmlNames.Attr(row, "r")) ?? 0;

        /// <summary>
        /// NumberStyles.Integer allows a sign and surrounding whitespace, unlike the stricter check
        /// in RequireCellReferences. A null or unparsable value gives null.
        /// </summary>
        public static int? Int(string text)
            => int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
                ? value
                : null;
    }
}
