using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using ScheduleLink.Core.Excel;
using ScheduleLink.Core.Layout;
using ScheduleLink.Ui.Drawing;

namespace ScheduleLink.Ui.Links;

/// <summary>
/// What a link does when it draws an Excel worksheet: sheet, range, titles, line
/// style and weights, font and split settings. Stored on the link as a single
/// escaped <c>key=value;...</c> text token (see <see cref="Serialize"/>).
/// </summary>
public sealed class LinkOptions
{
    /// <summary>Thinnest line weight (point), and the bottom bound in deserialization and <see cref="Problems"/>.</summary>
    public const int MinLineWeight = 1;

    /// <summary>Thickest line weight (point), and the upper bound in deserialization and <see cref="Problems"/>.</summary>
    public const int MaxLineWeight = 5;

    /// <summary>Narrowest Excel-style column width (50%), and the lower bound in
    /// deserialization and <see cref="Problems"/>.</summary>
    public const int MinColumnWidthPercent = 50;

    /// <summary>Widest Excel-style column width (300%), and the upper bound in
    /// deserialization and <see cref="Problems"/>.</summary>
    public const int MaxColumnWidthPercent = 300;

    /// <summary>
    /// Written first as "v" in every token; Parse has no case for "v", so it is never read back.
    /// </summary>
    private const string FormatVersion = "1";

    /// <summary>Null or empty = the link's default sheet ("sheet" token).</summary>
    public string? SheetName { get; set; }

    /// <summary>
    /// Range choice ("mode" token): written as "range" for
    /// <see cref="DrawRangeMode.Range"/> and as "default" otherwise.
    /// </summary>
    public DrawRangeMode RangeMode { get; set; }

    /// <summary>
    /// The explicit "A1:H20" text when <see cref="RangeMode"/> is
    /// <see cref="DrawRangeMode.Range"/>. Kept as the authored text, not a
    /// resolved <see cref="CellRange"/>.
    /// </summary>
    public string? Range { get; set; }

    /// <summary>
    /// Title rows. Null means automatic detection (stored as "auto").
    /// </summary>
    public int? TitleRows { get; set; }

    /// <summary>
    /// Use the line weight named by the chosen line style ("lsw" token) instead of
    /// <see cref="LineWeight"/>.
    /// </summary>
    public bool UseStyleWeight { get; set; }

    /// <summary>
    /// Draw each element of the table at its own weight and color ("roles" token
    /// and the "rl.&lt;role&gt;" tokens).
    /// </summary>
    public bool PerRoleLines { get; set; }

    /// <summary>
    /// The line for one element — the stored override, or the base line (the line
    /// style with <see cref="LinkOptions.LineWeight"/>, or the style's own weight when
    /// <see cref="UseStyleWeight"/> is on) when the user has not colored that element.
    /// </summary>
    public LineSpec RoleLine(LineRole role)
    {
        // Weight 0 in the fallback stands for "use the style's own weight" when UseStyleWeight is
        // on. No override is stored here, so HasRoleLine stays false.
        return _roleLines.TryGetValue(role, out var spec)
            ? spec
            : new LineSpec(LineStyle, UseStyleWeight ? 0 : LineWeight);
    }

    /// <summary>Store a per-role override.</summary>
    public void SetRoleLine(LineRole role, LineSpec spec)
    {
        _roleLines[role] = spec;
    }

    /// <summary>True if the user has colored this element.</summary>
    public bool HasRoleLine(LineRole role)
    {
        return _roleLines.ContainsKey(role);
    }

    /// <summary>
    /// Excel-style output column width percent relative to the range's own column
    /// widths ("cw" token): 100 = the columns as they are on the sheet, 200 = twice
    /// as wide, and so on. Clamped to 50..300 on deserialization.
    /// </summary>
    public int ColumnWidthPercent { get; set; } = 100;

