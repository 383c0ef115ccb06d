namespace ScheduleLink.Core.Layout
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>A table to be placed: how big it is, and whether it is already there.</summary>
    public sealed class ArrangeTable
    {
        public ArrangeTable(string id, string name, double width, double height, bool onSheetNow = false, bool staysOnSheet = false, string staysReason = null)
        {
            // staysReason may be null even when staysOnSheet is true.
            StaysReason = staysReason;
            OnSheetNow = onSheetNow;
            StaysOnSheet = staysOnSheet;
            Id = id ?? throw new ArgumentNullException(nameof(id));
            // A missing name falls back to the id, which is never null.
            Name = name ?? id;
            // The negated checks also reject NaN, since every comparison with NaN is false.
            if (!(width > 0) || !(height > 0) || double.IsInfinity(width) || double.IsInfinity(height))
            {
                // Height failures are reported under the width parameter name as well.
                throw new ArgumentOutOfRangeException(nameof(width), "A table needs a positive size.");
            }

            Width = width;
            Height = height;
        }

        public string Id { get; }

        public string Name { get; }

        public double Width { get; }

        public double Height { get; }

        /// <summary>On the currently open sheet right now.</summary>
        public bool OnSheetNow { get; }

        /// <summary>Anywhere on any layout of the drawing, not just the open sheet.</summary>
        public bool StaysOnSheet { get; }

        public string StaysReason { get; }

    }

    /// <summary>A named area of the plan.</summary>
    public sealed class ArrangeBox
    {
        public ArrangeBox(string id, string name, LayoutRect bounds)
        {
            // Null id and name become empty strings, so the properties are never null.
            Id = id ?? string.Empty;
            Name = name ?? string.Empty;
            Bounds = bounds;
        }

        public string Id { get; }

        public string Name { get; }

        public LayoutRect Bounds { get; }
    }

    /// <summary>One table on one sheet, where it goes or why it does not.</summary>
    public sealed class ArrangePlacement
    {
        internal ArrangePlacement(ArrangeTable table, int number, LayoutRect bounds, bool pinned, string problem)
        {
            Table = table;
            Number = number;
            Bounds = bounds;
            Pinned = pinned;
            Problem = problem;
        }

        public ArrangeTable Table { get; }

        /// <summary>
        /// Table is always set by the internal constructor, so this does not read through null from
        /// within this assembly.
        /// </summary>
        public string Id => Table.Id;

        public int Number { get; }

        /// <summary>Where the table goes on its sheet.</summary>
        public LayoutRect Bounds { get; }

        /// <summary>Already on the sheet and not to be moved.</summary>
        public bool Pinned { get; }

        /// <summary>Non-null when the table is not to be drawn now; says why.</summary>
        public string Problem { get; }
    }

    /// <summary>One sheet of tables.</summary>
    public sealed class ArrangePage
    {
        internal ArrangePage(int index, IReadOnlyList<ArrangePlacement> placements)
        {
            Index = index;
            Placements = placements;
        }

        /// <summary>0 is the open sheet; everything else needs a new layout made.</summary>
        public int Index { get; }

        /// <summary>
        /// Every page after the first needs a layout made for it.
        /// </summary>
        public bool IsNew => Index > 0;

        public IReadOnlyList<ArrangePlacement> Placements { get; }
    }

    /// <summary>
    /// How the tables sit on the sheets, with those that could not be placed.
    /// </summary>
    public sealed class ArrangeLayout
    {
        internal ArrangeLayout(
            IReadOnlyList<ArrangePage> pages, IReadOnlyList<string> leftOut,
            IReadOnlyList<string> notPlaced, IReadOnlyList<string> tooLarge, string summary, bool canArrange)
        {
            Pages = pages;
            LeftOut = leftOut;
            NotPlaced = notPlaced;
            TooLarge = tooLarge;
            Summary = summary;
            // The counterpart lists hold table names or ids supplied by the caller and are stored
            // as given.
            CanArrange = canArrange;
        }

        public IReadOnlyList<ArrangePage> Pages { get; }

        public IReadOnlyList<string> LeftOut { get; }

        public IReadOnlyList<string> NotPlaced { get; }

        public IReadOnlyList<string> TooLarge { get; }

        public string Summary { get; }

        public bool CanArrange { get; }

        /// <summary>
        /// Placements from every page, in page order.
        /// </summary>
        public IEnumerable<ArrangePlacement> All => Pages.SelectMany(p => p.Placements);
    }
}
