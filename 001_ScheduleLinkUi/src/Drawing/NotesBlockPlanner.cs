using ScheduleLink.Core.Excel;
using ScheduleLink.Core.Layout;

namespace ScheduleLink.Ui.Drawing;

/// <summary>
/// Re-flow of the notes area: a block of cell-notes is drawn as one paragraph per
/// line, with lists hung on a marker.
///
/// The width of a hanging indent is one width for the whole block, so the marks
/// of its lists line up in a column.
/// </summary>
public static class NotesBlockPlanner
{
    public const double DefaultHangingIndent = 0.25;

    /// <summary>
    /// Plans the block as paragraphs. Null when there are no lines, or when a line
    /// draws from more than one cell other than a marker cell followed by its body cell.
    /// </summary>
    public static PlannedNoteBlock Plan(
        IReadOnlyList<(NoteLine Line, IReadOnlyList<TextRun> Runs)> lines,
        LayoutRect bounds,
        Func<double, double> mapX,
        ITextMeasurer measurer)
    {
        if (lines.Count == 0)
        {
            return null;
        }

        foreach (var (line, runs) in lines)
        {
            // Counts the distinct source cells behind the line; only one cell, or a mark cell
            // whose text is the marker plus one body cell, can be re-flowed.
            var cells = runs.Select(r => r.Source).Distinct().Count();
            if (cells != 1
                && (cells != 2
                    || line.Marker == null
                    || runs[0].Text.Trim() != line.Marker))
            {
                return null;
            }
        }

        var bodyHeight = lines[0].Runs[0].Height;
        // When any line carries a mark, an unmarked line that is not a heading is read as the
        // wrapped tail of the list item above.
        var ringed = lines.Any(l => l.Line.Marker != null);
        var markers = new List<NoteListStyle>();
        var paragraphs = new List<(NoteListStyle Style, int Level, string Marker, List<NoteSpan> Spans)>();
        var hanging = 0d;
        foreach (var (line, runs) in lines)
        {
            var marker = line.Marker;
            var text = line.Text;
            // The mark is cut from the text so it is held only in the paragraph's Marker and not
            // drawn twice.
            if (marker != null && text.StartsWith(marker, StringComparison.Ordinal))
            {
                text = text[marker.Length..].TrimStart();
            }

            // The line's format is taken from its first run that is not the mark.
            var body = runs.FirstOrDefault(r => marker == null || r.Text.Trim() != marker) ?? runs[0];
            var span = new NoteSpan(text, body.Bold, body.Italic, body.Underline != UnderlineStyle.None);
            if (marker == null)
            {
                // With no paragraphs yet, last is the default tuple; the Count test guards every
                // use of it.
                var last = paragraphs.Count > 0 ? paragraphs[^1] : default;
                if (ringed && !line.IsHeading && paragraphs.Count > 0
                    && last.Style != NoteListStyle.None)
                {
                    // A wrapped line of the list item above.
                    last.Spans.Add(new NoteSpan(" ", span.Bold, span.Italic, span.Underline));
                    last.Spans.Add(span);
                }
                else
                {
                    paragraphs.Add((NoteListStyle.None, 0, null, [span]));
                }

                continue;
            }

            // Each list style takes the level of its first appearance: the first style seen is
            // level 0, the next new style level 1.
            var style = NoteMarkerValue.StyleOf(marker);
            if (!markers.Contains(style))
            {
                markers.Add(style);
            }

            paragraphs.Add((style, markers.IndexOf(style), marker, [span]));

            // A list hangs by the distance it was drawn with: the marker run's own
            // offset to the body run's. Without a body run, the measured width of
            // the mark is used instead.
            var markerRun = runs[0];
            var bodyRun = runs.FirstOrDefault(r => r.Source != markerRun.Source);
            // The drawn offset is used only when the first run is the mark itself; otherwise the
            // mark plus two spaces is measured, and never less than DefaultHangingIndent.
            var width = bodyRun != null && markerRun.Text.Trim() == marker
                ? mapX(bodyRun.X) - mapX(markerRun.X)
                : Math.Max(DefaultHangingIndent, measurer.MeasureWidth(marker + "  ", bodyHeight, markerRun.Bold));
            // The widest hang of any line is kept for the whole block, so every mark sits in one
            // column.
            hanging = Math.Max(hanging, width);
        }

        // A block with no list lines, or only zero or negative drawn offsets, falls back to the
        // default hang.
        if (hanging <= 0)
        {
            hanging = DefaultHangingIndent;
        }

        var allRuns = lines.SelectMany(l => l.Runs).ToList();
        // The block's left edge is the leftmost left-anchored run; with none, the mapped left of
        // the bounds.
        var x = allRuns.Where(r => r.Anchor == TextAnchor.Left).Select(r => mapX(r.X)).DefaultIfEmpty(mapX(bounds.X)).Min();
        var right = Math.Max(mapX(bounds.Right),
            allRuns.Select(r => mapX(r.X) + measurer.MeasureWidth(r.Text, r.Height, r.Bold)).DefaultIfEmpty(0).Max());
        var top = allRuns.Min(r => r.BaselineY);
        // Thirty percent of the text height is added below the last baseline, and one more text
        // height to the total height.
        var bottom = allRuns.Max(r => r.BaselineY) + bodyHeight * 0.30;
        return new PlannedNoteBlock(
            x,
            top,
            Math.Max(right - x, hanging * 2),
            bottom - top + bodyHeight,
            bodyHeight,
            hanging,
            paragraphs.Select(p => new NoteParagraph(p.Style, p.Level, p.Marker, p.Spans)).ToList(),
            allRuns[0].Source.ToString());
    }
}