    /// <summary>
    /// Named line style ("ls" token): empty = the default style.
    /// </summary>
    public string LineStyle { get; set; } = string.Empty;

    /// <summary>Line weight (point) for the default style ("lw" token), 1..5.</summary>
    public int LineWeight { get; set; } = 1;

    /// <summary>
    /// Flatten the line weights ("flat" token).
    /// </summary>
    public bool FlattenWeights { get; set; }

    /// <summary>
    /// Holds only the roles the user has colored; an absent key means "use the base line". Clone
    /// copies it entry by entry.
    /// </summary>
    private readonly Dictionary<LineRole, LineSpec> _roleLines = new();

    /// <summary>
    /// True for the default (empty) line style.
    /// </summary>
    public bool IsDefaultLineStyle => LineStyle.Length == 0;

    /// <summary>Font family name ("font" token); empty = default.</summary>
    public string FontName { get; set; } = string.Empty;

    /// <summary>
    /// Replaced with a clone in CloneCore, so a copied options object never shares split settings
    /// with its source.
    /// </summary>
    public SplitSettings Split { get; set; } = new();
    public string SplitGroup { get; set; } = string.Empty;

    /// <summary>1, 2, ... within the family; 0 = the link is not part of a split family.</summary>
    public int SplitPart { get; set; }
    /// <summary>
    /// Set on a split piece; the status checker then reports the link as needing a check instead of
    /// changed or up to date.
    /// </summary>
    public bool SplitStale { get; set; }

    /// <summary>
    /// A piece needs both a family name and a part number of 1 or more; either one alone is not a
    /// piece.
    /// </summary>
    public bool IsPiece => SplitGroup.Length > 0 && SplitPart > 0;

    /// <summary>
    /// Role overrides are copied after CloneCore because the dictionary is read-only and cannot go
    /// in the object initializer.
    /// </summary>
    public LinkOptions Clone()
    {
        LinkOptions copy = this.CloneCore();
        foreach (var entry in _roleLines)
        {
            copy._roleLines[entry.Key] = entry.Value;
        }
        return copy;
    }

    private LinkOptions CloneCore()
    {
        return new LinkOptions
        {
            LineStyle = this.LineStyle,
            UseStyleWeight = this.UseStyleWeight,
            FlattenWeights = this.FlattenWeights,
            PerRoleLines = this.PerRoleLines,
            FontName = this.FontName,
            Split = this.Split.Clone(),
            SplitGroup = this.SplitGroup,
            SplitPart = this.SplitPart,
            SplitStale = this.SplitStale,
            SheetName = this.SheetName,
            RangeMode = this.RangeMode,
            Range = this.Range,
            TitleRows = this.TitleRows,
            LineWeight = this.LineWeight,
            ColumnWidthPercent = this.ColumnWidthPercent,
        };
    }

    /// <summary>
    /// Plain-English validation for the draw dialog. Empty = valid.
    /// </summary>
    public IReadOnlyList<string> Problems()
    {
        var problems = new List<string>();
        // Out-of-range values can arrive only through the setters, because Parse clamps "lw" and
        // "cw" on read.
        if (this.LineWeight is < MinLineWeight or > MaxLineWeight)
        {
            problems.Add($"Line weight must be {MinLineWeight} to {MaxLineWeight}.");
        }
        if (this.ColumnWidthPercent is < MinColumnWidthPercent or > MaxColumnWidthPercent)
        {
            problems.Add($"Column width must be {MinColumnWidthPercent}% to {MaxColumnWidthPercent}%.");
        }
        foreach (var spec in _roleLines.Values)
        {
            // Role weights allow 0, the "use the style's weight" value, unlike LineWeight, which
            // starts at 1.
            if (spec.Weight is < 0 or > MaxLineWeight)
            {
                problems.Add("Role line weights must be 0 to 5.");
            }
        }
        if (Split.RowsPerPiece < 0 || Split.MaxWidthInches < 0 || Split.RepeatColumns < 0
            || Split.RepeatRows < 0)
        {
            problems.Add("Split settings cannot be negative.");
        }
        // Zero means no width limit, so only widths between 0 and 1 inch are rejected, e.g. 0.5.
        if (Split.MaxWidthInches > 0 && Split.MaxWidthInches < 1)
        {
            problems.Add("A piece must be at least 1\" wide.");
        }
        if (TitleRows is < 0)
        {
            problems.Add("Title rows cannot be negative.");
        }
        // Checked only in Range mode, so leftover range text is ignored in Default mode.
        if (RangeMode == DrawRangeMode.Range && !TryGetRange(out _))
        {
            problems.Add("Enter a cell range such as A1:H20.");
        }
        return problems;
    }

