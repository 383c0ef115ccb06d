/*
 * Rewrites one spreadsheet cell element in place. Each public method first strips the old type
 * attribute and any v or is children, then writes the new value and type: no type for numbers, d
 * for dates, b for booleans, and s or inlineStr for text. Text becomes a shared-string index when
 * a SharedStringsWriter was given, and is written inline otherwise. Because Reset releases a
 * shared reference and Text adds one, the table's count stays balanced when a shared text cell is
 * overwritten.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using ScheduleLink.Core.Excel;
using ScheduleLink.Core.Packaging;

namespace ScheduleLink.Core.WriteBack
{
    /// <summary>Writes one typed cell value; text goes to the shared string table when one is given.</summary>
    internal sealed class CellValueWriter
    {
        private readonly SharedStringsWriter _sharedStrings;

        public CellValueWriter(SharedStringsWriter sharedStrings)
        {
            _sharedStrings = sharedStrings;
        }

        public void Number(XElement c, double value)
        {
            Reset(c);
            SetValue(c, TypedValueParser.FormatNumber(value));
        }

        public void IsoDate(XElement c, DateTime value)
        {
            Reset(c);
            c.SetAttributeValue("t", "d");
            // A value whose time of day is zero is written as a date only; any other value keeps
            // hours, minutes and seconds, and its fractions are dropped.
            SetValue(c, value.ToString(value.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-ddTHH:mm:ss",
                CultureInfo.InvariantCulture));
        }

        public void Boolean(XElement c, bool value)
        {
            Reset(c);
            c.SetAttributeValue("t", "b");
            SetValue(c, value ? "1" : "0");
        }

        public void Text(XElement c, string text)
        {
            Reset(c);
            var ns = c.Name.Namespace;
            if (_sharedStrings != null)
            {
                c.SetAttributeValue("t", "s");
                SetValue(c, _sharedStrings.Add(text).ToString(CultureInfo.InvariantCulture));
            }
            else
            {
                c.SetAttributeValue("t", "inlineStr");
                Insert(c, new XElement(ns + "is", SpreadsheetText.TextElement(ns, text)));
            }
        }

        public void Clear(XElement c)
        {
            Reset(c);
        }

        private void Reset(XElement c)
        {
            // Only a cell that actually held a shared index (type s with a v) gave up a reference,
            // so only that case lowers the shared table's count.
            if (c.Attr("t") == "s" && c.Child("v") != null) _sharedStrings?.Release();
            // Setting the attribute to null removes it, which leaves a cell read as a plain number
            // unless a later step sets a type.
            c.SetAttributeValue("t", null);
            foreach (XElement old in c.Elements().Where(e => e.Name.LocalName == "v" || e.Name.LocalName == "is").ToList()) old.Remove();
        }

        private static void SetValue(XElement c, string value)
        {
            Insert(c, new XElement(c.Name.Namespace + "v", value));
        }

        private static void Insert(XElement c, XElement child)
        {
            XElement ext = c.Child("extLst");
            // New children go ahead of any extLst, so extLst stays the cell's last element.
            if (ext != null) ext.AddBeforeSelf(child); else c.Add(child);
        }
    }
}
