using System;

namespace ScheduleLink.Ui.Hosting;

// Which rows a list keeps while its filter box holds text.
public static class ListFilter
{
    // True when every word of the filter appears, without regard to case, in at least one of the
    // fields. Words may appear in different fields and in any order. Words are split on spaces and tabs;
    // an empty filter matches everything. A null field matches nothing.
    public static bool Matches(string? filter, params string?[] fields)
    {
        if (string.IsNullOrWhiteSpace(filter))
        {
            return true;
        }
        // "wall 2" keeps a row with "Wall" in one field and "2" in another.
        foreach (string word in filter.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
        {
            bool any = false;
            // A null field array leaves nothing to match, so any non-empty filter fails.
            foreach (string? field in fields ?? Array.Empty<string?>())
            {
                if (field is not null && field.IndexOf(word, StringComparison.CurrentCultureIgnoreCase) >= 0)
                {
                    any = true;
                    break;
                }
            }
            if (!any)
            {
                return false;
            }
        }
        return true;
    }
}
