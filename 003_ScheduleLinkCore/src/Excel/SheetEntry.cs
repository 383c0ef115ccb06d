namespace ScheduleLink.Core.Excel
{
    /// <summary>
    /// One sheet, as a person would call it: by the name on its tab, not to the package.
    /// </summary>
    public sealed class SheetEntry
    {
        /// <summary>
        /// Index and part name locate the sheet in the package; the name is only what its tab
        /// shows.
        /// </summary>
        internal SheetEntry(string name, int index, string partName, bool isHidden)
        {
            Name = name;
            Index = index;
            PartName = partName;
            IsHidden = isHidden;
        }

        public string Name { get; }
        public int Index { get; }
        public string PartName { get; }
        public bool IsHidden { get; }
    }
}
