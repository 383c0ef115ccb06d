using System.Collections.Generic;
using System.Linq;
using ScheduleLink.Core.Excel;

namespace ScheduleLink.Core.Layout
{
    /// <summary>Converts Excel diagonal borders into line segments, one per direction per cell.</summary>
    internal static class DiagonalBuilder
    {
        public static IReadOnlyList<DiagonalSegment> Build(GridGeometry grid)
        {
            var segments = new List<DiagonalSegment>();

            foreach (var span in grid.Spans)
            {
                // Titles never carry diagonals.
                if (span.IsTitle)
                    continue;
                var borders = span.Style.Borders;
                if (!borders.AnyDiagonal)
                    continue;

                // A merged cell's diagonals span the whole union.
                var cell = new LayoutRect(
                    grid.X[span.FirstColumn],
                    grid.Y[span.FirstRow],
                    grid.X[span.LastColumn + 1] - grid.X[span.FirstColumn],
                    grid.Y[span.LastRow + 1] - grid.Y[span.FirstRow]);
                // Drops diagonals of collapsed cells, such as hidden rows or columns, which would
                // otherwise become zero-length lines.
                if (cell.Width <= 0 || cell.Height <= 0)
                    continue;

                if (borders.DiagonalDown != BorderWeight.None)
                    segments.Add(new DiagonalSegment(span.Source, DiagonalDirection.Down, cell, borders.DiagonalDown));
                if (borders.DiagonalUp != BorderWeight.None)
                    segments.Add(new DiagonalSegment(span.Source, DiagonalDirection.Up, cell, borders.DiagonalUp));
            }

            return segments;
        }
    }

    /// <summary>Where one text lands in a diagonal cell, and which corner each part stands on.</summary>
    internal sealed class DiagonalLabelSet
    {
        public DiagonalLabelSet(DiagonalDirection direction, IReadOnlyList<string> top, IReadOnlyList<string> bottom)
        {
            Direction = direction;
            Top = top;
            Bottom = bottom;
        }

        public DiagonalDirection Direction { get; }
        public IReadOnlyList<string> Top { get; }
        public IReadOnlyList<string> Bottom { get; }

        /// <summary>The corner the first part stands on.</summary>
        public TextAnchor TopAnchor => Direction == DiagonalDirection.Down ? TextAnchor.Right : TextAnchor.Left;
        /// <summary>The corner the second part stands on.</summary>
        public TextAnchor BottomAnchor => Direction == DiagonalDirection.Down ? TextAnchor.Left : TextAnchor.Right;
    }

    /// <summary>Diagonal cell-label splitting and sizing.</summary>
    internal static class DiagonalLabels
    {
        /// <summary>Spaces separating the two parts of one text.</summary>
        public const int GapSpaces = 3;

        /// <summary>The split parts must keep a quarter text-height of air from the divider between them.</summary>
        public const double ClearanceFactor = 0.25;

        /// <summary>Cuts <paramref name="text"/> into the two labels of a diagonal cell the border divides, or null.</summary>
        /// <remarks>
        /// Explicit lines split first; failing that, the widest run of at least <see cref="GapSpaces"/> spaces splits a single line.
        /// </remarks>
        public static DiagonalLabelSet Split(string text, CellBorders borders)
        {
            bool down = borders.DiagonalDown != BorderWeight.None;
            bool up = borders.DiagonalUp != BorderWeight.None;
            // Both diagonals set, or neither, means there is no single divider to split against,
            // so no labels are made.
            if (down == up)
                return null;
            var direction = down ? DiagonalDirection.Down : DiagonalDirection.Up;

            var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n')
                            .Select(p => p.Replace('\t', ' ').Trim())
                            .Where(p => p.Length > 0)
                            .ToList();
            if (lines.Count >= 2)
            {
                // The upper part takes the extra line when the count is odd. For example, 3 lines
                // become 2 on top and 1 on the bottom.
                int upper = (lines.Count + 1) / 2;
                return new DiagonalLabelSet(direction, lines.Take(upper).ToList(), lines.Skip(upper).ToList());
            }

            // Works on the raw text rather than lines[0]: with one non-empty line, trimming gives
            // the same string.
            string line = text.Replace('\t', ' ').Trim();
            string first, second;
            if (lines.Count == 1 && TryCutAtGap(line, out first, out second))
                return direction == DiagonalDirection.Down
                    ? new DiagonalLabelSet(direction, new[] { second }, new[] { first })
                    : new DiagonalLabelSet(direction, new[] { first }, new[] { second });
            return null;
        }

        /// <summary>The two sides of the widest run of at least <see cref="GapSpaces"/> spaces, trimmed.</summary>
        private static bool TryCutAtGap(string text, out string left, out string right)
        {
            left = right = string.Empty;
            int gapStart = -1, gapLength = 0;
            for (int i = 0; i < text.Length;)
            {
                if (text[i] != ' ') { i++; continue; }
                int start = i;
                while (i < text.Length && text[i] == ' ')
                    i++;
                // A strict comparison keeps the first of equally wide gaps. For "A   B   C" the
                // cut falls after "A", giving "A" and "B   C".
                if (i - start > gapLength)
                {
                    gapLength = i - start;
                    gapStart = start;
                }
            }
            if (gapLength < GapSpaces)
                return false;
            left = text.Substring(0, gapStart).Trim();
            right = text.Substring(gapStart + gapLength).Trim();
            // A gap at either end leaves one side empty, which is not a split.
            return left.Length > 0 && right.Length > 0;
        }

        /// <summary>How far a block of <paramref name="lines"/> lines reaches along and across its side of the divider.</summary>
        public static double Reach(int lines, double textHeight, double lineStep, double verticalPadding)
        {
            // The first line costs a full text height. Each further line costs one step, and the
            // clearance adds a quarter height. For example, 2 lines, height 0.1, step 0.15 and
            // padding 0.05 give 0.05+0.1+0.15+0.025 = 0.325.
            return verticalPadding + textHeight + System.Math.Max(0, lines - 1) * lineStep + ClearanceFactor * textHeight;
        }

        /// <summary>Smallest cell height at which two blocks of <paramref name="topLines"/> and <paramref name="bottomLines"/> lines still fit.</summary>
        public static double MinimumHeight(int topLines, int bottomLines, double textHeight, double lineStep, double verticalPadding)
        {
            return Reach(topLines, textHeight, lineStep, verticalPadding) + Reach(bottomLines, textHeight, lineStep, verticalPadding);
        }

        /// <summary>Smallest side for which two blocks of the given lengths clear each other, given the travel of their centre lines.</summary>
        public static double MinimumWidth(double topLength, double bottomLength, double topReach, double bottomReach,
                                          double height, double horizontalPadding)
        {
            // Written as a negation so that NaN heights also fail. When a block reaches the full
            // height, no width fits, and MaxValue signals that.
            if (!(height > topReach) || !(height > bottomReach))
                return double.MaxValue;
            // A block at reach r sits where the diagonal leaves only (1 - r/height) of the width
            // free, so the width needed is the length divided by that share. For example, length 1
            // with reach at half the height needs width 2.
            return System.Math.Max((horizontalPadding + topLength) / (1d - topReach / height),
                                   (horizontalPadding + bottomLength) / (1d - bottomReach / height));
        }
    }
}
