namespace ScheduleLink.Core.Excel
{
    /// <summary>
    /// One area of a workbook defined name such as
    /// <c>&apos;Schedule Sheet 1&apos;!myarea,&apos;Schedule Sheet 1&apos;!other</c>.
    /// </summary>
    public sealed class DefinedArea
    {
        /// <summary>
        /// A null sheet name means the formula named no sheet.
        /// </summary>
        internal DefinedArea(string sheetName, CellRange range)
        {
            SheetName = sheetName;
            Range = range;
        }

        /// <summary>
        /// The sheet the area belongs to, or null when the formula names no
        /// sheet at all.
        /// </summary>
        public string SheetName { get; }

        public CellRange Range { get; }
    }
}
