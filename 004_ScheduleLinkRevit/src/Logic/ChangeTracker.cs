using System;
using System.Collections.Generic;
using System.Linq;
using ScheduleLink.Core.Excel;

namespace ScheduleLink.Revit.Logic
{
    /// <summary>
    /// One generated element of a schedule, captured when the link was drawn. <see cref="Formatted"/>
    /// holds a formatted snapshot handed on with the next text change. <see cref="Cell"/> is what the
    /// workbook calls the cell; the text and position are kept current.
    /// </summary>
    public sealed class TrackedElement
    {
        public TrackedElement(long id, TrackedKind kind, Guid linkId, string cell, string text, double x, double y)
        {
            Id = id;
            Kind = kind;
            LinkId = linkId;
            Cell = cell ?? string.Empty;
            Text = text ?? string.Empty;
            X = x;
            Y = y;
        }

        public long Id { get; }
        public TrackedKind Kind { get; }
        public Guid LinkId { get; }
        public string Cell { get; }
        public string Text { get; internal set; }
        public double X { get; internal set; }
        public double Y { get; }
        public object? Formatted { get; set; }
    }

    /// <summary>
    /// A change made directly to a generated element: a cell's text rewritten, or a border line moved
    /// to a new X.
    ///
    /// <see cref="CellLines"/> is the whole block of generated text the element belongs to — for a multi-line
    /// footnote every line, with <see cref="LineIndex"/> marking this one — so a review can show the cell rather
    /// than one isolated line. Empty for a border.
    /// </summary>
    public sealed class DirectChange
    {
        internal DirectChange(TrackedElement element, string before, string newText, double oldX, double? newX, IReadOnlyList<string> cellLines, int lineIndex)
        {
            Element = element;
            Before = before;
            NewText = newText;
            OldX = oldX;
            NewX = newX;
            CellLines = cellLines;
            LineIndex = lineIndex;
        }

        public TrackedElement Element { get; }
        public string Before { get; }
        public string NewText { get; }
        public double OldX { get; }
        public double? NewX { get; }
        public IReadOnlyList<string> CellLines { get; }
        public int LineIndex { get; }
        public bool IsBorderMove => NewX.HasValue;

        /// <summary>The element's formatted snapshot taken before this change, if one was held.</summary>
        public object? FormattedBefore { get; internal set; }
    }

    /// <summary>
    /// Holds the generated elements of one schedule's drawing and reports the changes the user makes
    /// to them by hand: edited cell text and moved border lines.
    /// </summary>
    public sealed class ChangeTracker
    {
        /// <summary>
        /// The start of the name of every transaction the add-in commits.
        /// </summary>
        public const string OwnTransactionPrefix = "Schedule Link";

        /// <summary>
        /// A sixty-fourth of an inch, in feet; a line moved by less than this counts as unmoved.
        /// </summary>
        public const double MoveTolerance = 0.0013020833333333333;

        /// <summary>
        /// Keyed by element id. One tracker holds a single view's schedule at a time.
        /// </summary>
        private readonly Dictionary<long, TrackedElement> _items = new();

        public long? ViewId { get; private set; }

        /// <summary>
        /// Whether the document holds Word notes links; <c>null</c> while not known.
        /// </summary>
        public bool? DocumentHasWordNotes { get; set; }

        public int Count => _items.Count;

        /// <summary>Starts watching a schedule's own elements.</summary>
        public void Reset(long? viewId, IEnumerable<TrackedElement>? elements)
        {
            // Clearing first means elements from a previously watched schedule are never reported
            // against the new one.
            _items.Clear();
            ViewId = viewId;
            foreach (var e in elements ?? Enumerable.Empty<TrackedElement>())
            {
                // A repeated id overwrites the earlier one, so the last element with that id is
                // the one tracked.
                _items[e.Id] = e;
            }
        }

        public void Clear() => Reset(null, null);

        public bool Contains(long id) => _items.ContainsKey(id);

        /// <summary>The tracked element, or <c>null</c> when the id belongs to someone else's text.</summary>
        public TrackedElement? Get(long id) => _items.TryGetValue(id, out var e) ? e : null;

        /// <summary>Stops tracking an element a schedule rebuild has replaced.</summary>
        public void Forget(long id) => _items.Remove(id);

