using System;
using System.Collections.Generic;
using System.Globalization;
using NumberFormat = global::ExcelNumberFormat.NumberFormat;

namespace ScheduleLink.Core.Formatting
{
    /// <summary>
    /// The text Excel shows for a cell value under its number format, in the current culture
    /// (ExcelNumberFormat does the formatting). A format code it cannot read shows the value as
    /// General does.
    /// </summary>
    public class CellTextFormatter
    {
        private readonly Dictionary<string, NumberFormat> _formats = new Dictionary<string, NumberFormat>(StringComparer.Ordinal);

        public string FormatNumber(double value, string formatCode, bool date1904)
        {
            var format = Format(formatCode) ?? Format("General")!;
            try
            {
                return format.Format(value, CultureInfo.CurrentCulture, date1904) ?? string.Empty;
            }
            catch (Exception ex) when (ex is ArgumentException || ex is FormatException || ex is OverflowException || ex is InvalidOperationException)
            {
                // A date format given a value outside Excel's date range, for example.
                return value.ToString("G11", CultureInfo.CurrentCulture);
            }
        }

        /// <summary>Text goes through the format's text section ("@"); a format without one shows the text as it is.</summary>
        public string FormatText(string text, string formatCode)
        {
            var format = Format(formatCode);
            return format == null ? text : format.Format(text, CultureInfo.CurrentCulture) ?? text;
        }

        private NumberFormat? Format(string formatCode)
        {
            var code = string.IsNullOrEmpty(formatCode) ? "General" : formatCode;
            lock (_formats)
            {
                if (!_formats.TryGetValue(code, out var format))
                    _formats[code] = format = new NumberFormat(code);
                return format.IsValid ? format : null;
            }
        }
    }
}