    /// <summary>Parse and validate the authored range; False when blank or invalid.</summary>
    public bool TryGetRange(out CellRange range)
    {
        range = default!;
        // Dollar signs are stripped so absolute references such as "$A$1:$H$20" parse the same as
        // "A1:H20".
        string value = (Range ?? string.Empty).Replace("$", string.Empty).Trim();
        return value.Length > 0 && CellRange.TryParse(value, out range);
    }

    /// <summary>
    /// The single-line token stored on the link.
    /// Format-versioned but tolerant: unknown keys are ignored on read, so a newer
    /// link opened by an older build still draws (minus the style) instead of dying.
    /// </summary>
    public string Serialize()
    {
        // These keys are always written, even when empty, so a reader sees the core settings
        // explicitly. Optional keys below are written only when they differ from the defaults.
        var parts = new List<KeyValuePair<string, string>>
        {
            Pair("v", FormatVersion), Pair("sheet", SheetName ?? string.Empty),
            Pair("mode", RangeMode == DrawRangeMode.Range ? "range" : "default"),
            Pair("range", Range ?? string.Empty),
            Pair("titles", TitleRows?.ToString(CultureInfo.InvariantCulture) ?? "auto"),
            Pair("lw", LineWeight.ToString(CultureInfo.InvariantCulture)),
            Pair("cw", ColumnWidthPercent.ToString(CultureInfo.InvariantCulture)),
        };
        if (LineStyle.Length > 0)
        {
            parts.Add(Pair("ls", LineStyle));
        }
        if (UseStyleWeight)
        {
            parts.Add(Pair("lsw", "1"));
        }
        if (FlattenWeights)
        {
            parts.Add(Pair("flat", "1"));
        }
        if (PerRoleLines)
        {
            parts.Add(Pair("roles", "1"));
        }
        // Walks LineRoleNames.All rather than the dictionary, so roles come out in a fixed order
        // and identical options serialize to identical text.
        foreach (var role in LineRoleNames.All)
        {
            if (_roleLines.TryGetValue(role, out var spec))
            {
                parts.Add(Pair("rl." + LineRoleNames.Key(role), spec.Serialize()));
            }
        }
        if (FontName.Length > 0)
        {
            parts.Add(Pair("font", FontName));
        }
        if (Split.RowsPerPiece > 0)
        {
            parts.Add(Pair("sr", Split.RowsPerPiece.ToString(CultureInfo.InvariantCulture)));
        }
        if (Split.MaxWidthInches > 0)
        {
            // "R" round-trip format keeps every digit of the double, so Parse returns exactly the
            // same width.
            parts.Add(Pair("sw", Split.MaxWidthInches.ToString("R", CultureInfo.InvariantCulture)));
        }
        if (Split.RowBreaks.Count > 0)
        {
            parts.Add(Pair("srb", string.Join(",", Split.RowBreaks.Select(n => n.ToString(CultureInfo.InvariantCulture)))));
        }
        if (Split.ColumnBreaks.Count > 0)
        {
            parts.Add(Pair("scb", string.Join(",", Split.ColumnBreaks.Select(n => n.ToString(CultureInfo.InvariantCulture)))));
        }
        // Repeat counts are written only while splitting is active; on read they otherwise keep
        // their defaults. "auto" stands for a null RepeatRows.
        if (Split.IsActive)
        {
            parts.Add(Pair("srr", Split.RepeatRows?.ToString(CultureInfo.InvariantCulture) ?? "auto"));
            parts.Add(Pair("src", Split.RepeatColumns.ToString(CultureInfo.InvariantCulture)));
        }
        if (SplitGroup.Length > 0)
        {
            parts.Add(Pair("sg", SplitGroup));
        }
        if (SplitPart > 0)
        {
            parts.Add(Pair("sp", SplitPart.ToString(CultureInfo.InvariantCulture)));
        }
        if (SplitStale)
        {
            parts.Add(Pair("stale", "1"));
        }
        var sb = new StringBuilder();
        foreach (var pair in parts)
        {
            if (sb.Length > 0) sb.Append(';');
            // Only values are escaped; keys are fixed ASCII without ';' or '='.
            sb.Append(pair.Key).Append('=').Append(Escape(pair.Value));
        }
        return sb.ToString();
    }

