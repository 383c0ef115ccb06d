/*
 * Reads a table part's name, cell range, header row count and totals row count, and tells whether
 * a cell falls in the header rows or the totals rows.
 */
using System;
using System.Xml.Linq;
using ScheduleLink.Core.Excel;
using ScheduleLink.Core.Packaging;

namespace ScheduleLink.Core.WriteBack
{
    internal sealed class ExcelTable
    {
        private ExcelTable(string name, CellRange range, int headerRows, int totalsRows)
        {
            Name = name;
            Range = range;
            HeaderRows = headerRows;
            TotalsRows = totalsRows;
        }

        public string Name { get; }
        public CellRange Range { get; }
        public int HeaderRows { get; }
        public int TotalsRows { get; }

        public bool IsHeaderCell(CellReference cell)
        {
            // Header rows are the first HeaderRows rows of the range. Example: A1:C10 with one
            // header row matches only row 1.
            return HeaderRows > 0 && Range.Contains(cell) && cell.Row < Range.First.Row + HeaderRows;
        }

        public bool IsTotalsCell(CellReference cell)
        {
            // Totals rows are the last TotalsRows rows. With A1:C10 and one totals row, only row
            // 10 matches.
            return TotalsRows > 0 && Range.Contains(cell) && cell.Row > Range.Last.Row - TotalsRows;
        }

        public static ExcelTable Parse(XElement root)
        {
            if (root == null || root.Name.LocalName != "table")
                return null;
            if (!CellRange.TryParse(XmlNames.Attr(root, "ref"), out var range))
                return null;
            // headerRowCount defaults to 1 and totalsRowCount to 0. A non-table root or an
            // unparsable ref gives null instead of throwing.
            return new ExcelTable(XmlNames.Attr(root, "displayName") ?? XmlNames.Attr(root, "name") ?? "Table",
                range,
                SheetXml.Int(XmlNames.Attr(root, "headerRowCount")) ?? 1,
                SheetXml.Int(XmlNames.Attr(root, "totalsRowCount")) ?? 0);
        }
    }
}
