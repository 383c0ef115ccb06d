/*
 * Picks which format section applies to a value: numbers, including a TimeSpan's total days,
 * follow sign and condition rules, strings take the fourth section, and dates take the first Date
 * section. A null result means no section fits.
 */
namespace ScheduleLink.Core.Vendor.ExcelNumberFormat;

internal static class Evaluator
{
    public static Section? GetSection(List<Section> sections, object value)
    {
        return value switch
        {
            double d => GetNumericSection(sections, d),
            int i => GetNumericSection(sections, i),
            short s => GetNumericSection(sections, s),
            string => sections.Count >= 4 ? sections[3] : null,
            DateTime => GetFirstSection(sections, SectionType.Date),
            TimeSpan t => GetNumericSection(sections, t.TotalDays),
            _ => null,
        };
    }

    public static Section? GetFirstSection(List<Section> sections, SectionType type)
    {
        foreach (var section in sections)
        {
            if (section.Type == type)
            {
                return section;
            }
        }

        return null;
    }

    /// <summary>
    /// Tries the first three sections in order. An unconditioned first section takes any value when
    /// it is alone, non-negative values when there are two sections, and positive values otherwise.
    /// An unconditioned second section takes negative values, or everything left over when there
    /// are two sections and the first had a condition. With three sections, 0 falls through to the
    /// third; with two sections, -5 picks the second.
    /// </summary>
    private static Section? GetNumericSection(List<Section> sections, double value)
    {
        if (sections.Count < 1)
        {
            return null;
        }

        var first = sections[0];

        if (first.Condition is { } condition1)
        {
            if (condition1.Evaluate(value))
            {
                return first;
            }
        }
        else if (sections.Count == 1 ||
                 (sections.Count == 2 && value >= 0) ||
                 (sections.Count >= 2 && value > 0))
        {
            return first;
        }

        if (sections.Count < 2)
        {
            return null;
        }

        var second = sections[1];

        if (second.Condition is { } condition2)
        {
            if (condition2.Evaluate(value))
            {
                return second;
            }
        }
        else if (value < 0 || (sections.Count == 2 && first.Condition != null))
        {
            return second;
        }

        if (sections.Count < 3)
        {
            return null;
        }

        return sections[2];
    }
}
