/*
 * Holds the settings for an Excel notes edit and the figures reported after one; the result can
 * only be built inside this assembly.
 */
using System.Collections.Generic;
using ScheduleLink.Core.Excel;

namespace ScheduleLink.Core.WriteBack
{
    public sealed class ExcelNotesOptions
    {
        public CellReference? Heading { get; set; }
        /// <summary>
        /// Renumbering is on unless a caller turns it off.
        /// </summary>
        public bool Renumber { get; set; } = true;
    }

    public sealed class ExcelNotesEditResult
    {
        internal ExcelNotesEditResult(IReadOnlyList<int> rows, int linesBefore, int cellsWritten, bool printAreaChanged)
        {
            Rows = rows;
            LinesBefore = linesBefore;
            CellsWritten = cellsWritten;
            PrintAreaChanged = printAreaChanged;
        }

        public IReadOnlyList<int> Rows { get; }
        public int LinesBefore { get; }
        public int CellsWritten { get; }
        public bool PrintAreaChanged { get; }
    }
}
