using System.Globalization;

namespace ScheduleLink.Ui.Hosting;

/// <summary>
/// The names and numbers for the next drawing or sheet when a table overflows.
/// </summary>
public static class OverflowNames
{
    /// <summary>
    /// "A24-AB-008" becomes "A24-AB-009": the last number in the text moves up one, keeping
    /// its padding. <c>null</c> when the text holds no number.
    /// </summary>
    public static string? NextNumber(string number)
    {
        var text = (number ?? string.Empty).Trim();

        var end = text.Length;
        // The last run of digits is found from the end, so in "A24-AB-008" it is "008" and "24"
        // stays as it is.
        while (end > 0 && !char.IsDigit(text[end - 1]))
        {
            end--;
        }
        if (end == 0)
        {
            return null;
        }

        var start = end;
        while (start > 0 && char.IsDigit(text[start - 1]))
        {
            start--;
        }

        var digits = text.Substring(start, end - start);
        // A digit run too long for a long, or digits char.IsDigit accepts outside 0-9, fail to
        // parse and give null.
        if (!long.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out var value))
        {
            return null;
        }

        // Padded: "P01" becomes "P02" rather than "P2".
        var incremented = (value + 1).ToString(CultureInfo.InvariantCulture).PadLeft(digits.Length, '0');
        // The padding only ever widens the number: "99" becomes "100", never gets cut.
        return text.Substring(0, start) + incremented + text.Substring(end);
    }

    /// <summary>
    /// The sheet number found in this file name, or none.
    ///
    /// The longest match wins: "1" and "11" can both be found in "11-rev-B.dwg".
    /// </summary>
    public static string? SheetNumberIn(IEnumerable<string> attributeValues, string fileName)
    {
        var name = fileName ?? string.Empty;
        return (attributeValues ?? Enumerable.Empty<string>())
            .Select(v => (v ?? string.Empty).Trim())
            .Where(v => v.Length > 0 && v.Any(char.IsDigit))
            .Where(v => name.IndexOf(v, StringComparison.OrdinalIgnoreCase) >= 0)
            .OrderByDescending(v => v.Length)
            .FirstOrDefault();
    }

    /// <summary>
    /// The name of the next drawing after <paramref name="fileName"/>: where the name carries
    /// <paramref name="sheetNumber"/>, that number moves up one; otherwise the first number in
    /// the name moves up, and a name without a number gets " (2)".
    /// </summary>
    public static string NextDrawingName(string fileName, string? sheetNumber)
    {
        var name = (fileName ?? string.Empty).Trim();

        // The sheet number is used only when it can be moved up and appears in the name (case
        // ignored); otherwise the first number in the name moves up.
        if (!string.IsNullOrWhiteSpace(sheetNumber))
        {
            var next = NextNumber(sheetNumber);
            if (next != null)
            {
                var carried = name.IndexOf(sheetNumber.Trim(), StringComparison.OrdinalIgnoreCase);
                if (carried >= 0)
                {
                    return name.Substring(0, carried) + next + name.Substring(carried + sheetNumber.Trim().Length);
                }
            }
        }

        if (Digits(name))
        {
            return MoveUpFirstNumber(name);
        }
        return name + " (2)";
    }

    /// <summary>
    /// Steps on from <paramref name="start"/> until a name that does not exist, at most
    /// 1000 times.
    /// </summary>
    public static (string Name, string Number) FreeDrawingName(string start, string number, Func<string, bool> exists)
    {
        if (exists == null) throw new ArgumentNullException(nameof(exists));

        var name = start;
        var nextNumber = number;
        // Each step moves up the name and the number together, so they stay in step. A number that
        // cannot move up is kept as it is.
        for (var i = 0; i < 1000 && exists(name); i++)
        {
            var following = NextNumber(nextNumber);
            name = NextDrawingName(name, nextNumber);
            nextNumber = following ?? nextNumber;
        }
        return (name, nextNumber);
    }

    /// <summary>
    /// What is wrong with a drawing name the user typed, or <c>null</c> when it will do.
    /// </summary>
    public static string? Problem(string? name)
    {
        var n = (name ?? string.Empty).Trim();
        if (n.Length == 0)
        {
            return "Type a name for the new drawing.";
        }
        // The fixed list is checked as well as the platform's invalid characters, so the same
        // characters are turned down on every operating system.
        if (n.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || n.IndexOfAny(new[] { '<', '>', ':', '"', '/', '\\', '|', '?', '*' }) >= 0)
        {
            return "A drawing name cannot contain \\ / : * ? \" < > |.";
        }
        // This also turns down a name made only of dots, such as "..".
        if (n.EndsWith(".", StringComparison.Ordinal))
        {
            return "A drawing name cannot end with a dot.";
        }
        return null;
    }

    static bool Digits(string s) => s.Any(char.IsDigit);

    static string MoveUpFirstNumber(string name)
    {
        var start = 0;
        while (start < name.Length && !char.IsDigit(name[start])) start++;
        var end = start;
        while (end < name.Length && char.IsDigit(name[end])) end++;
        // Digits has already found a digit, so this run is never empty and NextNumber never gets
        // null here.
        return name.Substring(0, start) + NextNumber(name.Substring(start, end - start)) + name.Substring(end);
    }
}
