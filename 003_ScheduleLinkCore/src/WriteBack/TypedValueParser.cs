/*
 * Classifies text typed into a cell as a number, a date or one of several rejected kinds, and
 * builds the messages shown for a rejection. ParseNumber trims the text, strips an optional
 * percent sign, and screens out empty text, non-finite words, exponents and leading zeros. It then
 * reads what remains twice: once with period-decimal, comma-group rules, and once, when the
 * culture uses other separators, with a pattern built from that culture's separators. Two readings
 * that disagree give Ambiguous, which Explain and Unambiguous turn into a message showing both
 * values. TryParseDate refuses anything either number reading accepts before it tries date
 * parsing.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace ScheduleLink.Core.WriteBack;

internal static class TypedValueParser
{
    /// <summary>
    /// Optional sign, then an integer part that is 0, ungrouped digits, or one to three digits
    /// followed by comma groups of exactly three, with an optional period and fraction; a bare ".5"
    /// also matches. "1,234.5" and "5." match, while "1,23" and "01" do not.
    /// </summary>
    private static readonly Regex PlainNumber = new(@"^[+-]?(?:(?:0|[1-9][0-9]*|[1-9][0-9]{0,2}(?:,[0-9]{3})+)(?:\.[0-9]*)?|\.[0-9]+)$", RegexOptions.CultureInvariant);
    /// <summary>
    /// A zero followed by another digit, as in "007" or "-01".
    /// </summary>
    private static readonly Regex LeadingZeroPattern = new(@"^[+-]?0[0-9]", RegexOptions.CultureInvariant);
    /// <summary>
    /// A mantissa that may hold any of the separator characters, then e or E and an integer
    /// exponent, so "1.5e3" and "1 234e2" are caught before either number reading runs.
    /// </summary>
    private static readonly Regex ExponentPattern = new(@"^[+-]?(?:[0-9][0-9.,'\u2019\u00A0\u202F ]*|[.,][0-9]+)[eE][+-]?[0-9]+$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Only digits and commas, with at most one period.
    /// </summary>
    private static readonly Regex DigitsAndCommas = new(@"^[+-]?[0-9,]*\.?[0-9,]*$", RegexOptions.CultureInvariant);
    /// <summary>
    /// At least one digit, with every other character a period, comma, apostrophe or space variant;
    /// used only to report BadGrouping under a local format.
    /// </summary>
    private static readonly Regex DigitsAndSeparators = new(@"^[+-]?[0-9.,'\u2019\u00A0\u202F ]*[0-9][0-9.,'\u2019\u00A0\u202F ]*$", RegexOptions.CultureInvariant);
    private static readonly Regex NonFiniteWord = new(@"^[+-]?(?:nan|inf|infinity|\u221E)$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    /// <summary>
    /// Ordinary space, no-break space and narrow no-break space are accepted for one another when
    /// the culture groups with any of them.
    /// </summary>
    private static readonly string[] SpaceGroupSeparators = { " ", "\u00A0", "\u202F" };

    public static TypedNumberKind ParseNumber(string? text, bool allowPercent, out double value) =>
        ParseNumber(text, allowPercent, CultureInfo.InvariantCulture, out value, out _);

    /// <summary>
    /// value holds the local reading and alternative the period-decimal reading; they differ only
    /// when the result is Ambiguous.
    /// </summary>
    public static TypedNumberKind ParseNumber(string? text, bool allowPercent, CultureInfo? culture,
        out double value, out double alternative)
    {
        value = 0;
        alternative = 0;
        var s = (text ?? string.Empty).Trim();
        var percent = false;
        if (allowPercent && s.EndsWith("%", StringComparison.Ordinal))
        {
            percent = true;
            s = s.Substring(0, s.Length - 1).TrimEnd();
        }
        if (s.Length == 0) return TypedNumberKind.NotANumber;
        if (NonFiniteWord.IsMatch(s)) return TypedNumberKind.NonFinite;
        if (ExponentPattern.IsMatch(s)) return TypedNumberKind.Exponent;
        // "007" and "00.5" give LeadingZero, while "0.5" is exempted by the "0." check.
        if (LeadingZeroPattern.IsMatch(s) && DigitsAndCommas.IsMatch(s)
            && !s.TrimStart('+', '-').StartsWith("0.", StringComparison.Ordinal))
        {
            return TypedNumberKind.LeadingZero;
        }
        var nf = LocalFormat(culture);
        var invariant = ReadInvariant(s, out var inv);
        var local = invariant;
        var loc = inv;
        if (nf is not null)
        {
            local = Read(s, nf, out loc) ? TypedNumberKind.Number : TypedNumberKind.NotANumber;
        }
        TypedNumberKind kind;
        // With a comma decimal and a period group, "1,500" reads locally as 1.5 and invariantly as
        // 1500, so the result is Ambiguous. "1,5" fails the invariant grouping and is a plain
        // Number.
        if (local == TypedNumberKind.Number && invariant == TypedNumberKind.Number)
        {
            value = loc;
            alternative = inv;
            kind = SameNumber(loc, inv) ? TypedNumberKind.Number : TypedNumberKind.Ambiguous;
        }
        else if (local == TypedNumberKind.Number)
        {
            value = alternative = loc;
            kind = TypedNumberKind.Number;
        }
        else if (invariant == TypedNumberKind.Number || invariant == TypedNumberKind.NonFinite)
        {
            value = alternative = inv;
            kind = invariant;
        }
        else
        {
            // Text made of digits and separators that neither reading accepts is reported as a
            // grouping mistake rather than as plain garbage.
            if (nf is not null && DigitsAndSeparators.IsMatch(s) && s.IndexOfAny(new[] { ',', '.' }) >= 0)
                return TypedNumberKind.BadGrouping;
            return invariant;
        }
        if (kind == TypedNumberKind.NonFinite) return kind;
        if (percent)
        {
            // Both readings are scaled so that "50%" yields 0.5.
            value /= 100;
            alternative /= 100;
        }
        if (double.IsNaN(value) || double.IsInfinity(value) || double.IsNaN(alternative)
            || double.IsInfinity(alternative))
        {
            return TypedNumberKind.NonFinite;
        }
        return kind;
    }

    /// <summary>A number rendered in the culture's format, padded with zeros while its local and
    /// period-decimal readings still differ.</summary>
    public static string Unambiguous(double value, CultureInfo? culture)
    {
        var c = culture ?? CultureInfo.InvariantCulture;
        var text = value.ToString("0.###############", c);
        var decimalSeparator = c.NumberFormat.NumberDecimalSeparator;
        // With a comma decimal and a period group, 1.234 renders as "1,234", which is Ambiguous;
        // one appended zero gives "1,2340", which no longer fits comma grouping. Text without a
        // decimal separator is never padded, and at most three zeros are added.
        for (var i = 0; i < 3 && text.IndexOf(decimalSeparator, StringComparison.Ordinal) >= 0
                && ParseNumber(text, false, c, out _, out _) == TypedNumberKind.Ambiguous; i++)
        {
            text += "0";
        }
        return text;
    }

    private static NumberFormatInfo? LocalFormat(CultureInfo? culture)
    {
        // Returns null when the culture reads numbers the same way as the invariant rules, so
        // ParseNumber and TryParseDate skip the second reading.
        if (culture is null || culture.Equals(CultureInfo.InvariantCulture)) return null;
        var nf = culture.NumberFormat;
        return nf.NumberDecimalSeparator == "." && nf.NumberGroupSeparator == "," ? null : nf;
    }

    private static TypedNumberKind ReadInvariant(string s, out double value)
    {
        value = 0;
        if (!PlainNumber.IsMatch(s))
        {
            // A mis-grouped comma number such as "1,23" becomes BadGrouping, and anything else
            // becomes NotANumber.
            return DigitsAndCommas.IsMatch(s) && s.IndexOf(',') >= 0
                ? TypedNumberKind.BadGrouping
                : TypedNumberKind.NotANumber;
        }
        // Commas are stripped because PlainNumber already proved they sit only on valid
        // three-digit group boundaries; an overflow to infinity makes TryDouble fail, giving
        // NonFinite.
        if (!TryDouble(s.Replace(",", string.Empty), out value))
        {
            return TypedNumberKind.NonFinite;
        }
        return TypedNumberKind.Number;
    }

    private static bool Read(string s, NumberFormatInfo nf, out double value)
    {
        value = 0;
        var dec = nf.NumberDecimalSeparator;
        if (string.IsNullOrEmpty(dec)) return false;
        var groups = new System.Collections.Generic.List<string>();
        var group = nf.NumberGroupSeparator ?? string.Empty;
        // A right single quote group separator also accepts a typed apostrophe, so "1'234" reads
        // as 1234 when the culture groups with ’.
        if (Array.IndexOf(SpaceGroupSeparators, group) >= 0)
        {
            groups.AddRange(SpaceGroupSeparators);
        }
        else if (group.Length > 0)
        {
            groups.Add(group);
        }
        if (group == "\u2019")
        {
            groups.Add("'");
        }
        // A group separator equal to the decimal separator is dropped so that the decimal
        // separator is never stripped as grouping.
        groups.RemoveAll(g => g == dec);
        // With no group separators left, "(?!)" never matches, which disables the grouped branch
        // of the pattern.
        var groupAlt = groups.Count == 0 ? "(?!)" : "(?:" + string.Join("|", groups.Select(Regex.Escape)) + ")";
        var decAlt = Regex.Escape(dec);
        // grouped needs a complete group of three DIGITS, so the pattern and the strip below agree;
        // a space is the usual group separator, but a space not followed by three digits is a typo
        // ("5 0.30" for 50.30), and a trailing "'" must not be stripped as if it grouped.
        var pattern = $"^[+-]?(?:(?:0|[1-9][0-9]*|[1-9][0-9]{{0,2}}(?:{groupAlt}[0-9]{{3}})+)(?:{decAlt}[0-9]*)?|{decAlt}[0-9]+)$";
        if (!Regex.IsMatch(s, pattern, RegexOptions.CultureInvariant))
        {
            return false;
        }
        var plain = s;
        foreach (var g in groups)
        {
            plain = plain.Replace(g, string.Empty);
        }
        // Groups are removed before the decimal separator is mapped to a period, so the invariant
        // parse sees only digits, a sign and one period.
        plain = plain.Replace(dec, ".");
        return TryDouble(plain, out value);
    }

    private static bool TryDouble(string plain, out double value)
    {
        try
        {
            // On failure, value is set to positive infinity, so callers treat unparsable or
            // overflowing text as non-finite.
            if (!double.TryParse(plain, NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign,
                    CultureInfo.InvariantCulture, out value))
            {
                value = double.PositiveInfinity;
                return false;
            }
        }
        catch (OverflowException)
        {
            value = double.PositiveInfinity;
            return false;
        }
        // A parse that succeeds but produces infinity, as with a several-hundred-digit string,
        // also returns false.
        return !(double.IsNaN(value) || double.IsInfinity(value));
    }

    private static bool SameNumber(double a, double b) => a.Equals(b);

    /// <summary>Whether text reads as a date or time rather than a number.</summary>
    public static bool TryParseDate(string text, CultureInfo? culture, out DateTime value, out bool hasDate)
    {
        hasDate = false;
        value = default;
        var s = text.Trim();
        // text must not be null; DescribeDate substitutes an empty string for null.
        if (s.Length == 0 || PlainNumber.IsMatch(s)) return false;
        // A number in the local format is a number, not a date.
        var nfmt = LocalFormat(culture);
        if (nfmt is not null && Read(s, nfmt, out _)) return false;
        if (!DateTime.TryParse(s, culture ?? CultureInfo.InvariantCulture,
                DateTimeStyles.AllowInnerWhite | DateTimeStyles.AllowLeadingWhite
                | DateTimeStyles.AllowTrailingWhite | DateTimeStyles.NoCurrentDateDefault, out value))
        {
            // Fall back to the invariant reading.
            if (culture is null || culture.Equals(CultureInfo.InvariantCulture)
                || !DateTime.TryParse(s, CultureInfo.InvariantCulture,
                    DateTimeStyles.AllowInnerWhite | DateTimeStyles.AllowLeadingWhite
                    | DateTimeStyles.AllowTrailingWhite | DateTimeStyles.NoCurrentDateDefault, out value))
            {
                return false;
            }
        }
        // NoCurrentDateDefault leaves a time-only entry on 1 January 0001, so "14:30" gives
        // hasDate false; a typed date of that exact day also counts as no date.
        hasDate = value.Date != DateTime.MinValue.Date;
        return true;
    }

    /// <summary>
    /// A date renders as "d MMMM yyyy" in the culture, with " HH:mm" added only when a time is set;
    /// a time alone renders as "14:30" or "00:00". Text that is not a date gives null.
    /// </summary>
    public static string? DescribeDate(string text, CultureInfo? culture) =>
        TryParseDate(text ?? string.Empty, culture, out var value, out var hasDate)
            ? (hasDate ? value.ToString("d MMMM yyyy", culture ?? CultureInfo.InvariantCulture)
                         + (value.TimeOfDay == TimeSpan.Zero ? string.Empty : value.ToString(" HH:mm", CultureInfo.InvariantCulture))
                : (value.TimeOfDay == TimeSpan.Zero ? "00:00" : value.ToString("HH:mm", CultureInfo.InvariantCulture)))
            : null;

    /// <summary>A number in the invariant round-trip form (shortest text that reads back to the same double).</summary>
    public static string FormatNumber(double value) => value.ToString("R", CultureInfo.InvariantCulture);

    public static string Explain(TypedNumberKind kind, string typed) =>
        Explain(kind, typed, CultureInfo.InvariantCulture);

    /// <summary>
    /// kind is expected to come from ParseNumber with the same culture and allowPercent. Ambiguous
    /// arises only when LocalFormat returned a format, which requires a non-null culture.
    /// </summary>
    public static string Explain(TypedNumberKind kind, string typed, CultureInfo? culture,
        bool allowPercent = false)
    {
        var nf = LocalFormat(culture);
        if (kind == TypedNumberKind.Ambiguous)
        {
            ParseNumber(typed, allowPercent, culture, out var localReading, out var periodReading);
            // The readings were divided by 100 for a percent, so they are scaled back up before
            // the % is re-added. For "1,500" with a comma decimal, the two texts are "1,5" and
            // "1500".
            var scale = allowPercent && typed.Trim().EndsWith("%", StringComparison.Ordinal) ? 100 : 1;
            var localText = Unambiguous(localReading * scale, culture) + (scale == 100 ? "%" : string.Empty);
            var periodText = Unambiguous(periodReading * scale, culture) + (scale == 100 ? "%" : string.Empty);
            return $"\"{typed}\" can be read as two different numbers: {localText} (the Windows number format, "
                + $"{culture!.NumberFormat.NumberDecimalSeparator} for decimals) or {periodText} (a period for decimals). "
                + $"Type {localText} or {periodText}, without a thousands separator.";
        }
        // Without a local format, a grouping error falls through to the comma-thousands message.
        if (kind == TypedNumberKind.BadGrouping && nf is not null)
        {
            return $"\"{typed}\" is not a number: with the Windows number format, numbers are written like "
                + $"{1234.5.ToString("#,##0.0", culture)} or {1234.5.ToString("0.0", culture)}.";
        }
        return ExplainInvariant(kind, typed);
    }

    /// <summary>Invariant (period-decimal, comma-grouped) explanation of a rejected number.</summary>
    private static string ExplainInvariant(TypedNumberKind kind, string typed)
    {
        // Any kind not listed, including Ambiguous when there is no local format, gets the generic
        // message.
        return kind switch
        {
            TypedNumberKind.LeadingZero =>
                $"\"{typed}\" has leading zeros, which only a text cell can keep.",
            TypedNumberKind.Exponent =>
                $"\"{typed}\" looks like scientific notation, which Schedule Link does not convert. Type the number in full.",
            TypedNumberKind.BadGrouping =>
                $"\"{typed}\" is not a number: commas may only separate thousands (as in 1,234.5).",
            TypedNumberKind.NonFinite =>
                $"\"{typed}\" is not a finite number.",
            _ => $"\"{typed}\" is not a number."
        };
    }
}
