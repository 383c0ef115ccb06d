using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace ScheduleLink.Core.WriteBack
{
    /// <summary>
    /// One level marker at the front of a line: its rank, how it is written, and what
    /// separates it from the sentence.
    /// </summary>
    internal sealed class TypedMarker
    {
        public TypedMarker(string open, string label, string close, string separator)
        {
            Open = open;
            Label = label;
            Close = close;
            Separator = separator;
        }

        public string Open { get; }
        public string Label { get; }
        public string Close { get; }
        public string Separator { get; }

        /// <summary>
        /// Label is never empty when built from the marker patterns, which always capture a digit
        /// or a letter; an empty label would throw here.
        /// </summary>
        public MarkerKind Kind =>
            char.IsDigit(Label[0]) ? MarkerKind.Digits :
            char.IsUpper(Label[0]) ? MarkerKind.UpperLetter :
            MarkerKind.LowerLetter;

        /// <summary>The marker exactly as the file carries it, separator aside.</summary>
        public string Text => Open + Label + Close;

        /// <summary>
        /// Keeps the original brackets and closing character but renumbers, so "(a)" at position 3
        /// becomes "(c)".
        /// </summary>
        public string Format(MarkerKind kind, int number) =>
            Open + NoteMarkers.Label(kind, number) + Close;
    }

    /// <summary>
    /// Reads and writes the markers a notes block starts its lines with: up to
    /// three digits or a single letter, optionally opened with "(", closed with
    /// "." or ")". An opening bracket must be closed with ")".
    /// </summary>
    internal static class NoteMarkers
    {
        // A marker followed by at least one space or tab and then the words; the
        // separator is what distinguishes "1. Definitions" (marker) from
        // "1.Definitions" (no marker).
        private static readonly Regex Leading = new Regex(
            @"^(?<open>\(?)(?<label>[0-9]{1,3}|[A-Za-z])(?<close>[.)])(?<sep>[ \t]+)(?<body>.*)$",
            RegexOptions.Singleline | RegexOptions.CultureInvariant);

        // A line that is nothing but a marker.
        private static readonly Regex Only = new Regex(
            @"^(?<open>\(?)(?<label>[0-9]{1,3}|[A-Za-z])(?<close>[.)])$",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// The leading marker of a line and the text after it, or null (with the
        /// whole line as the body) when the line does not start with one.
        /// </summary>
        public static TypedMarker SplitLeading(string text, out string body)
        {
            var match = Leading.Match(text);
            // "(1." is rejected: an opening bracket without ")" is not a marker, and the line
            // stays whole.
            if (!match.Success || !Balanced(match))
            {
                body = text;
                return null;
            }
            body = match.Groups["body"].Value;
            return new TypedMarker(
                match.Groups["open"].Value, match.Groups["label"].Value,
                match.Groups["close"].Value, match.Groups["sep"].Value);
        }

        /// <summary>
        /// A line whose whole content, surrounding whitespace aside, is a
        /// marker - "(a)" in its own cell.
        /// </summary>
        public static TypedMarker ParseOnly(string text)
        {
            // Trimmed, so "  (a)  " counts; unlike SplitLeading, no separator or body is allowed.
            var match = Only.Match(text.Trim());
            if (!match.Success || !Balanced(match))
            {
                return null;
            }
            return new TypedMarker(match.Groups["open"].Value, match.Groups["label"].Value,
                match.Groups["close"].Value, string.Empty);
        }

        /// <summary>The label a numbered marker of this kind and position gets.</summary>
        public static string Label(MarkerKind kind, int number)
        {
            // Zero and negatives have no label in either scheme.
            if (number < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(number));
            }
            if (kind == MarkerKind.Digits)
            {
                return number.ToString(CultureInfo.InvariantCulture);
            }
            // Bijective base 26: 1..26 is A..Z, then Excel-style AA, AB.
            string letters = string.Empty;
            // Subtracting one before each division makes the scheme bijective: 26 gives Z, 27
            // gives AA, 52 gives AZ, 53 gives BA.
            for (int n = number; n > 0; n = (n - 1) / 26)
            {
                int r = (n - 1) % 26;
                letters = (char)('A' + r) + letters;
            }
            return kind == MarkerKind.LowerLetter ? letters.ToLowerInvariant() : letters;
        }

        private static bool Balanced(Match match)
        {
            var open = match.Groups["open"].Value;
            return open.Length == 0 ? true : match.Groups["close"].Value == ")";
        }
    }

    /// <summary>
    /// Numbers the markers of one file in a single forward pass. Each kind of
    /// marker holds a level; a line continues its level's count and resets the
    /// counts of every deeper level.
    /// </summary>
    internal sealed class MarkerNumberer
    {
        /// <summary>The level of each rank currently open, outermost first.</summary>
        private readonly System.Collections.Generic.List<MarkerKind> _levels =
            new System.Collections.Generic.List<MarkerKind>();

        private readonly System.Collections.Generic.List<int> _counters =
            new System.Collections.Generic.List<int>();

        /// <summary>
        /// The number the next line of this kind carries; the deeper numbering
        /// starts over beneath it.
        /// </summary>
        public int Next(MarkerKind kind)
        {
            // A kind's level is fixed by the order kinds first appear, so "1." then "a." then "2."
            // keeps digits outermost and the "2." resets the letters back to zero.
            int level = _levels.IndexOf(kind);
            if (level < 0)
            {
                // A kind not yet seen starts a level of its own, below the ranks
                // already open.
                _levels.Add(kind);
                _counters.Add(0);
                level = _levels.Count - 1;
            }

            // Counting starts at 1, since the counter is incremented before it is returned.
            ++_counters[level];
            for (int deeper = level + 1; deeper < _counters.Count; deeper++)
            {
                _counters[deeper] = 0;
            }
            return _counters[level];
        }
    }

    /// <summary>
    /// Line alignment between two blocks of lines.
    ///
    /// Identical lines are matched through a longest common subsequence. Each gap
    /// between two matched lines is then paired on its own: gaps of equal length
    /// line up in order, and other gaps are paired by text similarity.
    /// </summary>
    internal static class LineAlignment
    {
        /// <summary>
        /// For each new line, the old-file index of the matched line, or -1
        /// when the line is new.
        /// </summary>
        public static int[] Align(
            IReadOnlyList<string> oldLines, IReadOnlyList<string> newLines)
        {
            int oldCount = oldLines.Count;
            int newCount = newLines.Count;

            // table[i, j]: the longest common subsequence of oldLines[i..] and newLines[j..].
            var table = new int[oldCount + 1, newCount + 1];
            // Filled from the end backwards so table[i + 1, *] and table[i, j + 1] are ready; the
            // extra row and column stay zero for the empty suffixes. Time and memory grow with the
            // product of the two line counts.
            for (int i = oldCount - 1; i >= 0; i--)
            {
                for (int j = newCount - 1; j >= 0; j--)
                {
                    table[i, j] = string.Equals(oldLines[i], newLines[j], StringComparison.Ordinal)
                        ? table[i + 1, j + 1] + 1
                        : Math.Max(table[i + 1, j], table[i, j + 1]);
                }
            }

            var map = new int[newCount];
            for (int j = 0; j < newCount; j++)
            {
                map[j] = -1;
            }

            // The common subsequence, in order.
            var anchors = new List<(int Old, int New)>();
            // Ties move forward in the old lines, which fixes one particular longest subsequence
            // when several exist.
            for (int i = 0, j = 0; i < oldCount && j < newCount; )
            {
                if (string.Equals(oldLines[i], newLines[j], StringComparison.Ordinal))
                {
                    anchors.Add((i, j));
                    i++;
                    j++;
                }
                else if (table[i + 1, j] >= table[i, j + 1])
                {
                    i++;
                }
                else
                {
                    j++;
                }
            }
            // The end of each file is a boundary too.
            anchors.Add((oldCount, newCount));

            // Each anchor closes the gap that began just after the previous anchor.
            int oldMatched = 0;
            int newMatched = 0;
            foreach ((int oldEnd, int newEnd) in anchors)
            {
                PairGap(oldLines, newLines, oldMatched, oldEnd, newMatched, newEnd, map);
                // The sentinel anchor at the two ends matches no real line, so only real anchors
                // are recorded.
                if (oldEnd < oldCount && newEnd < newCount)
                {
                    map[newEnd] = oldEnd;
                }
                oldMatched = oldEnd + 1;
                newMatched = newEnd + 1;
            }

            return map;
        }

        /// <summary>
        /// Pairs the lines of one gap. Gaps of equal length are paired in order;
        /// otherwise the pairing with the highest total similarity is taken.
        /// </summary>
        private static void PairGap(
            IReadOnlyList<string> oldLines, IReadOnlyList<string> newLines,
            int oldStart, int oldEnd, int newStart, int newEnd, int[] map)
        {
            int oldLength = oldEnd - oldStart;
            int newLength = newEnd - newStart;
            // A gap with lines on only one side is pure additions or removals, and the map keeps
            // -1 for them.
            if (oldLength == 0 || newLength == 0)
            {
                return;
            }
            // Equal-length gaps are paired line for line regardless of similarity, on the reading
            // that each line was edited in place.
            if (oldLength == newLength)
            {
                for (int offset = 0; offset < oldLength; offset++)
                {
                    map[newStart + offset] = oldStart + offset;
                }
                return;
            }

            var score = new double[oldLength + 1, newLength + 1];
            for (int i = 1; i <= oldLength; i++)
            {
                for (int j = 1; j <= newLength; j++)
                {
                    double pair = score[i - 1, j - 1]
                        + Similarity(oldLines[oldStart + i - 1], newLines[newStart + j - 1]);
                    // A small bonus makes even an unrelated pairing preferred over
                    // leaving both lines unpaired.
                    score[i, j] = Math.Max(Math.Max(score[i - 1, j], score[i, j - 1]), pair + 0.001);
                }
            }
            int x = oldLength;
            int y = newLength;
            while (x > 0 && y > 0)
            {
                // The backtrack recomputes each pairing score and compares with a small tolerance,
                // because the stored values are sums of doubles.
                double with = score[x - 1, y - 1]
                    + Similarity(oldLines[oldStart + x - 1], newLines[newStart + y - 1]) + 0.001;
                // Pairing is tried before skipping, so among equal-scoring choices lines are
                // paired rather than left out.
                if (Math.Abs(score[x, y] - with) < 1e-12)
                {
                    map[newStart + y - 1] = oldStart + x - 1;
                    x--;
                    y--;
                }
                else if (Math.Abs(score[x, y] - score[x - 1, y]) < 1e-12)
                {
                    x--;
                }
                else
                {
                    y--;
                }
            }
        }

        /// <summary>
        /// Characters the two lines share at the start and end, as a fraction of
        /// the longer one.
        /// </summary>
        internal static double Similarity(string a, string b)
        {
            int longest = Math.Max(a.Length, b.Length);
            // Two empty lines count as identical rather than dividing by zero.
            if (longest == 0)
            {
                return 1;
            }
            int shorter = Math.Min(a.Length, b.Length);
            int prefix = 0;
            while (prefix < shorter && a[prefix] == b[prefix])
            {
                prefix++;
            }
            int suffix = 0;
            // The suffix is capped at the characters the prefix did not use, so no character is
            // counted twice: "aa" against "aaa" scores 2/3, not 4/3.
            while (suffix < shorter - prefix && a[a.Length - 1 - suffix] == b[b.Length - 1 - suffix])
            {
                suffix++;
            }
            // The result runs from 0 to 1; "abcX" against "abcY" scores 3/4.
            return (double)(prefix + suffix) / longest;
        }

    }

    /// <summary>How a block of lines changed, grouped the way a reader thinks about it.</summary>
    public sealed class NotesDiffSummary
    {
        internal NotesDiffSummary(int unchanged, int changed, int added, int removed)
        {
            Unchanged = unchanged;
            Changed = changed;
            Added = added;
            Removed = removed;
        }

        public int Unchanged { get; }
        public int Changed { get; }
        public int Added { get; }
        public int Removed { get; }

        public bool Any => Changed > 0 || Added > 0 || Removed > 0;

        public string Describe()
        {
            if (!Any)
            {
                return "No changes";
            }
            var parts = new List<string>();
            if (Changed > 0) parts.Add(Changed + " changed");
            if (Added > 0) parts.Add(Added + " added");
            if (Removed > 0) parts.Add(Removed + " removed");
            return string.Join(", ", parts);
        }
    }

    /// <summary>
    /// Alignment and comparison between two blocks of notes, for showing a change
    /// before anyone writes it back.
    /// </summary>
    public static class NotesDiff
    {
        /// <summary>
        /// Aligns two blocks of lines, returning for each new line the index of the
        /// old line it corresponds to, or -1 when it is a line added since.
        /// </summary>
        public static int[] Align(IReadOnlyList<string> oldLines, IReadOnlyList<string> newLines)
        {
            if (oldLines == null) throw new ArgumentNullException(nameof(oldLines));
            if (newLines == null) throw new ArgumentNullException(nameof(newLines));
            return LineAlignment.Align(oldLines, newLines);
        }

        /// <summary>
        /// How two blocks differ: lines unchanged, changed, added and removed.
        /// Line endings are normalised first, and unless told otherwise the
        /// leading markers are set apart, so a line whose only difference is its
        /// marker counts as unchanged.
        /// </summary>
        public static NotesDiffSummary Summarize(
            IReadOnlyList<string> oldLines, IReadOnlyList<string> newLines, bool ignoreMarkers = true)
        {
            if (oldLines == null) throw new ArgumentNullException(nameof(oldLines));
            if (newLines == null) throw new ArgumentNullException(nameof(newLines));

            var oldKeys = oldLines.Select(l => Key(l, ignoreMarkers)).ToList();
            var newKeys = newLines.Select(l => Key(l, ignoreMarkers)).ToList();
            var map = LineAlignment.Align(oldKeys, newKeys);

            int unchanged = 0, changed = 0, added = 0;
            // Every old line that no new line maps to counts as removed; each mapped old line is
            // used at most once.
            for (int i = 0; i < map.Length; i++)
            {
                if (map[i] < 0)
                {
                    added++;
                }
                else
                {
                    if (string.Equals(oldKeys[map[i]], newKeys[i], StringComparison.Ordinal))
                    {
                        unchanged++;
                    }
                    else
                    {
                        changed++;
                    }
                }
            }

            int removed = oldKeys.Count - unchanged - changed;
            return new NotesDiffSummary(unchanged, changed, added, removed);
        }

        private static string Key(string line, bool ignoreMarkers)
        {
            // Both line-ending forms become "\n" first, so a line differing only in CRLF against
            // LF is unchanged.
            var text = (line ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n');
            if (!ignoreMarkers)
            {
                return text;
            }
            string body;
            // With markers ignored, "1. Scope" and "(a) Scope" share the key "Scope" and count as
            // unchanged.
            return NoteMarkers.SplitLeading(text, out body) != null ? body : text;
        }
    }
}
