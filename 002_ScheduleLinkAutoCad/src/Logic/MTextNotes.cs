using System;
using System.Globalization;
using System.Text;

namespace ScheduleLink.AutoCad.Logic
{
    /// <summary>
    /// MTEXT contents for the notes list. Pure string work so the one fiddly part of the
    /// feature, the backslash paragraph property codes behind indented and hanging
    /// paragraphs, is tested without AutoCAD.
    /// </summary>
    public static class MTextNotes
    {
        public const char Tab = '\t';

        /// <summary>
        /// MTEXT contents for the given paragraphs. Listed paragraphs hang their marker
        /// by one indent, and each level indents by one more.
        /// </summary>
        public static string Contents(
            System.Collections.Generic.IReadOnlyList<ScheduleLink.Ui.Drawing.NoteParagraph> paragraphs,
            double indent, string font = "Arial Narrow")
        {
            if (paragraphs == null) throw new ArgumentNullException("paragraphs");
            // The negated test also rejects NaN, which fails every comparison.
            if (!(indent >= 0) || double.IsInfinity(indent)) throw new ArgumentOutOfRangeException("indent");

            var sb = new StringBuilder();
            for (var p = 0; p < paragraphs.Count; p++)
            {
                var paragraph = paragraphs[p];
                if (p > 0) sb.Append("\\P");

                // A listed paragraph at level 0 has its text at one indent and its marker pulled
                // back by one indent to the margin; with indent 0.25 and level 1 the text sits at
                // 0.5 and the marker at 0.25.
                var left = paragraph.IsListed ? indent * (paragraph.Level + 1) : indent * paragraph.Level;
                var first = paragraph.IsListed ? -indent : 0;
                // The tab stop is set at the left indent, so the tab written after a marker
                // carries the text to the hanging edge.
                sb.Append(ParagraphCode(first, left));

                if (paragraph.IsListed)
                    sb.Append(Escape(paragraph.Marker ?? Bullet(paragraph))).Append(Tab);

                foreach (var span in paragraph.Spans)
                {
                    // A line feed inside a span starts a new paragraph at the same left indent but
                    // with no hanging first line, so continued lines align with the text rather
                    // than the marker.
                    var lines = span.Text.Split('\n');
                    for (var l = 0; l < lines.Length; l++)
                    {
                        if (l > 0) sb.Append("\\P").Append(ParagraphCode(0, left));
                        // Empty pieces add no group, so two line feeds in a row leave a blank
                        // paragraph.
                        if (lines[l].Length > 0) sb.Append(Group(lines[l], span, font));
                    }
                }
            }

            return sb.ToString();
        }

        public static string ParagraphCode(double first, double left)
        {
            return @"\pxi" + Number(first) + ",l" + Number(left) + ",t" + Number(left) + ";";
        }

        /// <summary>
        /// Escapes backslashes and braces so text prints as itself, and turns tabs and
        /// line breaks into spaces.
        /// </summary>
        public static string Escape(string text)
        {
            /* AutoCAD reads %% as the start of a special character code and prints
               %%% as one percent sign, so text holding %% has each percent sign
               written that way. */
            var value = (text ?? string.Empty);
            // Doubling applies only when text already holds %%, so a single percent sign in other
            // text is left as typed.
            if (value.IndexOf("%%", StringComparison.Ordinal) >= 0)
                value = value.Replace("%", "%%%");

            var sb = new StringBuilder(value.Length);
            foreach (var ch in value)
            {
                switch (ch)
                {
                    case '\\': sb.Append(@"\\"); break;
                    case '{': sb.Append(@"\{"); break;
                    case '}': sb.Append(@"\}"); break;
                    case Tab: sb.Append(' '); break;
                    case '\n':
                    case '\r': sb.Append(' '); break;
                    default: sb.Append(ch); break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Reads the text back out of MTEXT contents: braces and underline codes are
        /// dropped, escaped characters kept, \P becomes a line feed, the tab code a
        /// backslash followed by t, and any other code is skipped up to its semicolon.
        /// </summary>
        public static string PlainText(string contents)
        {
            var text = new StringBuilder();
            for (var i = 0; i < contents.Length; i++)
            {
                switch (contents[i])
                {
                    case '{':
                    case '}':
                        continue;
                    // A backslash as the last character matches no case and falls to default, so
                    // it is kept as text.
                    case '\\' when i + 1 < contents.Length:
                        switch (contents[++i])
                        {
                            case 'L':
                            case 'l':
                                continue;
                            case 'P':
                                text.Append('\n');
                                continue;
                            case 't':
                                text.Append(@"\t");
                                continue;
                            case '\\':
                            case '{':
                            case '}':
                                text.Append(contents[i]);
                                continue;
                        }

                        // An unterminated code ends reading there, dropping the rest of the
                        // contents.
                        var end = contents.IndexOf(';', i);
                        if (end < 0) return text.ToString();
                        i = end;
                        continue;
                    default:
                        text.Append(contents[i]);
                        break;
                }
            }

            /* Escape wrote each percent sign of text holding %% as %%%, so that is
               taken back off. */
            return text.ToString().Replace("%%%", "%");
        }

        /// <summary>
        /// Plain spans are returned escaped with no braces, so unformatted text adds no group.
        /// </summary>
        private static string Group(string text, ScheduleLink.Ui.Drawing.NoteSpan span, string font)
        {
            var body = Escape(text);
            if (!span.Bold && !span.Italic && !span.Underline) return body;

            var group = new StringBuilder();
            group.Append('{');
            // Font, bold and italic are written together because one \f code sets them all;
            // underline alone leaves the font as it is.
            if (span.Bold || span.Italic)
                group.Append(@"\f").Append(font)
                     .Append("|b").Append(span.Bold ? '1' : '0')
                     .Append("|i").Append(span.Italic ? '1' : '0')
                     .Append("|c0|p34;");
            if (span.Underline) group.Append(@"\L");
            group.Append(body);
            if (span.Underline) group.Append(@"\l");
            group.Append('}');
            return group.ToString();
        }

        private static string Bullet(ScheduleLink.Ui.Drawing.NoteParagraph p)
        {
            return p.Style == ScheduleLink.Ui.Drawing.NoteListStyle.Bullet ? "•" : string.Empty;
        }

        /// <summary>
        /// At most six decimals, and a negative zero from -indent with indent 0 is written as 0.
        /// </summary>
        private static string Number(double value)
        {
            var text = value.ToString("0.######", CultureInfo.InvariantCulture);
            return text == "-0" ? "0" : text;
        }
    }
}