    public static LinkOptions Parse(string? text)
    {
        LinkOptions options = new();
        // Null or empty text yields all defaults rather than an error.
        if (string.IsNullOrEmpty(text)) return options;
        // Separators preceded by a backslash belong to a value, so fields are cut before
        // unescaping. Unescaping first would break a value containing "\s".
        foreach (string field in SplitUnescaped(text, ';'))
        {
            int split = field.IndexOf('=');
            // Skips fields with no '=' or an empty key. Only the first '=' splits, and escaped
            // values contain no raw '='.
            if (split <= 0) continue;
            string key = field[..split];
            string value = Unescape(field[(split + 1)..]);
            // Unknown keys fall through silently; this is the forward tolerance described on
            // Serialize. A repeated key takes the last value.
            switch (key)
            {
                case "sheet":
                    options.SheetName = value.Length == 0 ? null : value;
                    break;
                case "mode":
                    options.RangeMode = value == "range" ? DrawRangeMode.Range : DrawRangeMode.PrintAreaOrUsedRange;
                    break;
                case "range":
                    options.Range = value.Length == 0 ? null : value;
                    break;
                case "titles":
                    // A non-number or negative count, including "auto", becomes null, meaning
                    // automatic detection.
                    options.TitleRows = int.TryParse(value, NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out int titleCount) && titleCount >= 0
                        ? titleCount : null;
                    break;
                case "lw":
                    if (!int.TryParse(value, NumberStyles.Integer,
                            CultureInfo.InvariantCulture, out int weight))
                    {
                        // An unparsable weight leaves the default 1 in place rather than clamping.
                        break;
                    }
                    options.LineWeight = Clamp(weight, 1, 5);
                    break;
                case "ls":
                    options.LineStyle = value;
                    break;
                case "lsw":
                    options.UseStyleWeight = value == "1";
                    break;
                case "flat":
                    options.FlattenWeights = value == "1";
                    break;
                case "roles":
                    options.PerRoleLines = value == "1";
                    break;
                case "font":
                    options.FontName = value;
                    break;
                case "sr":
                    options.Split.RowsPerPiece = int.TryParse(value, NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out int rowsPerPiece) && rowsPerPiece > 0
                        ? rowsPerPiece : 0;
                    break;
                case "sw":
                    // Non-positive, infinite or unparsable widths become 0, meaning no width
                    // limit. NaN fails "width > 0", so it also becomes 0.
                    options.Split.MaxWidthInches = double.TryParse(value, NumberStyles.Float,
                        CultureInfo.InvariantCulture, out double width) && width > 0
                        && !double.IsInfinity(width)
                        ? width : 0;
                    break;
                case "srb":
                    options.Split.RowBreaks = ParseNumbers(value);
                    break;
                case "scb":
                    options.Split.ColumnBreaks = ParseNumbers(value);
                    break;
                case "srr":
                    options.Split.RepeatRows = int.TryParse(value, NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out int repeatRows) && repeatRows >= 0
                        ? repeatRows : null;
                    break;
                case "src":
                    if (!int.TryParse(value, NumberStyles.Integer,
                            CultureInfo.InvariantCulture, out int repeatColumns) || repeatColumns < 0)
                    {
                        break;
                    }
                    options.Split.RepeatColumns = repeatColumns;
                    break;
                case "sg":
                    options.SplitGroup = value;
                    break;
                case "sp":
                    options.SplitPart = int.TryParse(value, NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out int part) && part > 0 ? part : 0;
                    break;
                case "stale":
                    options.SplitStale = value == "1";
                    break;
                case "cw":
                    if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int columnWidth))
                    {
                        options.ColumnWidthPercent =
                            Clamp(columnWidth, MinColumnWidthPercent, MaxColumnWidthPercent);
                    }
                    break;
            }

