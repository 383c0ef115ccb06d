/*
 * Appends plain-text items to a workbook's shared string table and keeps its count attribute in
 * step with the cells that point into it. The constructor takes the table's XML root from the
 * PackageEditor and refuses a part that has no root. Add reuses a matching plain item or appends a
 * new one, and marks the part changed so the edit is saved. Release lowers the count when a cell
 * stops pointing at a shared item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using ScheduleLink.Core.Excel;
using ScheduleLink.Core.Packaging;

namespace ScheduleLink.Core.WriteBack
{
    /// <summary>Adds plain-string shared items and keeps spreadsheet reference counts truthful.</summary>
    internal sealed class SharedStringsWriter
    {
        private readonly PackageEditor _package;
        private readonly string _part;
        private readonly XElement _root;
        /// <summary>
        /// Built on the first Add and kept in step as items are appended, so the table is scanned
        /// only once.
        /// </summary>
        private Dictionary<string, int> _plain;

        public SharedStringsWriter(PackageEditor package, string part)
        {
            _package = package;
            _part = part;
            _root = package.Xml(part).Root ?? throw new WriteBackRefusedException(
                WriteBackRefusal.UnsupportedFile, "The shared string table is empty.", null);
        }

        public int Add(string text)
        {
            if (_plain == null)
            {
                _plain = new Dictionary<string, int>(StringComparer.Ordinal);
                int index = 0;
                foreach (XElement item in _root.Children("si"))
                {
                    List<XElement> children = item.Elements().ToList();
                    // Only an item whose single child is t counts as plain; items with runs are
                    // skipped but still advance the index, so positions stay true.
                    if (children.Count == 1 && children[0].Name.LocalName == "t")
                    {
                        string value = OoxmlText.ReadStringItem(item);
                        // If text repeats, the first index wins.
                        if (!_plain.ContainsKey(value)) _plain[value] = index;
                    }
                    index++;
                }
            }

            // The count rises on every Add, including a reused string, because count totals cell
            // references while uniqueCount totals items.
            AdjustCount(1);
            int shared;
            if (_plain.TryGetValue(text, out shared)) return shared;

            XNamespace ns = _root.Name.Namespace;
            _root.Add(new XElement(ns + "si", SpreadsheetText.TextElement(ns, text)));
            // The new item is the last one, so with 5 existing items its index is 5.
            int added = _root.Children("si").Count() - 1;
            _plain[text] = added;
            if (_root.Attr("uniqueCount") != null)
                _root.SetAttributeValue("uniqueCount", (added + 1).ToString(System.Globalization.CultureInfo.InvariantCulture));
            _package.MarkChanged(_part);
            return added;
        }

        public void Release()
        {
            AdjustCount(-1);
        }

        private void AdjustCount(int delta)
        {
            int count;
            if (!Int32.TryParse(_root.Attr("count"), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out count)) return;
            _root.SetAttributeValue("count",
                Math.Max(0, count + delta).ToString(System.Globalization.CultureInfo.InvariantCulture));
            _package.MarkChanged(_part);
        }
    }
}
