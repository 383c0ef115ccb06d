using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

using ScheduleLink.Core.Packaging;

namespace ScheduleLink.Core.Excel
{
    internal static class OoxmlText
    {
        /// <summary>
        /// An escape is "_x" plus exactly four hex digits and "_", the form OOXML uses for
        /// characters XML cannot carry; "_x000D_" becomes a carriage return.
        /// </summary>
        private static readonly Regex Escape = new Regex("_x([0-9A-Fa-f]{4})_", RegexOptions.CultureInvariant);

        public static string Unescape(string text)
        {
            // Most strings hold no escape, so the regex is skipped and the same instance returned.
            if (text.IndexOf("_x", StringComparison.Ordinal) < 0)
            {
                return text;
            }

            return Escape.Replace(text, m =>
                ((char)int.Parse(m.Groups[1].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture)).ToString());
        }

        /// <summary>
        /// A shared string is either one <c>t</c> or a series of rich-text runs, each of
        /// which can carry its own formatting. Only a run's raised or lowered position is
        /// kept, as script characters; all other formatting is dropped.
        /// </summary>
        public static string ReadStringItem(XElement item)
        {
            XElement direct = XmlNames.Child(item, "t");
            // A plain t wins over any runs beside it; runs are read only when there is no direct
            // t.
            if (direct != null)
            {
                return Unescape(direct.Value);
            }

            StringBuilder builder = new StringBuilder();
            foreach (XElement run in XmlNames.Children(item, "r"))
            {
                StringBuilder piece = new StringBuilder();
                foreach (XElement text in XmlNames.Children(run, "t"))
                {
                    piece.Append(text.Value);
                }

                XElement runProperties = XmlNames.Child(run, "rPr");
                XElement vertAlign = runProperties == null ? null : XmlNames.Child(runProperties, "vertAlign");
                // Each run is unescaped and scripted on its own, so a raised run never spills its
                // script form onto its neighbours.
                builder.Append(Script(Unescape(piece.ToString()),
                    vertAlign == null ? null : XmlNames.Attr(vertAlign, "val")));
            }

            return builder.ToString();
        }

        // "⁰¹²³⁴⁵⁶⁷⁸⁹⁺⁻⁼⁽⁾" — the script forms of the characters an index needs. Characters
        // without a script form stay on the line, which is no worse than reading past them.
        private const string ScriptSource = "0123456789+-=()";
        private const string SuperscriptChars = "⁰¹²³⁴⁵⁶⁷⁸⁹⁺⁻⁼⁽⁾";
        private const string SubscriptChars = "₀₁₂₃₄₅₆₇₈₉₊₋₌₍₎";

        public static string Script(string text, string vertAlign)
        {
            string set = vertAlign == "superscript" ? SuperscriptChars : vertAlign == "subscript" ? SubscriptChars : null;
            if (set == null || text.Length == 0)
            {
                return text;
            }

            char[] result = new char[text.Length];
            for (int i = 0; i < text.Length; i++)
            {
                // A single character without a script form leaves the whole run unchanged, so a
                // run is never half raised: "x2" stays "x2", while "12" becomes "¹²".
                int at = ScriptSource.IndexOf(text[i]);
                if (at < 0)
                {
                    return text;
                }

                result[i] = set[at];
            }

            return new string(result);
        }

        public static string[] ReadSharedStrings(XDocument document)
        {
            XElement root = document.Root;
            // A document with no root gives an empty table rather than failing.
            return root == null
                ? new string[0]
                : XmlNames.Children(root, "si").Select(ReadStringItem).ToArray();
        }
    }
}
