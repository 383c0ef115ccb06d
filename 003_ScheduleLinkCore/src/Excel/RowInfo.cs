namespace ScheduleLink.Core.Excel
{
    /// <summary>The sizing and visibility of one row from the sheet data.</summary>
    public sealed class RowInfo
    {
        /// <summary>
        /// One instance sizes a single row; the row number is kept as given.
        /// </summary>
        internal RowInfo(int row, double? heightPoints, bool hidden)
        {
            Row = row;
            HeightPoints = heightPoints;
            Hidden = hidden;
        }

        public int Row { get; }

        /// <summary>Height in points, or null when the row uses the default.</summary>
        public double? HeightPoints { get; }

        public bool Hidden { get; }
    }
}
