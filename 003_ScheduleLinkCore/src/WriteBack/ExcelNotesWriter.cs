/*
 * Rewrites the notes block on one worksheet so that it matches a requested list of lines, and
 * reads that block back. Both Apply and Current first locate the block through FindBlock and then
 * read its rows through ReadLines, which also detects whether each marker sits inside the note
 * text or in its own cell. Apply computes the desired text in Desired and grows into free rows
 * below the block when needed. It then plans only the cells that change, checks them all, writes
 * them through the editor's payload writer, repeats the last note's merges and stretches or
 * shrinks a matching print area. The editor, sheet context and options are shared by every step.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using ScheduleLink.Core.Excel;
using ScheduleLink.Core.Layout;
using ScheduleLink.Core.Packaging;

namespace ScheduleLink.Core.WriteBack
{
    /// <summary>
    /// Holds no state beyond the editor, the sheet context and the options given to the
    /// constructor, so a new instance is needed for each sheet edit.
    /// </summary>
    internal sealed class ExcelNotesWriter
    {
        private readonly WorkbookEditor _editor;
        private readonly WorkbookEditor.SheetContext _context;
        private readonly ExcelNotesOptions _options;
        private Worksheet Sheet => _context.Sheet;

        public ExcelNotesWriter(WorkbookEditor editor, WorkbookEditor.SheetContext context, ExcelNotesOptions options)
        {
            _editor = editor;
            _context = context;
            _options = options;
        }

        public ExcelNotesEditResult Apply(IReadOnlyList<string> requested)
        {
            // Finding the block, reading its lines and computing the desired text happen before
            // any row or cell check, so layout refusals come first.
            var range = Sheet.DrawRange ?? throw Layout("Sheet '" + Sheet.Name + "' is empty.");
            var regions = SheetRegions.Analyze(Sheet, range);
            var (heading, markerColumn, firstRow) = FindBlock(regions);
            // The text column is the one right of the marker column, clamped to Excel's last
            // column; for a marker in C (3) the text lives in D (4). If the marker column is
            // already the last, both are equal and ReadLines reads no separate text cell.
            var textColumn = Math.Min(markerColumn + 1, 16384);
            var old = ReadLines(firstRow, markerColumn, textColumn, out var layout);
            // Null requests become empty lines, and both CRLF and a lone CR become LF, so every
            // line uses one line-break form.
            var lines = requested.Select(l => (l ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n')).ToList();
            var desired = Desired(old, lines, layout);

            // Notes can sit in a column to the right of the schedule's used range; then only the note
            // columns count, otherwise the whole width of the used range does.
            var lastColumn = markerColumn > range.Last.Column
                ? layout == LineKind.TwoColumn ? textColumn : markerColumn
                : Math.Max(range.Last.Column, textColumn);

            // The last existing note is the pattern for new rows: its row XML, cell styles and
            // single-row merges are reused.
            var template = old.Count > 0 ? old[old.Count - 1] : null;
            // Only one-row merges starting in the marker or text column of that row are copied.
            var mergePieces = template is null
                ? new List<CellRange>()
                : Sheet.MergedRanges
                    .Where(m => m.RowCount == 1 && m.First.Row == template.Row &&
                        (m.First.Column == markerColumn || m.First.Column == textColumn))
                    .ToList();
            // The free-row checks must cover a merge's full width, so the checked span grows to
            // the merges' last column.
            foreach (var merge in mergePieces)
                lastColumn = Math.Max(lastColumn, merge.Last.Column);

            var rows = old.Select(o => o.Row).ToList();
            if (lines.Count > old.Count)
            {
                // Grow into the rows below the last note, but only while they are free.
                var next = (old.Count > 0 ? old[old.Count - 1].Row : firstRow - 1) + 1;
                while (rows.Count < lines.Count)
                {
                    // 1048576 is Excel's last row; running past it means the block cannot grow.
                    if (next > 1048576)
                        throw RowsInUse("There is no room below the notes.");
                    // Hidden rows are stepped over and never receive a note, the same way
                    // ReadLines skips them when reading.
                    if (Sheet.IsRowHidden(next)) { next++; continue; }
                    if (!IsFree(next, markerColumn, lastColumn))
                        throw RowsInUse("Row " + next + " below the notes is already used, so the new note cannot be added there. Make room in Excel first.");
                    rows.Add(next++);
                }
                // The row directly below the grown block has to remain a visible, free row.
                var beyond = next;
                while (beyond <= 1048576 && Sheet.IsRowHidden(beyond)) beyond++;
                // Without a free gap row, the next read would run the notes into the following
                // content, since ReadLines stops only at an empty visible row.
                if (beyond <= 1048576 && !IsFree(beyond, markerColumn, lastColumn))
                    throw RowsInUse("Row " + beyond + " directly below the new notes is used; leave an empty row between the notes and other content.");
            }

            // Every planned cell is checked for formulas, locks, tables and merges before the
            // first payload write, so these refusals leave the sheet unwritten.
            var writes = PlanWrites(old, rows, desired, layout, markerColumn, textColumn);
            foreach (var write in writes)
                RefuseAffected(write.Cell, write.Line);

            var payload = _editor.Writer();
            var newRowXml = template is null ? null : _context.Xml.Row(template.Row);
            // New cells copy the style index ("s" attribute) of the last note's marker or text
            // cell; it stays null if that cell has no element.
            var blankMarkerStyle = template is null
                ? null : _context.Xml.Cell(new CellReference(template.Row, markerColumn)) is { } markerCell ? XmlNames.Attr(markerCell, "s") : null;
            var blankTextStyle = template is null
                ? null : _context.Xml.Cell(new CellReference(template.Row, textColumn)) is { } textCell ? XmlNames.Attr(textCell, "s") : null;
            foreach (var write in writes)
            {
                // A write belongs to a grown row when its line index is at or past the number of
                // old lines.
                var grown = write.Line >= old.Count;
                // Only cells in grown rows receive a style; existing cells keep their own.
                var styleId = grown ? write.Cell.Column == markerColumn ? blankMarkerStyle : blankTextStyle : null;
                var existing = Sheet.GetCell(write.Cell.Row, write.Cell.Column);
                // An empty target clears the cell's element if there is one, and the cell is still
                // touched so the editor records it.
                if (string.IsNullOrEmpty(write.Text))
                {
                    var element = _context.Xml.Cell(write.Cell);
                    if (element is not null) payload.Clear(element);
                    _editor.Touch(_context, write.Cell);
                    continue;
                }

                // In grown rows a missing template style falls back to the sheet's default style
                // for that cell, and the template row XML shapes the new row.
                var cellElement = _editor.Element(_context, write.Cell, grown ? styleId ?? _context.Xml.DefaultStyleFor(write.Cell) : null,
                    grown ? newRowXml : null);
                // A cell that holds a number is never silently turned into text; the user's type wins.
                if (existing is not null && existing.Kind == CellValueKind.Number && !grown)
                {
                    // A numeric cell accepts only a digits marker, whose label is written back as
                    // an integer, so a renumbered marker stays a number.
                    var marker = NoteMarkers.ParseOnly(write.Text);
                    if (marker is null || marker.Kind != MarkerKind.Digits)
                        throw new WriteBackRefusedException(WriteBackRefusal.WouldChangeCellType,
                            string.Format("{0} holds a number; Schedule Link will not change it to \"{1}\".", write.Cell, write.Text));
                    payload.Number(cellElement, int.Parse(marker.Label, CultureInfo.InvariantCulture));
                }
                else
                {
                    // Other non-text, non-empty existing cells are refused instead of being
                    // overwritten with text.
                    if (existing is not null && existing.Kind != CellValueKind.Text && existing.Kind != CellValueKind.Empty && !grown)
                        throw new WriteBackRefusedException(WriteBackRefusal.WouldChangeCellType,
                            string.Format("{0} does not hold text; Schedule Link will not change its type.", write.Cell));
                    payload.Text(cellElement, write.Text);
                }
                _editor.Touch(_context, write.Cell);
            }

            // New lines repeat the single-row merges of the last existing note.
            for (var line = old.Count; line < lines.Count; line++)
                foreach (var merge in mergePieces)
                {
                    // Each copied merge keeps its column span and moves to the new line's row.
                    var grownMerge = new CellRange(rows[line], merge.First.Column, rows[line], merge.Last.Column);
                    _context.Xml.AddMerge(grownMerge);
                    _editor.Touch(_context, grownMerge.First);
                }

            // With no lines the last row is taken as firstRow - 1, so an emptied block compares as
            // ending just above where it starts.
            var oldLast = old.Count > 0 ? old[old.Count - 1].Row : firstRow - 1;
            var newLast = lines.Count > 0 ? rows[lines.Count - 1] : firstRow - 1;
            // The print area must start at or above the heading row, or at the first note row when
            // there is no heading.
            var printAreaUpdated = UpdatePrintArea(oldLast, newLast, markerColumn, heading?.Row ?? firstRow);
            // The result lists the rows that now hold the lines, the old line count, the number of
            // cell writes and whether the print area changed.
            return new ExcelNotesEditResult(rows.Take(lines.Count).ToList(), old.Count, writes.Count, printAreaUpdated);
        }

        /// <summary>The notes exactly as they are now, one entry per line, markers included.</summary>
        public IReadOnlyList<string> Current()
        {
            // Uses the same locate-and-read path as Apply, so both see the same block.
            var range = Sheet.DrawRange ?? throw Layout("Sheet '" + Sheet.Name + "' is empty.");
            var regions = SheetRegions.Analyze(Sheet, range);
            var (_, markerColumn, firstRow) = FindBlock(regions);
            var textColumn = Math.Min(markerColumn + 1, 16384);
            var layout = LineKind.Single;
            // The initial layout value is replaced by ReadLines. Single-cell lines return the
            // marker cell's text unchanged; two-column lines join marker and body with one space,
            // or give the body alone when there is no marker.
            return ReadLines(firstRow, markerColumn, textColumn, out layout)
                .Select(o => layout == LineKind.Single
                    ? TextOf(Sheet.GetCell(o.Row, markerColumn))
                    : o.Marker is null ? o.Body : o.Marker.Text + " " + o.Body)
                .ToList();
        }

        /// <summary>
        /// Returns the heading cell if there is one, the marker column and the first note row.
        /// </summary>
        private (CellReference? Heading, int MarkerColumn, int FirstRow) FindBlock(SheetRegions regions)
        {
            // A heading named in the options wins, but it must show visible text; notes start on
            // the row below it.
            if (_options.Heading is { } named)
            {
                var cell = Sheet.GetCell(named.Row, named.Column);
                if (cell is null || cell.DisplayText.Trim().Length == 0)
                    throw Layout(string.Format("{0} on '{1}' is empty, so it cannot be a notes heading.", named, Sheet.Name));
                return (named, named.Column, named.Row + 1);
            }
            // A heading below the schedule is preferred over one beside it.
            var candidate = regions.NotesBelow.OrderBy(c => c.Reference).Concat(regions.NotesBeside.OrderBy(c => c.Reference)).ToList()
                .FirstOrDefault(c => IsHeading(c.DisplayText));
            if (candidate is not null)
                return (candidate.Reference, candidate.Reference.Column, candidate.Reference.Row + 1);
            // Without any heading the block starts at the first cell below the schedule itself;
            // notes beside the schedule are not used in this case.
            var first = regions.NotesBelow.OrderBy(c => c.Reference).FirstOrDefault()
                ?? throw Layout("No notes were found below or beside the schedule on '" + Sheet.Name + "'.");
            return (null, first.Reference.Column, first.Reference.Row);
        }

        /// <summary>
        /// Scans down from startRow, skipping hidden rows, until the first visible row with neither
        /// cell filled or a heading-like marker cell with no text, which begins another block.
        /// </summary>
        private List<OldLine> ReadLines(int startRow, int markerColumn, int textColumn, out LineKind layout)
        {
            var lines = new List<OldLine>();
            LineKind? seen = null;
            for (var row = startRow; row <= 1048576; row++)
            {
                if (Sheet.IsRowHidden(row)) continue;
                var marker = Sheet.GetCell(row, markerColumn);
                var text = textColumn == markerColumn ? null : Sheet.GetCell(row, textColumn);
                var hasMarker = HasContent(marker);
                var hasText = HasContent(text);
                if (!hasMarker && !hasText) break;
                var leading = marker?.DisplayText ?? string.Empty;
                if (hasMarker && !hasText && IsHeading(leading)) break;

                LineKind kind;
                // A marker cell that NoteMarkers.ParseOnly accepts next to text, or text alone,
                // makes a two-column line. A filled marker cell alone makes a single-cell line.
                // Text in both cells without a parseable marker is ambiguous and refused.
                if (hasMarker && hasText && NoteMarkers.ParseOnly(leading) is not null)
                    kind = LineKind.TwoColumn;
                else if (!hasMarker)
                    kind = LineKind.TwoColumn;
                else if (!hasText)
                    kind = LineKind.Single;
                else
                    throw Layout("Row " + row + " of the notes has text in both " + CellReference.ColumnLetters(markerColumn) +
                        " and " + CellReference.ColumnLetters(textColumn) + "; Schedule Link cannot tell which is the note. Edit these notes in Excel.");

                // After single-cell lines, a text-only row belongs to something else, so the block
                // ends there instead of raising the mix refusal.
                if (seen == LineKind.Single && kind == LineKind.TwoColumn && !hasMarker)
                    break;
                if (seen.HasValue && seen.Value != kind)
                    throw Layout("The notes mix one-cell lines and lines with the number in its own cell; edit these notes in Excel.");
                seen = kind;

                // Single-cell lines split the leading marker off the cell text; two-column lines
                // take the marker from its own cell and the body from the text cell.
                TypedMarker? typed; string body;
                if (kind == LineKind.Single)
                {
                    typed = NoteMarkers.SplitLeading(TextOf(marker), out body);
                }
                else
                {
                    typed = hasMarker ? NoteMarkers.ParseOnly(leading) : null;
                    body = TextOf(text);
                }
                lines.Add(new OldLine(row, typed, body));
            }
            // An empty block counts as single-cell.
            layout = seen ?? LineKind.Single;
            return lines;
        }

        /// <summary>What one desired outcome renders as. A <c>null</c> sign means "the line as typed".</summary>
        private List<(string? Sign, string Body)> Desired(List<OldLine> old, List<string> lines, LineKind layout)
        {
            // Without renumbering, single-cell lines are kept as typed. Two-column lines are split
            // into sign and body, and a line with no marker gets an empty sign and its whole text
            // as body.
            var result = new List<(string? Sign, string Body)>();
            if (!_options.Renumber)
            {
                foreach (var line in lines)
                {
                    if (layout == LineKind.Single)
                        result.Add((null, line));
                    else
                    {
                        var typed = NoteMarkers.SplitLeading(line, out var body);
                        result.Add((typed?.Text ?? string.Empty, typed is null ? line : body));
                    }
                }
                return result;
            }

            var typedLines = new List<TypedMarker?>();
            var bodies = new List<string>();
            foreach (var line in lines)
            {
                typedLines.Add(NoteMarkers.SplitLeading(line, out var body));
                bodies.Add(body);
            }
            // New bodies are aligned with old bodies; a negative entry means the new line matches
            // no old line.
            var alignment = LineAlignment.Align(old.Select(o => o.Body).ToList(), bodies);
            // Marker style comes from the first old marker, else the first typed marker, else a
            // built-in default.
            var template = old.Select(o => o.Marker).FirstOrDefault(m => m is not null)
                ?? typedLines.FirstOrDefault(m => m is not null) ?? new TypedMarker(string.Empty, "1", ".", " ");
            // A template with an empty separator falls back to a single space between marker and
            // body.
            var sepGuess = template.Separator.Length > 0 ? template.Separator : " ";
            // One numberer hands out the next number of each kind, in line order, only to lines
            // that get a marker.
            var numbers = new MarkerNumberer();
            bool? signed = null;
            MarkerKind? signKind = null;
            for (var i = 0; i < lines.Count; i++)
            {
                var match = alignment[i] >= 0 ? old[alignment[i]] : null;
                var typed = typedLines[i];
                bool wantsMarker;
                MarkerKind kind;
                if (match is not null)
                {
                    // A matched line keeps a marker if either its old or its new form had one, and
                    // it prefers the old marker's kind.
                    wantsMarker = match.Marker is not null || typed is not null;
                    kind = match.Marker?.Kind ?? typed?.Kind ?? signKind ?? template.Kind;
                }
                else
                {
                    // An unmatched line without a typed marker copies the previous line's choice;
                    // for the first line it follows whether the first old note had a marker.
                    wantsMarker = typed switch { not null => true, _ => signed ?? old.Count > 0 && old[0].Marker is not null };
                    kind = typed?.Kind ?? signKind ?? (old.Count > 0 ? old[0].Marker?.Kind : null) ?? template.Kind;
                }
                var sign = wantsMarker ? template.Format(kind, numbers.Next(kind)) : null;
                if (layout == LineKind.Single)
                {
                    // A matched old marker's own separator is reused, so spacing after renumbering
                    // stays as it was.
                    var separator = match?.Marker?.Separator is { Length: > 0 } s ? s : sepGuess;
                    result.Add((null, sign is null ? bodies[i] : sign + separator + bodies[i]));
                }
                else
                    result.Add((sign ?? string.Empty, bodies[i]));
                // These carry the previous line's choice and marker kind into the next unmatched
                // line.
                signed = wantsMarker;
                if (wantsMarker) signKind = kind;
            }
            return result;
        }

        private List<PlannedWrite> PlanWrites(List<OldLine> old, List<int> rows, List<(string? Sign, string Body)> desired, LineKind layout, int markerColumn, int textColumn)
        {
            var writes = new List<PlannedWrite>();
            // Runs over the longer of old and desired; indexes past the desired lines are removed
            // notes, which get empty targets and are cleared.
            for (var index = 0; index < Math.Max(old.Count, desired.Count); index++)
            {
                var row = index < rows.Count ? rows[index] : old[index].Row;
                // For a removed line a two-column row gets an empty sign so its marker cell is
                // cleared too.
                var (sign, body) = index < desired.Count ? desired[index] : (layout == LineKind.TwoColumn ? string.Empty : null, string.Empty);
                if (layout == LineKind.Single)
                    Plan(writes, new CellReference(row, markerColumn), body, index);
                else
                {
                    Plan(writes, new CellReference(row, markerColumn), sign ?? string.Empty, index);
                    Plan(writes, new CellReference(row, textColumn), body, index);
                }
            }
            return writes;
        }

        /// <summary>
        /// Skips cells that already show the same text (ordinal comparison) and absent cells with
        /// nothing to write, so only real changes are written and counted.
        /// </summary>
        private void Plan(List<PlannedWrite> writes, CellReference cell, string text, int line)
        {
            var existing = Sheet.GetCell(cell.Row, cell.Column);
            if (string.Equals(TextOf(existing), text, StringComparison.Ordinal))
                return;
            if (existing is null && text.Length == 0)
                return;
            writes.Add(new PlannedWrite(cell, text, line));
        }

        /// <summary>
        /// Refuses a write into a formula cell, a locked cell, an Excel table, or a merge unless
        /// the cell is the top-left of a one-row merge.
        /// </summary>
        private void RefuseAffected(CellReference cell, int line)
        {
            WorkbookEditor.RefuseFormulaCell(_context, cell, string.Format(
                "The notes edit would change {0} (note {1}), which", cell, line + 1));
            _editor.RefuseLockedCell(_context, cell);
            foreach (var table in _context.Tables.Where(t => t.Range.Contains(cell)))
                throw RowsInUse(string.Format("{0} is inside Excel Table '{1}'.", cell, table.Name));
            if (Sheet.MergeAt(cell.Row, cell.Column) is { } hit)
                if (!hit.First.Equals(cell) || hit.RowCount > 1)
                    throw Layout(string.Format("{0} is part of merged cells {1}; edit these notes in Excel.", cell, hit));
        }

        /// <summary>
        /// A row counts as free only if no cell in the span has content or borders and no merge or
        /// table crosses the span.
        /// </summary>
        private bool IsFree(int row, int firstColumn, int lastColumn)
        {
            for (var column = firstColumn; column <= lastColumn; column++)
            {
                var cell = Sheet.GetCell(row, column);
                if (HasContent(cell) || (cell is not null && cell.Style.Borders.Any)) return false;
            }
            var span = new CellRange(row, firstColumn, row, lastColumn);
            if (Sheet.MergedRanges.Any(m => m.Intersect(span) is not null)) return false;
            if (_context.Tables.Any(t => t.Range.Intersect(span) is not null)) return false;
            return true;
        }

        /// <summary>Keeps a print area that verifiably covered a notes column covering it after a line is added or removed.</summary>
        private bool UpdatePrintArea(int oldLast, int newLast, int column, int firstRow)
        {
            // The print area changes only when the last note row moved.
            if (oldLast == newLast) return false;
            var value = _editor.PrintAreaName(_context.Slot);
            if (value is null) return false;
            // A print area may list several ranges separated by commas; each one is checked and
            // rewritten on its own.
            var pieces = SplitOutsideQuotes(value.Value);
            var updated = false;
            for (var i = 0; i < pieces.Count; i++)
            {
                var parsed = DefinedNameParser.ParseAreas(pieces[i]);
                // Pieces that parse to more than one area, name another sheet, or are whole rows
                // or columns are left alone.
                if (parsed.Count != 1) continue;
                var area = parsed[0];
                if (area.SheetName is not null && !string.Equals(area.SheetName, _context.Slot.Name, StringComparison.OrdinalIgnoreCase)) continue;
                var range = area.Range;
                if (range.IsWholeColumns || range.IsWholeRows) continue;
                // The range must contain the notes column and start at or above the first row.
                if (range.First.Column > column || range.Last.Column < column || range.First.Row > firstRow) continue;
                int? last = null;
                // Growing: A1:F20 with oldLast 20 and newLast 22 becomes A1:F22; a range ending
                // between 20 and 21 is also stretched to 22.
                if (newLast > oldLast && range.Last.Row >= oldLast && range.Last.Row < newLast) last = newLast;
                // Shrinking applies only to a range ending exactly at the old last row, and never
                // above its first row: A1:F20 with newLast 18 becomes A1:F18.
                if (newLast < oldLast && range.Last.Row == oldLast) last = Math.Max(newLast, range.First.Row);
                if (last is null) continue;
                pieces[i] = Rewrite(pieces[i], new CellRange(range.First.Row, range.First.Column, last.Value, range.Last.Column));
                updated = true;
            }
            if (!updated) return false;
            // The pieces are joined back with commas, and the workbook is marked changed so the
            // new value gets saved.
            value.Value = string.Join(",", pieces);
            _editor.MarkWorkbookChanged();
            return true;
        }

        /// <summary>
        /// Keeps everything up to the last '!' outside quotes as the sheet prefix, plus any leading
        /// blanks. If the old address had any '$', both corners become fully absolute: "'Sheet
        /// 1'!$A$1:$F$20" with last row 22 becomes "'Sheet 1'!$A$1:$F$22".
        /// </summary>
        private static string Rewrite(string piece, CellRange range)
        {
            var bang = -1;
            var quoted = false;
            for (var i = 0; i < piece.Length; i++)
            {
                if (piece[i] == '\'') quoted = !quoted;
                else if (piece[i] == '!' && !quoted) bang = i;
            }
            var prefix = piece.Substring(0, bang + 1);
            var address = piece.Substring(bang + 1);
            var blanks = address.Length - address.TrimStart().Length;
            var absolute = address.IndexOf('$') >= 0;
            string Cell(CellReference c) => absolute
                ? "$" + CellReference.ColumnLetters(c.Column) + "$" + c.Row.ToString(CultureInfo.InvariantCulture)
                : c.ToString();
            return prefix + address.Substring(0, blanks) + Cell(range.First) + ":" + Cell(range.Last);
        }

        /// <summary>
        /// Each apostrophe toggles quoting, so a comma inside a quoted sheet name does not split; a
        /// doubled apostrophe toggles twice and leaves the state unchanged.
        /// </summary>
        private static List<string> SplitOutsideQuotes(string text)
        {
            var pieces = new List<string>();
            var current = new StringBuilder();
            var quoted = false;
            foreach (var c in text)
            {
                if (c == '\'') quoted = !quoted;
                if (c == ',' && !quoted) { pieces.Add(current.ToString()); current.Clear(); }
                else current.Append(c);
            }
            pieces.Add(current.ToString());
            return pieces;
        }

        /// <summary>
        /// A formula counts as content even when it displays blank.
        /// </summary>
        private static bool HasContent(Cell? cell) => cell is not null && (cell.HasFormula || cell.DisplayText.Trim().Length > 0);

        /// <summary>
        /// Text cells give their raw value; other kinds give what Excel displays.
        /// </summary>
        private static string TextOf(Cell? cell) => cell is null
            ? string.Empty
            : cell.Kind == CellValueKind.Text ? cell.RawValue : cell.DisplayText;

        /// <summary>
        /// A heading has more than one character, ends in a colon, has no leading marker and has at
        /// most four words, so "General notes:" qualifies and "Notes" does not.
        /// </summary>
        internal static bool IsHeading(string text)
        {
            var trimmed = text.Trim();
            return trimmed.Length > 1 && trimmed.EndsWith(":", StringComparison.Ordinal)
                && NoteMarkers.SplitLeading(trimmed, out _) is null
                && trimmed.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Length <= 4;
        }

        private static WriteBackRefusedException Layout(string message) =>
            new WriteBackRefusedException(WriteBackRefusal.NotesLayout, message);

        private static WriteBackRefusedException RowsInUse(string message) =>
            new WriteBackRefusedException(WriteBackRefusal.RowsInUse, message);

        /// <summary>
        /// Single keeps the marker inside the note text; TwoColumn puts the marker in its own cell
        /// left of the text.
        /// </summary>
        private enum LineKind { Single, TwoColumn }
        /// <summary>
        /// One existing note line: its sheet row, its parsed marker if any, and its body without
        /// the marker.
        /// </summary>
        private sealed class OldLine
        {
            public OldLine(int row, TypedMarker? marker, string body) { Row = row; Marker = marker; Body = body; }
            public int Row { get; }
            public TypedMarker? Marker { get; }
            public string Body { get; }
        }
        /// <summary>
        /// A planned cell change. Line is the zero-based note index, used to tell grown rows apart
        /// and shown one-based in refusal messages.
        /// </summary>
        private sealed class PlannedWrite
        {
            public PlannedWrite(CellReference cell, string text, int line) { Cell = cell; Text = text; Line = line; }
            public CellReference Cell { get; }
            public string Text { get; }
            public int Line { get; }
        }
    }
}
