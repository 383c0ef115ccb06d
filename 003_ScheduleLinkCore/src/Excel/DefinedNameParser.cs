using System;
using System.Collections.Generic;
using System.Text;

namespace ScheduleLink.Core.Excel
{
    /// <summary>
    /// Splits a defined name formula into the area references it carries.
    /// The commas are part of the stored formula, so quoted sheet names are
    /// read character by character rather than parsed as whole references.
    /// </summary>
    public static class DefinedNameParser
    {
        public static IReadOnlyList<DefinedArea> ParseAreas(string formula)
        {
            // A null formula throws; an empty one yields no areas.
            if (formula == null) throw new ArgumentNullException(nameof(formula));

            var areas = new List<DefinedArea>();
            // A leading equals sign is dropped, so "=Sheet1!A1" and "Sheet1!A1" parse alike.
            foreach (string piece in SplitOutsideQuotes(formula.Trim().TrimStart('=')))
            {
                DefinedArea area;
                // Pieces that do not parse are skipped silently, so the result may be shorter than
                // the comma count suggests, or empty.
                if (TryParseArea(piece.Trim(), out area)) areas.Add(area);
            }
            return areas;
        }

        /// <summary>
        /// Breaks the formula on the commas that separate areas. A comma
        /// inside a quoted sheet name, and a doubled quote inside one, stay
        /// with that name.
        /// </summary>
        private static IEnumerable<string> SplitOutsideQuotes(string text)
        {
            var current = new StringBuilder();
            bool quoted = false;
            foreach (char c in text)
            {
                // A doubled quote flips the state twice and so leaves it unchanged, keeping
                // 'It''s, here' as one piece.
                if (c == '\'') quoted = !quoted;
                if (c == ',' && !quoted)
                {
                    yield return current.ToString();
                    current.Clear();
                    continue;
                }
                current.Append(c);
            }
            yield return current.ToString();
        }

        private static bool TryParseArea(string text, out DefinedArea area)
        {
            area = null;

            // The last unquoted bang is used, so a bang inside a quoted sheet name stays part of
            // the name.
            int bang = LastIndexOutsideQuotes(text, '!');
            string sheet = null;
            string reference = text;
            if (bang >= 0)
            {
                sheet = UnquoteSheet(text.Substring(0, bang));
                reference = text.Substring(bang + 1);
                // A malformed quoted sheet name, such as one missing its closing quote, drops the
                // whole area.
                if (sheet == null) return false;
            }

            CellRange range;
            if (!CellRange.TryParse(reference, out range)) return false;

            area = new DefinedArea(sheet, range);
            return true;
        }

        /// <summary>
        /// The last occurrence of <paramref name="target"/> not inside quotes,
        /// for a reference that applies to a quoted sheet name.
        /// </summary>
        private static int LastIndexOutsideQuotes(string text, char target)
        {
            bool quoted = false;
            int result = -1;
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '\'') quoted = !quoted;
                else if (text[i] == target && !quoted) result = i;
            }
            return result;
        }

        /// <summary>
        /// A sheet name with its surrounding quotes removed and doubled
        /// quotes undone, or null when the text is not a well formed name.
        /// Unquoted names are taken as they are.
        /// </summary>
        private static string UnquoteSheet(string text)
        {
            if (text.Length == 0) return null;
            if (text[0] != '\'') return text;
            // A lone quote fails here, since it needs both an opening and a closing quote.
            if (text.Length < 2 || text[text.Length - 1] != '\'') return null;
            // The two outer quotes are stripped and each doubled quote becomes one: 'It''s' gives
            // It's.
            return text.Substring(1, text.Length - 2).Replace("''", "'");
        }
    }
}