/// <summary>One run of notes text, the style it is drawn in.</summary>
public sealed class NoteSpan
{
    public NoteSpan(string text, bool bold = false, bool italic = false, bool underline = false)
    {
        Text = text ?? string.Empty;
        Bold = bold;
        Italic = italic;
        Underline = underline;
    }

    public string Text { get; }
    public bool Bold { get; }
    public bool Italic { get; }
    public bool Underline { get; }

    public bool SameFormat(NoteSpan other)
    {
        return Bold == other.Bold && Italic == other.Italic && Underline == other.Underline;
    }
}

/// <summary>
/// One paragraph of a re-flowed notes block. A list's mark is held apart from its
/// text.
/// </summary>
public sealed class NoteParagraph
{
    public NoteParagraph(
        NoteListStyle style,
        int level,
        string marker,
        IReadOnlyList<NoteSpan> spans)
    {
        Style = style;
        // A negative level is clamped to 0.
        Level = Math.Max(0, level);
        Marker = string.IsNullOrWhiteSpace(marker) ? null : marker.Trim();
        Spans = Merge(spans ?? []);
        // Bullets and plain paragraphs have no number; numbered and lettered marks take their
        // position from NoteMarkerValue.Of.
        Number = style == NoteListStyle.Bullet || style == NoteListStyle.None
            ? null
            : NoteMarkerValue.Of(Marker);
    }

    public NoteListStyle Style { get; }
    public int Level { get; }
    public string Marker { get; }
    public int? Number { get; }
    public IReadOnlyList<NoteSpan> Spans { get; }

    public bool IsListed => Style != NoteListStyle.None;

    /// <summary>The paragraph's words, formatting left behind.</summary>
    public string Text => string.Concat(Spans.Select(s => s.Text));

    /// <summary>
    /// The paragraph as one line of words: the mark and the words.
    /// </summary>
    public string DisplayText =>
        (Marker == null ? string.Empty : Marker + " ") + Text.Replace('\n', ' ');

    private static IReadOnlyList<NoteSpan> Merge(IEnumerable<NoteSpan> spans)
    {
        var output = new List<NoteSpan>();
        foreach (var span in spans)
        {
            if (span.Text.Length == 0)
            {
                continue;
            }

            // CR LF, a lone CR and a vertical tab all become one line break, so later code meets
            // only "\n".
            var text = span.Text.Replace("\r\n", "\n").Replace('\r', '\n').Replace('\u000b', '\n');
            var merged = new NoteSpan(text, span.Bold, span.Italic, span.Underline);
            // Neighbouring spans of the same format are joined, so the spans list alternates
            // format at every step.
            if (output.Count > 0 && output[^1].SameFormat(merged))
            {
                output[^1] = new NoteSpan(output[^1].Text + merged.Text,
                    merged.Bold, merged.Italic, merged.Underline);
                continue;
            }

            output.Add(merged);
        }

        return output;
    }
}

