namespace ScheduleLink.Core.Excel
{
    /// <summary>The sizing and visibility of a run of columns from the sheet's cols element.</summary>
    public sealed class ColumnInfo
    {
        /// <summary>
        /// A single cols entry can cover a run of columns from Min to Max, so one instance may size
        /// many columns.
        /// </summary>
        internal ColumnInfo(int min, int max, double? width, bool hidden)
        {
            Min = min;
            Max = max;
            Width = width;
            Hidden = hidden;
        }

        /// <summary>First column covered, 1-based, inclusive.</summary>
        public int Min { get; }

        /// <summary>Last column covered, 1-based, inclusive.</summary>
        public int Max { get; }

        /// <summary>Width in Excel's character units, or null when the column uses the default.</summary>
        public double? Width { get; }

        public bool Hidden { get; }
    }
}
