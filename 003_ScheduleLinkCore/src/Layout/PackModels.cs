using System;
using System.Collections.Generic;

namespace ScheduleLink.Core.Layout
{
    /// <summary>Something to pack onto a sheet: any content whose size is known before drawing.</summary>
    public sealed class PackItem
    {
        public PackItem(string id, double width, double height)
        {
            // NaN, negative and infinite sizes are refused; zero is allowed.
            if (!(width >= 0) || double.IsInfinity(width)) throw new ArgumentOutOfRangeException(nameof(width));
            if (!(height >= 0) || double.IsInfinity(height)) throw new ArgumentOutOfRangeException(nameof(height));
            // A null id is refused; duplicate ids are not checked.
            Id = id ?? throw new ArgumentNullException(nameof(id));
            Width = width;
            Height = height;
        }

        public string Id { get; }

        public double Width { get; }

        public double Height { get; }

        public override string ToString() => $"{Id} ({Width:0.###} x {Height:0.###})";
    }

    /// <summary>One item's position on the sheet.</summary>
    public sealed class PackPlacement
    {
        internal PackPlacement(PackItem item, LayoutRect bounds)
        {
            Item = item;
            Bounds = bounds;
        }

        public PackItem Item { get; }

        public LayoutRect Bounds { get; }
    }

    /// <summary>
    /// The outcome of a packing run. Nothing is drawn: the caller renders each placement
    /// wherever it likes, and places the leftovers somewhere else rather than losing them.
    /// </summary>
    public sealed class PackResult
    {
        internal PackResult(IReadOnlyList<PackPlacement> placed, IReadOnlyList<PackItem> overflow,
            IReadOnlyList<PackItem> tooLarge)
        {
            Placed = placed;
            Overflow = overflow;
            TooLarge = tooLarge;
        }

        public IReadOnlyList<PackPlacement> Placed { get; }

        /// <summary>Items that do not fit anywhere remaining, in the order offered.</summary>
        public IReadOnlyList<PackItem> Overflow { get; }

        /// <summary>Items larger than the sheet itself, which no placement could include.</summary>
        public IReadOnlyList<PackItem> TooLarge { get; }

        /// <summary>
        /// Complete only when every offered item was placed.
        /// </summary>
        public bool IsComplete => Overflow.Count == 0 && TooLarge.Count == 0;
    }
}
