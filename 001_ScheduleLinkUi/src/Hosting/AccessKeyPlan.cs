using System.Collections.Generic;

namespace ScheduleLink.Ui.Hosting;

// Access keys for a row of buttons, chosen so that no two buttons share a key.
//
// Assign takes names in the order the buttons appear and returns them with keys: a free letter or digit
// at the start of a word, else any free letter or digit, never from a part in parentheses. A name
// without a free character keeps no key. A name that already carries a mark keeps it, and its letter
// counts as taken.
public static class AccessKeyPlan
{
    // The character that starts an access key, exactly as ButtonBase.Content interprets it.
    public const char Marker = '_';

    public static IReadOnlyList<string> Assign(IReadOnlyList<string> labels)
    {
        if (labels is null)
        {
            throw new System.ArgumentNullException(nameof(labels));
        }
        // Keys already marked by any label are collected first, so an earlier automatic pick never
        // takes one later claimed by hand.
        var used = new HashSet<char>();
        foreach (string label in labels)
        {
            // A marker at the very end marks nothing and reserves no key.
            int p = (label ?? string.Empty).IndexOf(Marker);
            if (p >= 0 && p + 1 < label!.Length)
            {
                // Keys are compared in upper case, so "a" and "A" clash.
                used.Add(char.ToUpperInvariant(label[p + 1]));
            }
        }
        var plan = new List<string>(labels.Count);
        foreach (string label in labels)
        {
            string text = label ?? string.Empty;
            // A label already marked is kept as written, even when its marker is the last
            // character.
            if (text.IndexOf(Marker) >= 0)
            {
                plan.Add(text);
                continue;
            }
            int i = Pick(text, used);
            if (i < 0)
            {
                plan.Add(text);
                continue;
            }
            used.Add(char.ToUpperInvariant(text[i]));
            // For "Save" with S taken and no other word start, a becomes the key: "S_ave".
            plan.Add(text.Substring(0, i) + Marker + text.Substring(i));
        }
        return plan;
    }

    // False for Escape, carriage return and line feed.
    public static bool NeedsAlt(string key) =>
        key != "\u001B" && key != "\r" && key != "\n";

    // The visible text, without the key marker.
    public static string Plain(string label)
    {
        if (string.IsNullOrEmpty(label))
        {
            return string.Empty;
        }
        int p = label.IndexOf(Marker);
        return p >= 0 ? label.Remove(p, 1) : label;
    }

    private static int Pick(string text, HashSet<char> used)
    {
        // Characters from the first opening parenthesis on are never chosen.
        int end = text.IndexOf('(');
        if (end < 0)
        {
            end = text.Length;
        }
        char folded(int i) => char.ToUpperInvariant(text[i]);
        for (int i = 0; i < end; i++)
        {
            // A letter or digit at the start of a word that the keys above did not take.
            if (char.IsLetterOrDigit(text[i])
                && (i == 0 || !char.IsLetterOrDigit(text[i - 1]))
                && !used.Contains(folded(i)))
            {
                return i;
            }
        }
        for (int i = 0; i < end; i++)
        {
            if (char.IsLetterOrDigit(text[i]) && !used.Contains(folded(i)))
            {
                return i;
            }
        }
        return -1;
    }
}
