namespace ScheduleLink.Ui.Drawing;

/// <summary>
/// What a font is called, for the parts that must choose one the machine has.
/// </summary>
public static class FontNames
{
    private static readonly string[] WidthWords = [" Narrow", " Condensed"];

    /// <summary>
    /// The family a condensed name keeps its width on. Null for a name with no
    /// width word.
    /// </summary>
    public static string? CondensedParent(string? name)
    {
        var font = (name ?? string.Empty).Trim();
        foreach (var word in WidthWords)
        {
            // The name must be longer than the width word, so " Narrow" on its own gives null
            // rather than an empty family.
            if (font.Length > word.Length && font.EndsWith(word, StringComparison.OrdinalIgnoreCase))
            {
                return font[..^word.Length].TrimEnd();
            }
        }

        return null;
    }
}