            // Role keys are checked after the switch because "rl.*" keys never match any case
            // above.
            const string rolePrefix = "rl.";
            if (key.StartsWith(rolePrefix, StringComparison.Ordinal))
            {
                // FirstOrDefault yields the enum default when no role name matches. The guard
                // below keeps every key other than "rl.grid" from being stored under Grid.
                LineRole role = LineRoleNames.All.FirstOrDefault(
                    r => LineRoleNames.Key(r) == key[rolePrefix.Length..]);
                // A value LineSpec cannot parse yields null and is dropped, so the role falls back
                // to the base line.
                LineSpec? spec = LineSpec.Parse(value, null);
                if (spec is not null && (role != LineRole.Grid || key == "rl.grid"))
                {
                    options._roleLines[role] = spec;
                }
            }
        }
        return options;
    }

    private static IReadOnlyList<int> ParseNumbers(string value)
    {
        // Empty, non-numeric, zero and negative entries are dropped; duplicates collapse. For
        // example, "5, x,3,5,0" gives [3, 5].
        return value.Split(',')
            .Select(t => int.TryParse(t.Trim(), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out int n) && n > 0 ? n : 0)
            .Where(n => n > 0)
            .Distinct()
            .OrderBy(n => n)
            .ToList();
    }

    private static int Clamp(int value, int min, int max)
    {
        return Math.Max(min, Math.Min(max, value));
    }

    private static KeyValuePair<string, string> Pair(string key, string value)
    {
        return new KeyValuePair<string, string>(key, value);
    }

    // Escape for the ';' -> '=' separated line text, so a font name containing either
    // separator round-trips (backslash itself doubled).
    private static string Escape(string value) =>
        value.Replace("\\", "\\\\").Replace(";", "\\s").Replace("=", "\\e");

    private static string Unescape(string value)
    {
        var sb = new StringBuilder(value.Length);
        for (int i = 0; i < value.Length; i++)
        {
            char c = value[i];
            // A lone trailing backslash is kept as is.
            if (c != '\\' || i + 1 >= value.Length) { sb.Append(c); continue; }
            char next = value[++i];
            // "\\" yields '\'. Any other escaped character is kept without its backslash.
            sb.Append(next switch { 's' => ';', 'e' => '=', _ => next });
        }
        return sb.ToString();
    }

    // Split on the separator, skipping any character that follows a backslash.
    private static IEnumerable<string> SplitUnescaped(string text, char separator)
    {
        int start = 0;
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] == '\\')
            {
                // Skips the escaped character, so "\s" or "\\" never ends a field. A trailing
                // backslash just ends the loop.
                i++;
            }
            else if (text[i] == separator)
            {
                yield return text[start..i];
                start = i + 1;
            }
        }
        // The last field is always returned, even when empty, e.g. after a trailing ';'.
        yield return text[start..];
    }
}