public static class NoteMarkerValue
{
    /// <summary>
    /// The marker's list position, or null when it is not a numbered mark. Letters
    /// count a, b, ..., z, then aa, bb, and so on. A mark of more than one group,
    /// such as "1.1", has no single position.
    /// </summary>
    public static int? Of(string marker)
    {
        var core = Core(marker);
        // An empty core, or a mark like "1.1" with more than one group, has no single position.
        if (core.Length == 0 || Groups(marker) > 1)
        {
            return null;
        }

        if (core.All(char.IsDigit))
        {
            // "0" and digit strings too large for an int give null rather than a position.
            return int.TryParse(core, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var d) && d > 0
                ? d
                : null;
        }

        if (core.All(c => c >= 'a' && c <= 'z') || core.All(c => c >= 'A' && c <= 'Z'))
        {
            var first = char.ToLowerInvariant(core[0]);
            // Letters must all be the same one: "aa" is 27, "bb" is 28, "ab" is null.
            if (core.Any(c => char.ToLowerInvariant(c) != first))
            {
                return null;
            }

            return (core.Length - 1) * 26 + (first - 'a' + 1);
        }

        return null;
    }

    public static NoteListStyle StyleOf(string marker)
    {
        if (string.IsNullOrWhiteSpace(marker))
        {
            return NoteListStyle.None;
        }

        var core = Core(marker);
        // A mark with no letter or digit, such as a dash, is a bullet.
        if (core.Length == 0)
        {
            return NoteListStyle.Bullet;
        }

        if (core.All(char.IsDigit))
        {
            return NoteListStyle.Numbers;
        }

        if (core.All(c => c >= 'a' && c <= 'z'))
        {
            return NoteListStyle.LowerLetters;
        }

        // A mark mixing letters and digits, or cases, is styled as Numbers, though Of gives it no
        // position.
        return core.All(c => c >= 'A' && c <= 'Z')
            ? NoteListStyle.UpperLetters
            : NoteListStyle.Numbers;
    }

    /// <summary>
    /// Counts runs of letters or digits: "1.1" is 2, "(a)" is 1.
    /// </summary>
    private static int Groups(string marker)
    {
        var groups = 0;
        var inGroup = false;
        foreach (var c in marker ?? string.Empty)
        {
            var inner = char.IsLetterOrDigit(c);
            if (inner && !inGroup)
            {
                groups++;
            }

            inGroup = inner;
        }

        return groups;
    }

    private static string Core(string marker)
    {
        var core = new System.Text.StringBuilder();
        foreach (var c in (marker ?? string.Empty).Trim())
        {
            if (char.IsLetterOrDigit(c))
            {
                core.Append(c);
            }
        }

        return core.ToString();
    }
}

/// <summary>A block of re-flowed notes, with how far each paragraph hangs.</summary>
public sealed class PlannedNoteBlock
{
    public PlannedNoteBlock(
        double x,
        double firstBaselineY,
        double width,
        double height,
        double textHeight,
        double hangingIndent,
        IReadOnlyList<NoteParagraph> paragraphs,
        string sourceCell)
    {
        X = x;
        FirstBaselineY = firstBaselineY;
        Width = width;
        Height = height;
        TextHeight = textHeight;
        HangingIndent = hangingIndent;
        Paragraphs = paragraphs;
        SourceCell = sourceCell;
    }

    public double X { get; }

    public double FirstBaselineY { get; }

    public double Width { get; }

    public double Height { get; }

    public double TextHeight { get; }

    public double HangingIndent { get; }

    public IReadOnlyList<NoteParagraph> Paragraphs { get; }

    public string SourceCell { get; }

    public PlannedNoteBlock Moved(double dx, double dy)
    {
        return new PlannedNoteBlock(
            X + dx,
            FirstBaselineY + dy,
            Width,
            Height,
            TextHeight,
            HangingIndent,
            Paragraphs,
            SourceCell);
    }
}
