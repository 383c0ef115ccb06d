using ScheduleLink.Core.Layout;

namespace ScheduleLink.Ui.Drawing;

public static class PreviewNoteText
{
    /// <summary>
    /// Splits a line into one of the block's list marks and the text after it. Null
    /// when the line does not open with a mark of the block followed by a space or
    /// a tab and some text.
    /// </summary>
    public static (string Marker, string Text)? Split(string line, PlannedNoteBlock block)
    {
        if (string.IsNullOrEmpty(line) || block == null)
        {
            return null;
        }

        // Longest marker first, so "1.1" is not taken for "1".
        foreach (var marker in block.Paragraphs
                     .Select(p => p.Marker)
                     .Where(m => !string.IsNullOrEmpty(m))
                     .Distinct()
                     .OrderByDescending(m => m!.Length))
        {
            // The mark must be followed by a space or tab, so "10 x" does not match a block mark
            // "1", nor does "1.5" match "1".
            if (!line.StartsWith(marker!, StringComparison.Ordinal)
                || line.Length <= marker.Length
                || line[marker.Length] != ' ' && line[marker.Length] != '\t')
            {
                continue;
            }

            var text = line[marker.Length..].TrimStart(' ', '\t');
            // A line of the mark and blanks only is not split, and a shorter mark is then tried.
            if (text.Length > 0)
            {
                return (marker, text);
            }
        }

        return null;
    }
}
