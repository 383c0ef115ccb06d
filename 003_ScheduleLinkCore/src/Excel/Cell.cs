namespace ScheduleLink.Core.Excel
{
    /// <summary>
    /// One stored cell of a sheet: its value as written in the file, the text Excel would show
    /// for it, and its resolved style.
    /// </summary>
    public sealed class Cell
    {
        private readonly double? _number;
        private readonly int? _sharedStringIndex;
        private readonly int _styleIndex;

        internal Cell(CellReference reference, CellValueKind kind, string rawValue, double? number, string? formula,
            int? sharedStringIndex, int styleIndex, CellStyle style, string displayText)
        {
            Reference = reference;
            Kind = kind;
            RawValue = rawValue;
            _number = number;
            Formula = formula;
            _sharedStringIndex = sharedStringIndex;
            _styleIndex = styleIndex;
            Style = style;
            DisplayText = displayText;
        }

        public CellReference Reference { get; }
        public CellValueKind Kind { get; }

        /// <summary>The value as stored: text for text cells, the number's own digits otherwise.</summary>
        public string RawValue { get; }

        /// <summary>The formula text without "=", empty for a cell that shares another's formula; null when there is none.</summary>
        public string? Formula { get; }

        public bool HasFormula => Formula != null;
        public CellStyle Style { get; }
        public string DisplayText { get; }

        /// <summary>The same cell at another address.</summary>
        public Cell MovedTo(CellReference newReference) =>
            new Cell(newReference, Kind, RawValue, _number, Formula, _sharedStringIndex, _styleIndex, Style, DisplayText);
    }
}
