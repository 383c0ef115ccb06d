using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace ScheduleLink.Core.WriteBack
{
    // ST_Xstring escaping: a literal "_xHHHH_" in the text has its underscore
    // escaped as "_x005F_", and any character XML 1.0 cannot carry is written
    // as "_xHHHH_". Tab and line feed are written natively.
    internal static class SpreadsheetText
    {
        static readonly Regex LiteralEscape =
            new(@"_(x[0-9A-Fa-f]{4}_)", RegexOptions.CultureInvariant);

        public static string Escape(string text)
        {
            // A literal "_x000A_" in the text must not be read back as an escape.
            var escaped = LiteralEscape.Replace(text, "_x005F_$1");
            var builder = new StringBuilder(escaped.Length);
            for (var i = 0; i < escaped.Length; i++)
            {
                var ch = escaped[i];
                // Carriage return and other control characters below 0x20 are escaped, and U+FFFE
                // and U+FFFF are not XML characters. For example, '\r' becomes "_x000D_".
                var native = ch == '\t' || ch == '\n' || ch >= 0x20 && ch is not '\uFFFE' and not '\uFFFF';
                if (char.IsHighSurrogate(ch) && i + 1 < escaped.Length && char.IsLowSurrogate(escaped[i + 1]))
                {
                    builder.Append(ch).Append(escaped[++i]); // a complete surrogate pair is written as is
                    continue;
                }
                // Each half of a broken pair is escaped by itself, for example "_xD800_".
                if (char.IsSurrogate(ch))
                    native = false; // an unpaired surrogate is not a character at all
                if (native)
                    builder.Append(ch);
                else
                    builder.Append("_x")
                        .Append(((int)ch).ToString("X4", CultureInfo.InvariantCulture))
                        .Append('_');
            }
            return builder.ToString();
        }

        // xml:space only where leading or trailing space or a line break would
        // otherwise be lost.
        public static XElement TextElement(XNamespace ns, string text)
        {
            var escaped = Escape(text);
            var element = new XElement(ns + "t", escaped);
            // The check runs on the escaped text, so an escaped control character at either end
            // does not count as whitespace. A tab or line feed still does.
            if (escaped.Length > 0 && (char.IsWhiteSpace(escaped[0]) || char.IsWhiteSpace(escaped[escaped.Length - 1])
                                                                     || escaped.IndexOf('\n') >= 0))
                element.SetAttributeValue(XNamespace.Xml + "space", "preserve");
            return element;
        }
    }
}
