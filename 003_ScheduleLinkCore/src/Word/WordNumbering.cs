/*
 * Turns list numbering definitions into the labels shown before listed paragraphs. The constructor
 * indexes abstract definitions and num instances by id. Level resolves a numId and level to a
 * level definition: it prefers an lvlOverride, then follows a numStyleLink through the styles.
 * Next must be called in document order. It keeps counters per abstract definition, applies start
 * overrides the first time each numId appears, advances the current level, clears deeper levels,
 * then expands the lvlText pattern. Format, Letters and Roman render the counter values.
 */
using System.Globalization;
using System.Xml.Linq;
using ScheduleLink.Core.Packaging;

namespace ScheduleLink.Core.Word;

/// <summary>
/// word/numbering.xml: связь numId → abstractNum, формат уровней списка и счётчики,
/// общие для документа.
/// </summary>
internal sealed class WordNumbering
{
    private readonly Dictionary<string, XElement> _abstracts = new();
    private readonly Dictionary<string, XElement> _nums = new();
    /// <summary>
    /// Nine nullable counters per abstract id, one per level. Null means the level has not been
    /// used since it was last cleared.
    /// </summary>
    private readonly Dictionary<string, int?[]> _counters = new();
    /// <summary>
    /// numIds whose startOverride values are already applied, so overrides take effect once and are
    /// not reapplied on every paragraph.
    /// </summary>
    private readonly HashSet<string> _numsSeen = new();
    private readonly WordStyles _styles;

    public WordNumbering(XElement? root, WordStyles styles)
    {
        _styles = styles;
        // With no numbering root both maps stay empty, and every lookup yields no list.
        if (root is null)
        {
            return;
        }

        foreach (var abstractNum in root.Children("abstractNum"))
        {
            var id = WordXml.Attr(abstractNum, "abstractNumId");
            if (id is not null)
            {
                // A later duplicate id replaces an earlier one.
                _abstracts[id] = abstractNum;
            }
        }

        foreach (var num in root.Children("num"))
        {
            var id = WordXml.Attr(num, "numId");
            if (id is not null)
            {
                _nums[id] = num;
            }
        }
    }

    /// <summary>
    /// Applies the same test Next uses to decide on a label, but advances no counters; a missing
    /// numFmt counts as decimal.
    /// </summary>
    public bool IsList(string? numId, int level) =>
        Level(numId, level, out _) is { } definition
        && (WordXml.Val(definition.Child("numFmt")) ?? "decimal") != "none";

