using NumberFormat = global::ExcelNumberFormat.NumberFormat;

namespace ScheduleLink.Core.Formatting
{
    /// <summary>What a number format code does to the value it shows.</summary>
    public static class FormatCodeTokens
    {
        /// <summary>The code shows a date or a time of day (not an elapsed duration such as [h]:mm).</summary>
        public static bool IsDateTimeFormat(string formatCode)
        {
            if (string.IsNullOrEmpty(formatCode)) return false;
            var format = new NumberFormat(formatCode);
            return format.IsValid && format.IsDateTimeFormat;
        }

        /// <summary>
        /// The code's first section shows the value times 100: it has a "%" outside quoted text,
        /// escapes, fill and padding characters and [..] brackets.
        /// </summary>
        public static bool ScalesByPercent(string formatCode)
        {
            if (string.IsNullOrEmpty(formatCode)) return false;
            for (var i = 0; i < formatCode.Length; i++)
            {
                switch (formatCode[i])
                {
                    case ';':
                        return false;
                    case '%':
                        return true;
                    case '"':
                        i = formatCode.IndexOf('"', i + 1);
                        if (i < 0) return false;
                        break;
                    case ']':
                        break;
                    case '[':
                        i = formatCode.IndexOf(']', i + 1);
                        if (i < 0) return false;
                        break;
                    case '\\':
                    case '_':
                    case '*':
                        // The next character is shown literally or used as padding.
                        i++;
                        break;
                }
            }
            return false;
        }
    }
}