        /// <summary>
        /// Records a text change on a tracked element and returns it, or <c>null</c> when the id is not
        /// one of ours or the text did not actually change. The element's stored text follows the change,
        /// so a repeated notice of the same edit is a no-op.
        /// </summary>
        public DirectChange? TextChanged(long id, string? text)
        {
            if (!_items.TryGetValue(id, out var element) || element.Kind == TrackedKind.BorderLine) return null;
            // The comparison ignores CRLF against CR and trailing breaks or spaces. Example:
            // "A\r\n" equals "A", so Revit's own rewrite of line ends is not taken as an edit.
            if (string.Equals(Normalize(element.Text), Normalize(text), StringComparison.Ordinal)) return null;

            var before = element.Text;

            // The generated lines of the same cell of this link, top to bottom then left to right, so the
            // review can show the whole cell and mark the edited line inside it.
            IReadOnlyList<string> cellLines = new[] { before };
            int lineIndex = 0;
            // Cells with no name get only their own line. Otherwise, every unnamed cell would
            // merge into one block.
            if (element.Kind == TrackedKind.Cell && element.Cell.Length > 0)
            {
                // Revit's Y grows upward, so descending Y reads top to bottom. Rounding to six
                // places keeps lines on one row together, so they are ordered by X.
                var block = _items.Values
                    .Where(s => s.Kind == TrackedKind.Cell && s.LinkId == element.LinkId && string.Equals(s.Cell, element.Cell, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(s => Math.Round(s.Y, 6))
                    .ThenBy(s => s.X)
                    .ToList();
                // The edited line shows its text before the edit, so the block is the cell as it
                // was.
                cellLines = block.Select(s => s.Id == id ? before : s.Text).ToList();
                lineIndex = block.FindIndex(s => s.Id == id);
            }

            // Updated only after the block is built, and only once the text has really changed. A
            // second notice of the same edit then matches and returns null.
            element.Text = text ?? string.Empty;

            // Hand the formatted snapshot on with the change and forget it on the element.
            var formatted = element.Formatted;
            // Clearing the snapshot means a later change to the same element never carries a stale
            // formatted state.
            element.Formatted = null;
            return new DirectChange(element, before, text ?? string.Empty, element.X, null, cellLines, lineIndex)
            {
                FormattedBefore = formatted
            };
        }

        /// <summary>
        /// Records a move of one of a schedule's own border lines, or returns <c>null</c> when the id is not
        /// a tracked border, the line is no longer vertical, or it moved less than <see cref="MoveTolerance"/>.
        /// </summary>
        public DirectChange? LineMoved(long id, double newX, bool stillVertical)
        {
            if (!_items.TryGetValue(id, out var element) || element.Kind != TrackedKind.BorderLine) return null;
            // A line that is no longer vertical is not a border move. A shift below a sixty-fourth
            // of an inch is ignored and leaves X unchanged.
            if (!stillVertical || Math.Abs(newX - element.X) < MoveTolerance) return null;

            var oldX = element.X;
            element.X = newX;
            // NewX is set, which is what makes IsBorderMove true. Before is empty for borders.
            return new DirectChange(element, string.Empty, null, oldX, newX, Array.Empty<string>(), 0);
        }

        /// <summary>
        /// True when no transaction name is given.
        /// </summary>
        public static bool IsUnnamedChange(IEnumerable<string>? names) => !(names?.Any(n => !string.IsNullOrWhiteSpace(n)) ?? false);

        /// <summary>
        /// Several border lines that all moved by the same amount are one move of the band of borders
        /// rather than many edits.
        /// </summary>
        public static bool IsRigidMove(IReadOnlyCollection<DirectChange> changes)
        {
            // A single move or any text change is never a rigid move.
            if (changes == null || changes.Count < 2 || changes.Any(c => !c.IsBorderMove)) return false;
            var first = changes.First();
            // Example: lines moved 1.0 to 1.5 and 3.0 to 3.5 share the offset 0.5, so they form
            // one band move.
            var offset = first.NewX!.Value - first.OldX;
            return changes.All(c => Math.Abs(c.NewX!.Value - c.OldX - offset) < MoveTolerance);
        }

        /// <summary>
        /// True when one of the transaction names carries <see cref="OwnTransactionPrefix"/>, so the
        /// change is the add-in's own work.
        /// </summary>
        public static bool IsOwnTransaction(IEnumerable<string>? names) =>
            names?.Any(n => n != null && n.StartsWith(OwnTransactionPrefix, StringComparison.Ordinal)) == true;

        /// <summary>
        /// One change can fail one wording; several (every line of a band dragged together) need the
        /// count and what was changed.
        /// </summary>
        public static bool IsSingleEdit(IReadOnlyCollection<DirectChange> changes) => changes.Count == 1;

        /// <summary>
        /// Example: "Note\r\n \n" becomes "Note".
        /// </summary>
        private static string Normalize(string? text) => (text ?? string.Empty).Replace("\r\n", "\r").TrimEnd('\r', '\n', ' ');
    }
}