    /// <summary>Очередной маркер/номер абзаца: счётчики ведутся по abstractNum, поэтому
    /// абзацы одного списка получают последовательные номера.</summary>
    public ListLabel? Next(string? numId, int level)
    {
        var definition = Level(numId, level, out var abstractId);
        if (definition is null || abstractId is null)
        {
            return null;
        }

        var format = WordXml.Val(definition.Child("numFmt")) ?? "decimal";
        if (format == "none")
        {
            return null;
        }

        // Counters are keyed by abstract id, so different numIds that share one abstract
        // definition continue one sequence.
        if (!_counters.TryGetValue(abstractId, out var counters))
        {
            _counters[abstractId] = counters = new int?[9];
        }

        // Level returns an abstract id only after finding numId in _nums, so this lookup succeeds.
        var num = _nums[numId!];
        if (_numsSeen.Add(numId!))
        {
            foreach (var over in num.Children("lvlOverride"))
            {
                var ilvl = int.TryParse(WordXml.Attr(over, "ilvl"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var i)
                    ? i : 0;
                var start = WordXml.IntVal(over.Child("startOverride"));
                if (start.HasValue && ilvl is >= 0 and < 9)
                {
                    // Storing start minus one makes the next increment land on the start. Example:
                    // startOverride 5 at level 0 stores 4, so the first paragraph shows 5. The
                    // stored value is in the counters shared by the abstract definition.
                    counters[ilvl] = start.Value - 1;
                }
            }
        }

        // First use of a level takes its start value (1 by default), and later uses add one.
        // Deeper levels are cleared, so after sub-items they restart. Example: 1, 1.1, 1.2, 2,
        // 2.1.
        counters[level] = counters[level].HasValue ? counters[level]!.Value + 1 : Start(numId, level);
        for (var deeper = level + 1; deeper < 9; deeper++)
        {
            counters[deeper] = null;
        }

        // Any format other than bullet or letters, roman numerals included, counts as Numbered.
        var kind = format is "bullet" ? WordListKind.Bulleted
            : format is "lowerLetter" or "upperLetter" ? WordListKind.Lettered : WordListKind.Numbered;
        // Without lvlText the pattern is the level's own number plus a dot, so level 1 gets "%2.".
        var lvlText = WordXml.Val(definition.Child("lvlText")) ?? "%" + (level + 1).ToString(CultureInfo.InvariantCulture) + ".";
        string text;
        if (kind == WordListKind.Bulleted)
        {
            // Символы из области частного использования (шрифтовые маркеры) заменяются обычной точкой.
            var bullet = lvlText.Length == 1 && !char.IsLetterOrDigit(lvlText[0]) && lvlText[0] < 0xE000 ? lvlText : "•";
            text = bullet == "\uf0b7" || bullet.Length == 0 ? "•" : bullet;
        }
        else
        {
            var built = new System.Text.StringBuilder();
            for (var i = 0; i < lvlText.Length; i++)
            {
                // %1 to %9 refer to levels 0 to 8, each formatted by its own numFmt. Example:
                // "%1.%2" with counters 3 and 2 gives "3.2".
                if (lvlText[i] == '%' && i + 1 < lvlText.Length && lvlText[i + 1] is >= '1' and <= '9')
                {
                    var referenced = lvlText[i + 1] - '1';
                    // A referenced level that has not been counted yet shows its start value.
                    var value = counters[referenced] ?? Start(numId, referenced);
                    var referencedDefinition = Level(numId, referenced, out _);
                    built.Append(Format(value, WordXml.Val(referencedDefinition?.Child("numFmt")) ?? "decimal"));
                    i++;
                }
                else
                {
                    built.Append(lvlText[i]);
                }
            }

            text = built.ToString();
        }

        return new ListLabel(kind, text, level);
    }

    private int Start(string? numId, int level) =>
        WordXml.IntVal(Level(numId, level, out _)?.Child("start")) ?? 1;

    private XElement? Level(string? numId, int level, out string? abstractId)
    {
        abstractId = null;
        // numId "0" and levels outside 0..8 have no definition.
        if (numId is null || numId == "0" || level is < 0 or >= 9 || !_nums.TryGetValue(numId, out var num))
        {
            return null;
        }

        // Уровень, переопределённый прямо в num (lvlOverride/lvl), важнее уровня из abstractNum.
        var local = num.Children("lvlOverride").FirstOrDefault(o => WordXml.Attr(o, "ilvl") == level.ToString(CultureInfo.InvariantCulture))?.Child("lvl");
        abstractId = WordXml.Val(num.Child("abstractNumId"));
        if (abstractId is null || !_abstracts.TryGetValue(abstractId, out var abstractNum))
        {
            // When the abstract definition is missing, only an override level can be returned,
            // while abstractId stays set.
            return local;
        }

        // numStyleLink: abstractNum ссылается на стиль списка, и уровни берутся из abstractNum,
        // на который указывает numId этого стиля.
        var styleLink = WordXml.Val(abstractNum.Child("numStyleLink"));
        if (styleLink is not null)
        {
            var linkedNumId = _styles.NumIdOfStyle(styleLink);
            // Only one hop is taken, and a style whose numId is this same numId is not followed.
            if (linkedNumId is not null && linkedNumId != numId && _nums.TryGetValue(linkedNumId, out var linkedNum))
            {
                var linkedAbstractId = WordXml.Val(linkedNum.Child("abstractNumId"));
                if (linkedAbstractId is not null && _abstracts.TryGetValue(linkedAbstractId, out var linkedAbstract))
                {
                    abstractId = linkedAbstractId;
                    abstractNum = linkedAbstract;
                }
            }
        }

        return local ?? abstractNum.Children("lvl").FirstOrDefault(l => WordXml.Attr(l, "ilvl") == level.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Letter formats fall back to plain digits below 1. decimalZero pads to two digits, so 7 gives
    /// "07" and 123 stays "123".
    /// </summary>
    internal static string Format(int value, string format) => format switch
    {
        "decimalZero" => value.ToString("00", CultureInfo.InvariantCulture),
        "lowerLetter" when value >= 1 => Letters(value),
        "upperLetter" when value >= 1 => Letters(value).ToUpperInvariant(),
        "lowerRoman" => Roman(value).ToLowerInvariant(),
        "upperRoman" => Roman(value),
        _ => value.ToString(CultureInfo.InvariantCulture),
    };

    private static string Letters(int value)
    {
        // a..z, затем aa, bb — как в Word для алфавитных списков.
        if (value > 3999)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        // Example: 27 gives letter (26 % 26) = 'a' repeated 26 / 26 + 1 = 2 times, so "aa"; 28
        // gives "bb".
        var letter = (char)('a' + (value - 1) % 26);
        return new string(letter, (value - 1) / 26 + 1);
    }

    private static string Roman(int value)
    {
        // Values outside 1..3999 are returned as digits.
        if (value is < 1 or > 3999)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        (int Value, string Letter)[] pairs =
        [
            (1000, "M"), (900, "CM"), (500, "D"), (400, "CD"), (100, "C"), (90, "XC"), (50, "L"), (40, "XL"),
            (10, "X"), (9, "IX"), (5, "V"), (4, "IV"), (1, "I"),
        ];
        var builder = new System.Text.StringBuilder();
        // Greedy subtraction over descending weights: 1994 gives M, CM, XC, IV, which is
        // "MCMXCIV".
        foreach (var (weight, letter) in pairs)
        {
            while (value >= weight)
            {
                builder.Append(letter);
                value -= weight;
            }
        }

        return builder.ToString();
    }
}
