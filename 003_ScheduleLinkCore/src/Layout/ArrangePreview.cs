using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ScheduleLink.Core.Layout
{
    /// <summary>
    /// Shows how the tables will be arranged while the designer is still working out what they should look like.
    /// </summary>
    /// <remarks>
    /// The arrangement is a pure function of the area, the size of each table and the settings. It places nothing
    /// and is computed once into <see cref="Layout"/>, which is computed again after any change.
    /// </remarks>
    public sealed class ArrangePreview
    {
        private readonly SheetPackingArea _area;
        private readonly IReadOnlyList<ArrangeBox> _existing;
        private readonly IReadOnlyList<ArrangeBox> _obstacles;
        private readonly Dictionary<string, ArrangeTable> _tables;
        private readonly List<string> _order;
        private readonly bool _canAddSheets;
        private readonly int _maxSheets;
        private readonly HashSet<string> _leftOut =
            new HashSet<string>(StringComparer.Ordinal);
        private readonly Dictionary<string, (int Page, double X, double Y)> _pins =
            new Dictionary<string, (int, double, double)>(StringComparer.Ordinal);

        private double _gap;
        private double _border;
        private SheetPackingArea _inner;
        private PackCorner _corner;
        private ArrangeLayout _layout;
        private Func<int, string> _newSheetName;
        private bool _linkMode;

        /// <param name="gap">The distance kept between two tables, and between a table and an object already there.</param>
        /// <param name="borderOffset">How far inside the sheet's own border every table is kept.</param>
        /// <param name="canAddSheets">
        /// Whether a sheet the designer did not ask for may be added when the tables do not fit on the sheets there are.
        /// </param>
        /// <param name="maxSheets">The most sheets the tables may take between them.</param>
        public ArrangePreview(SheetPackingArea area, IEnumerable<ArrangeBox> existing, IEnumerable<ArrangeTable> tables,
            double gap, PackCorner corner, bool canAddSheets, int maxSheets = 50, double borderOffset = 0)
        {
            _area = area ?? throw new ArgumentNullException(nameof(area));
            // The inputs are copied once, so later changes to the caller's sequences do not reach
            // the preview.
            _existing = (existing ?? throw new ArgumentNullException(nameof(existing))).ToList();
            var list = (tables ?? throw new ArgumentNullException(nameof(tables))).ToList();
            _tables = new Dictionary<string, ArrangeTable>(StringComparer.Ordinal);
            foreach (var t in list)
            {
                // Ids are compared ordinally and must be unique, because pins, the left-out set
                // and the order are all keyed by id.
                if (_tables.ContainsKey(t.Id))
                {
                    throw new ArgumentException($"Each table needs its own id: {t.Id}", nameof(tables));
                }
                _tables.Add(t.Id, t);
            }
            if (maxSheets < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(maxSheets));
            }
            // A drawn rectangle that covers the whole allowed area and also reaches past it, such
            // as a sheet border or title frame, is not treated as an obstacle. Without this,
            // nothing could ever be packed. These items stay in Existing but are left out of every
            // overlap test.
            _obstacles = _existing.Where(e => !IsBackground(e.Bounds, _area.Allowed)).ToList();
            CheckGap(gap);
            _gap = gap;
            CheckGap(borderOffset);
            _border = borderOffset;
            _inner = _area.Inset(borderOffset);
            _corner = corner;
            _canAddSheets = canAddSheets;
            _maxSheets = maxSheets;
            // Tables are sorted by height, then width, both descending. Ties keep the order the
            // tables came in, so the same input always gives the same order.
            _order = list
                .Select((t, i) => (Table: t, Index: i))
                .OrderByDescending(p => p.Table.Height).ThenByDescending(p => p.Table.Width).ThenBy(p => p.Index)
                .Select(p => p.Table.Id)
                .ToList();
        }

        /// <summary>The sheet.</summary>
        public SheetPackingArea Area { get { return _area; } }

        /// <summary>The area a table may be left in: the whole sheet, pulled in to the border offset if it is
        /// given.</summary>
        public SheetPackingArea PackingArea { get { return _inner; } }

        /// <summary>How far inside the sheet's border every table is kept.</summary>
        public double BorderOffset
        {
            get { return _border; }
            set
            {
                CheckGap(value);
                if (value == _border)
                {
                    return;
                }
                _border = value;
                // The inset area depends on the border, so it must be rebuilt before the layout is
                // recomputed.
                _inner = _area.Inset(value);
                FlowChanged();
            }
        }

        /// <summary>Everything already on the sheet.</summary>
        public IReadOnlyList<ArrangeBox> Existing { get { return _existing; } }

        /// <summary>
        /// The order the tables are packed in: tallest first, until it is changed.
        /// </summary>
        public IReadOnlyList<string> Order { get { return _order; } }

        /// <summary>The table with that id.</summary>
        public ArrangeTable Table(string id)
        {
            if (!_tables.TryGetValue(id ?? string.Empty, out var table))
            {
                throw Unknown(id);
            }
            return table;
        }

        /// <summary>The gap kept between two tables, and between a table and an object already on the sheet.</summary>
        public double Gap
        {
            get { return _gap; }
            set
            {
                CheckGap(value);
                if (value == _gap)
                {
                    return;
                }
                _gap = value;
                FlowChanged();
            }
        }

        /// <summary>Which corner the first table is put in.</summary>
        public PackCorner Corner
        {
            get { return _corner; }
            set
            {
                if (value == _corner)
                {
                    return;
                }
                _corner = value;
                FlowChanged();
            }
        }

        /// <summary>Whether the table is in the arrangement.</summary>
        public bool IsIncluded(string id)
        {
            Table(id);
            return !_leftOut.Contains(id);
        }

        /// <summary>Puts a table in the arrangement or leaves it out.</summary>
        /// <remarks>
        /// A table that is left out also loses any place it was given by hand.
        /// </remarks>
        public void SetIncluded(string id, bool included)
        {
            Table(id);
            // Remove and Add return whether the set actually changed, so repeating the same call
            // does not trigger FlowChanged.
            var changed = included ? _leftOut.Remove(id) : _leftOut.Add(id);
            if (!included)
            {
                // The pin is dropped even when the table was already left out, so including it
                // again puts it back into the flow.
                _pins.Remove(id);
            }
            if (changed)
            {
                FlowChanged();
            }
        }

        /// <summary>Moves a table to a place in the order <see cref="Order"/> shows.</summary>
        public void MoveInOrder(string id, int index)
        {
            Table(id);
            var current = _order.IndexOf(id);
            // The target index is clamped to the ends of the order. Any out-of-range index moves
            // the table to the first or last place instead of throwing.
            index = Math.Max(0, Math.Min(_order.Count - 1, index));
            if (current == index)
            {
                return;
            }
            _order.RemoveAt(current);
            _order.Insert(index, id);
            FlowChanged();
        }

        /// <summary>Puts one table somewhere on a sheet, and leaves the rest where they are.</summary>
        /// <remarks>
        /// The place given is clamped to the packing area, so no table is asked for off the sheet.
        /// </remarks>
        /// <returns>
        /// Why the table cannot stay where it was put, or null.
        /// </returns>
        public string MoveTo(string id, double x, double y, int page = 0)
        {
            var table = Table(id);
            if (page < 0 || page >= Layout.Pages.Count)
            {
                throw new ArgumentOutOfRangeException(nameof(page));
            }
            // Neither a drag on the canvas nor the number a field came out with is trusted to be a number place. A
            // NaN survives min and max as itself, keeps no gap from anything, and lands in a pin, where it moves
            // the table off the sheet on every arrangement from then on, with no button to undo it.
            if (double.IsNaN(x) || double.IsNaN(y) || double.IsInfinity(x) || double.IsInfinity(y))
            {
                throw new ArgumentOutOfRangeException(nameof(x));
            }
            var area = _inner.Allowed;
            // The place is clamped into the packing area. For an area 0..10 and a table 3 wide, x
            // = 9 becomes 7 and x = -2 becomes 0. When the table is wider than the area, Max wins
            // and the table sits at the left edge. PinProblem then reports it as leaving the area.
            var cx = Math.Max(area.X, Math.Min(x, area.Right - table.Width));
            var cy = Math.Max(area.Y, Math.Min(y, area.Bottom - table.Height));
            // Moving a table by hand brings it back into the arrangement if it was left out.
            _leftOut.Remove(id);
            _pins[id] = (page, cx, cy);
            // Only the cache is cleared here, not FlowChanged. A hand move must keep every other
            // pin, including pins on later sheets.
            _layout = null;
            return Layout.All.First(p => p.Id == id).Problem;
        }

        /// <summary>Moves several tables together, each keeping the place in the group it was given.</summary>
        /// <returns>The first problem any of the moved tables has, or null.</returns>
        /// <remarks>
        /// A group is moved whole, so its members stay spaced the way the designer put them; the move stops as soon
        /// as the group would leave the area.
        /// </remarks>
        public string MoveGroup(IEnumerable<string> ids, double dx, double dy, int page = 0)
        {
            if (ids == null)
            {
                throw new ArgumentNullException(nameof(ids));
            }
            if (double.IsNaN(dx) || double.IsNaN(dy) || double.IsInfinity(dx) || double.IsInfinity(dy))
            {
                throw new ArgumentOutOfRangeException(nameof(dx));
            }
            if (page < 0 || page >= Layout.Pages.Count)
            {
                throw new ArgumentOutOfRangeException(nameof(page));
            }
            var wanted = new HashSet<string>(ids, StringComparer.Ordinal);
            // Only tables placed on the given page are moved. Ids that are not there are ignored,
            // and the move does nothing when none are found.
            var moved = Layout.Pages[page].Placements.Where(p => wanted.Contains(p.Id)).ToList();
            if (moved.Count == 0)
            {
                return null;
            }
            var left = moved.Min(p => p.Bounds.X);
            var bottom = moved.Min(p => p.Bounds.Y);
            var right = moved.Max(p => p.Bounds.Right);
            var top = moved.Max(p => p.Bounds.Bottom);
            var area = _inner.Allowed;
            // The group is kept on the sheet whole, and stops at its own edge: a table dragged into a corner carries
            // its neighbours with it rather than turning them over one at a time.
            dx = right - left <= area.Width ? Math.Max(area.X - left, Math.Min(dx, area.Right - right)) : area.X - left;
            dy = top - bottom <= area.Height ? Math.Max(area.Y - bottom, Math.Min(dy, area.Bottom - top)) : area.Y - bottom;
            foreach (var p in moved)
            {
                _leftOut.Remove(p.Id);
                // Each member is pinned at its current position plus the shared offset, so the
                // spacing inside the group is kept exactly.
                _pins[p.Id] = (page, p.Bounds.X + dx, p.Bounds.Y + dy);
            }
            _layout = null;
            return Layout.All.Where(p => wanted.Contains(p.Id)).Select(p => p.Problem).FirstOrDefault(x => x != null);
        }

        /// <summary>Whether the table may be left off its sheet.</summary>
        public bool CanTakeOff(string id) => !Table(id).StaysOnSheet;

        /// <summary>Leaves a table out of the arrangement, unless it has to stay on its sheet.</summary>
        /// <remarks>
        /// A table that can go is left out, the same thing <see cref="SetIncluded"/> would do.
        /// </remarks>
        /// <returns>Why the table cannot be taken off, or null if it has been.</returns>
        public string TakeOff(string id)
        {
            var table = Table(id);
            if (table.StaysOnSheet)
            {
                return StaysReason(table);
            }
            SetIncluded(id, false);
            return null;
        }

        /// <summary>Puts a table on another sheet of the arrangement.</summary>
        /// <remarks>
        /// A table that has to stay on its sheet may not go to another one. The table is fitted around what is
        /// already on the sheet asked for, and every other table is left where it is.
        /// </remarks>
        /// <returns>Why the table could not be moved, or null.</returns>
        public string MoveToSheet(string id, int page)
        {
            var table = Table(id);
            var layout = Layout;
            if (page < 0 || page >= layout.Pages.Count)
            {
                throw new ArgumentOutOfRangeException(nameof(page));
            }
            // Page 0 is always allowed, so a table that stays on its sheet can still be
            // repositioned there.
            if (page > 0 && table.StaysOnSheet)
            {
                return StaysReason(table);
            }
            // Every other placement on the target page counts as taken, whether it was pinned or
            // packed. The new pin cannot overlap any of them, and none of them has to move.
            var taken = layout.Pages[page].Placements.Where(p => p.Id != id).Select(p => p.Bounds);
            // The items already on the sheet are only in the way on the first page.
            var taken0 = page == 0 ? _obstacles.Select(e => e.Bounds) : Enumerable.Empty<LayoutRect>();
            // Only this one table is packed. The result is used just for its position and is then
            // stored as a pin.
            var pack = SheetPacker.Pack(_inner.Allowed, _area.KeepOuts, taken0.Concat(taken), new[] { new PackItem(id, table.Width, table.Height) },
                _gap, _corner, keepOrder: true, walls: _inner.Outside);
            // An empty result means the table went to overflow or was too large on that sheet.
            // Nothing is changed in that case.
            if (pack.Placed.Count == 0)
            {
                return $"There is no room for {table.Name} on that sheet.";
            }
            var bounds = pack.Placed[0].Bounds;
            _leftOut.Remove(id);
            // A pin, not a placed position: a place given by the designer moves nothing else, so every other table
            // stays where it was and this one finds room on the sheet it was asked for.
            _pins[id] = (page, bounds.X, bounds.Y);
            _layout = null;
            return null;
        }

        /// <summary>Why the table cannot be taken off, if it cannot, without changing anything.</summary>
        public string TakeOffReason(string id)
        {
            var table = Table(id);
            return table.StaysOnSheet ? StaysReason(table) : null;
        }

        private static string StaysReason(ArrangeTable t)
            => t.StaysReason
            ?? $"{t.Name} is drawn on this sheet, so it stays on it. To move it between sheets, link it in a drafting view (Link, Draw on).";

        /// <summary>The tables placed on that page that overlap the box, in the order they are placed.</summary>
        /// <remarks>
        /// A page that does not exist gets an empty answer.
        /// </remarks>
        public IReadOnlyList<string> TablesIn(LayoutRect box, int page = 0)
        {
            var layout = Layout;
            if (page < 0 || page >= layout.Pages.Count)
            {
                // An unknown page gives an empty list rather than throwing, because box selection
                // on the canvas may ask about a page that no longer exists.
                return Array.Empty<string>();
            }
            return layout.Pages[page].Placements
                .Where(p => p.Bounds.X < box.Right && box.X < p.Bounds.Right && p.Bounds.Y < box.Bottom && box.Y < p.Bounds.Bottom)
                .Select(p => p.Id)
                .ToList();
        }

        /// <summary>Takes a table's place off it, and puts it back where it belongs.</summary>
        public void Unpin(string id)
        {
            Table(id);
            if (_pins.Remove(id))
            {
                _layout = null;
            }
        }

        /// <summary>Takes every place given by hand off the tables, and puts every table back in its order.</summary>
        public void ResetPositions()
        {
            _pins.Clear();
            _layout = null;
        }

        /// <summary>
        /// What arranging will do.
        /// </summary>
        /// <remarks>
        /// The sheets are filled in order. A table that does not fit on any of them is put on a new sheet when
        /// sheets may be added and the most sheets allowed are not used yet; only what will not go anywhere is left
        /// off, and says why.
        /// </remarks>
        public ArrangeLayout Layout
        {
            // The layout is built lazily and cached. Any change sets it to null, and the next read
            // rebuilds it.
            get { return _layout ?? (_layout = Compute()); }
        }

        /// <summary>
        /// Changes to gap, border, corner, order or inclusion reflow the sheets. Pins on page 0
        /// survive, because that sheet exists. Pins on later sheets are dropped, since those sheets
        /// are derived from the flow and may change.
        /// </summary>
        private void FlowChanged()
        {
            // Places given by hand on any sheet but the first are dropped: the later sheets follow the flow.
            foreach (var id in _pins.Where(p => p.Value.Page > 0).Select(p => p.Key).ToList())
            {
                _pins.Remove(id);
            }
            _layout = null;
        }

        // ------------------------------------------------------------------
        // The arrangement
        // ------------------------------------------------------------------

        private ArrangeLayout Compute()
        {
            var included = _order.Where(id => !_leftOut.Contains(id)).ToList();
            // The rank is 1-based and counts only included tables, in Order. With Order A, B, C
            // and B left out, A gets 1 and C gets 2.
            var priority = included
                .Select((id, i) => (Id: id, Rank: i + 1))
                .ToDictionary(p => p.Id, p => p.Rank, StringComparer.Ordinal);
            var keepOuts = _area.KeepOuts;

            var pages = new List<List<ArrangePlacement>>();
            var tooLarge = new List<string>();
            var notFitting = new List<string>();

            // A table put somewhere specific is placed first on its sheet, and the packer goes round it.
            var free = included.Where(id => !_pins.ContainsKey(id)).ToList();
            // This is the highest page any included table was pinned to, or 0 if there are no such
            // pins. The loop below keeps adding pages until this page has been laid out, even when
            // nothing free overflows, so a pin on page 3 still gets pages 1 and 2 before it.
            var lastPinned = _pins.Where(p => !_leftOut.Contains(p.Key)).Select(p => p.Value.Page).DefaultIfEmpty(0).Max();

            for (var page = 0; ; page++)
            {
                var placements = new List<ArrangePlacement>();
                var obstacles = new List<(string Name, LayoutRect Bounds, bool KeepOut)>();
                if (page == 0)
                {
                    obstacles.AddRange(_obstacles.Select(e =>
                        (Name: e.Name.Length == 0 ? "an item on the sheet" : e.Name, e.Bounds, false)));
                }
                obstacles.AddRange(keepOuts.Select(k => (Name: "the keep-out area", Bounds: k, true)));

                var pinned = new List<(string Id, LayoutRect Bounds)>();
                foreach (var id in included.Where(id => _pins.TryGetValue(id, out var pin) && pin.Page == page).ToList())
                {
                    var pin = _pins[id];
                    pinned.Add((id, new LayoutRect(pin.X, pin.Y, _tables[id].Width, _tables[id].Height)));
                }

                foreach (var (id, bounds) in pinned)
                {
                    var problem = PinProblem(_tables[id], bounds, obstacles,
                        pinned.Where(p => p.Id != id).ToList());
                    placements.Add(new ArrangePlacement(_tables[id], priority[id], bounds, pinned: true, problem));
                }

                var items = free.Select(id => new PackItem(id, _tables[id].Width, _tables[id].Height)).ToList();
                // Existing items only block page 0. Later pages start empty apart from keep-outs
                // and the pins on them.
                var occupied = (page == 0 ? _obstacles.Select(e => e.Bounds) : Enumerable.Empty<LayoutRect>())
                    .Concat(pinned.Select(p => p.Bounds));
                var pack = SheetPacker.Pack(_inner.Allowed, keepOuts, occupied, items, _gap, _corner,
                    keepOrder: true, walls: _inner.Outside);
                foreach (var p in pack.Placed)
                {
                    placements.Add(new ArrangePlacement(_tables[p.Item.Id], priority[p.Item.Id], p.Bounds, pinned: false, problem: null));
                }
                tooLarge.AddRange(pack.TooLarge.Select(t => t.Id));
                // Whatever the packer could not fit on this page becomes the free list for the
                // next page. Tables that are too large are collected separately and are never
                // carried forward.
                free = pack.Overflow.Select(t => t.Id).ToList();
                // Within a page, placements are listed by rank, not in the order pins and packed
                // tables were added.
                pages.Add(placements.OrderBy(p => p.Number).ToList());

                // Another sheet is tried while there is anything left to place and sheets may still be added, and
                // until the last sheet a table was put on by hand has been laid out.
                var overflow = free.Count > 0 && _canAddSheets && pages.Count < _maxSheets;
                // Overflow that may not go onto another sheet, because adding sheets is off or
                // maxSheets is reached, ends up in notFitting. The list is cleared so that later
                // pin-only pages do not try those tables again.
                if (!overflow && free.Count > 0)
                {
                    notFitting.AddRange(free);
                    free.Clear();
                }
                // Stopping needs both conditions to be false: nothing left that may go on a new
                // sheet, and no later pinned page still to reach. Free tables that could not go on
                // a new sheet have already been moved to notFitting, so the next page only carries
                // pins.
                if (overflow || page < lastPinned)
                {
                    continue;
                }
                break;
            }

            // Trailing pages with no placements are dropped, but page 0 is always kept. Other
            // members rely on this when they read Layout.Pages[0] without checking the count.
            while (pages.Count > 1 && pages[pages.Count - 1].Count == 0)
            {
                pages.RemoveAt(pages.Count - 1);
            }

            var arrangedPages = pages.Select((p, i) => new ArrangePage(i, p)).ToList();

            var all = arrangedPages.SelectMany(p => p.Placements).ToList();
            var ofSheets = all.Where(p => p.Problem != null).Select(p => p.Problem).ToList();

            // Tables left out that are on a sheet now are taken off it.
            var takenOff = _order.Count(id => _leftOut.Contains(id) && _tables[id].OnSheetNow);
            // The layout is ready when there is something to do and no pinned table has a problem.
            // In link mode it can be ready with nothing placed.
            var ready = ((_linkMode || all.Count > 0 || takenOff > 0) && ofSheets.Count == 0);

            return new ArrangeLayout(arrangedPages, _order.Where(id => _leftOut.Contains(id)).ToList(),
                notFitting, tooLarge, Summary(all.Count, arrangedPages, included.Count, ofSheets, notFitting, tooLarge, takenOff), ready);
        }

        /// <summary>Why a table placed by hand cannot go where it was put, or null.</summary>
        private string PinProblem(ArrangeTable t, LayoutRect bounds,
            IReadOnlyList<(string Name, LayoutRect Bounds, bool KeepOut)> obstacles,
            IReadOnlyList<(string Id, LayoutRect Bounds)> pinned)
        {
            var area = _inner.Allowed;
            // A tolerance of 1e-7 keeps a table placed exactly on an edge, after clamping
            // arithmetic, from being reported as leaving the area.
            if (bounds.X < area.X - 1e-7 || bounds.Y < area.Y - 1e-7 || bounds.Right > area.Right + 1e-7 || bounds.Bottom > area.Bottom + 1e-7)
            {
                return _border > 0 ? $"{t.Name} is inside the border offset or leaves the area." : $"{t.Name} leaves the area.";
            }
            // The rectangles outside the inset count as leaving the area, even where the table
            // lies within the outer bounds.
            foreach (var o in _inner.Outside)
            {
                if (SheetPacker.Overlaps(bounds, o))
                {
                    return _border > 0 ? $"{t.Name} is inside the border offset or leaves the area." : $"{t.Name} leaves the area.";
                }
            }
            // Items are checked before keep-outs, and keep-outs before other pins. Only the first
            // overlap found is reported, so this order decides which name the designer sees.
            foreach (var o in obstacles.Where(o => !o.KeepOut))
            {
                if (SheetPacker.Overlaps(bounds, o.Bounds))
                {
                    return $"{t.Name} overlaps {o.Name}.";
                }
            }
            foreach (var o in obstacles.Where(o => o.KeepOut))
            {
                if (SheetPacker.Overlaps(bounds, o.Bounds))
                {
                    return $"{t.Name} overlaps {o.Name}.";
                }
            }
            foreach (var p in pinned)
            {
                if (SheetPacker.Overlaps(bounds, p.Bounds))
                {
                    return $"{t.Name} overlaps {_tables[p.Id].Name}.";
                }
            }
            return null;
        }

        /// <summary>The name a sheet that is not made yet will get, by its page index, where there is a scheme for
        /// the names.</summary>
        public Func<int, string> NewSheetName { get { return _newSheetName; } set { _newSheetName = value; _layout = null; } }

        /// <summary>Whether the designer is choosing which tables get a link, rather than arranging them.</summary>
        public bool LinkMode
        {
            get { return _linkMode; }
            set
            {
                if (value == _linkMode)
                {
                    return;
                }
                _linkMode = value;
                _layout = null;
            }
        }

        /// <summary>What the panel says was or could be done, at least as long as the layout does.</summary>
        private string Summary(int placed, IReadOnlyList<ArrangePage> pages, int included, List<string> problems, List<string> notPlaced, List<string> tooLarge, int takenOff = 0)
        {
            if (_linkMode)
            {
                return LinkSummary(placed, problems, notPlaced, tooLarge, pages);
            }

            var notes = $"takes {takenOff} table{Plural(takenOff)} off the sheet";
            if (included == 0)
            {
                return "Nothing has changed yet. " +
                    (takenOff > 0
                        ? $"Arrange {notes} as one undo step; {(takenOff == 1 ? "it stays" : "they stay")} linked."
                        : "Every table is off the sheet, so there is nothing to arrange.");
            }

            var text = "Nothing has changed yet. ";
            if (problems.Count > 0)
            {
                text += $"{problems[0]} Move it, then Arrange. ";
            }
            if (placed > 0)
            {
                var placing = pages.Where(p => p.Placements.Count > 0).ToList();
                var news = placing.Where(p => p.IsNew).ToList();
                var named = news.Select(p => NewSheetName?.Invoke(p.Index)).Where(n => !string.IsNullOrWhiteSpace(n)).ToList();
                // New sheet names are shown only when every new sheet has a non-blank name. A
                // partial list is never printed.
                var names = named.Count == news.Count && news.Count > 0 ? string.Join(", ", named) : null;
                var which = news.Count == 0
                    ? $"{placing.Count} sheet{Plural(placing.Count)}"
                    : news.Count == placing.Count
                        ? $"{news.Count} new sheet{Plural(news.Count)}{(names != null ? " (" + names + ")" : string.Empty)}"
                        : $"{placing.Count} sheet{Plural(placing.Count)} ({news.Count} new{(names != null ? ": " + names : string.Empty)})";
                text += takenOff > 0
                    ? $"Arrange places {placed} table{Plural(placed)} on {which} and {notes}, as one undo step."
                    : $"Arrange places {placed} table{Plural(placed)} on {which} as one undo step.";
            }
            // Shortfall is always measured against the first sheet, even for tables that
            // overflowed later ones.
            var first = pages.Count > 0 ? pages[0].Placements : Array.Empty<ArrangePlacement>();
            foreach (var id in tooLarge)
            {
                text += $" {_tables[id].Name} is larger than the area and is not placed: {Shortfall(id, first)}.";
            }
            foreach (var id in notPlaced)
            {
                text += $" {_tables[id].Name} does not fit and is not placed: {Shortfall(id, first)}.";
            }
            return text.TrimEnd();
        }

        /// <summary>What choosing Link now will do, in the same place the arrangement panels put theirs.</summary>
        private string LinkSummary(int placed, List<string> problems, List<string> notPlaced, List<string> tooLarge, IReadOnlyList<ArrangePage> pages)
        {
            var total = _tables.Count;
            var text = "Nothing is linked yet. ";
            if (problems.Count > 0)
            {
                text += $"{problems[0]} Move it, then Link. ";
            }
            // Total counts every table, including those left out, so waiting is everything linked
            // but not placed.
            var waiting = total - placed;
            text += placed == 0
                ? $"Link links {total} schedule{Plural(total)} without placing {(total == 1 ? "it" : "them")}; {(total == 1 ? "it waits" : "they wait")} in Manage Links as Not placed."
                : $"Link links {total} schedule{Plural(total)} and places {placed} on this sheet, as one undo step." +
                    (waiting > 0 ? $" {waiting} {(waiting == 1 ? "waits" : "wait")} in Manage Links as Not placed." : string.Empty);
            var first = pages.Count > 0 ? pages[0].Placements : Array.Empty<ArrangePlacement>();
            foreach (var id in tooLarge)
            {
                text += $" {_tables[id].Name} is larger than the area: {Shortfall(id, first)}.";
            }
            foreach (var id in notPlaced)
            {
                text += $" {_tables[id].Name} does not fit: {Shortfall(id, first)}.";
            }
            return text.TrimEnd();
        }

        /// <summary>Why a table is being left off this sheet, saying what has to change so that it is not.</summary>
        public string WhyNotHere(string id)
        {
            var table = Table(id);
            var layout = Layout;
            return $"{table.Name} ({Size(table.Width, table.Height)}): {Shortfall(id, layout.Pages[0].Placements)}";
        }

        /// <summary>For each table not on this sheet, why it does not fit.</summary>
        public IReadOnlyList<string> MissedReasons()
        {
            var here = new HashSet<string>(
                Layout.Pages[0].Placements.Select(p => p.Id), StringComparer.Ordinal);
            return _order
                .Where(id => !_leftOut.Contains(id) && !here.Contains(id))
                .Select(WhyNotHere)
                .ToList();
        }

        /// <summary>What the arrangement has to give up so that a table fits.</summary>
        /// <remarks>
        /// A table that is larger than the area says by how much; otherwise the widest free room on the first sheet
        /// is measured and what is in the way is named.
        /// </remarks>
        public string Shortfall(string id)
        {
            Table(id);
            return Shortfall(id, Layout.Pages[0].Placements);
        }

        private string Shortfall(string id, IReadOnlyList<ArrangePlacement> firstSheet)
        {
            var table = _tables[id];
            var area = _inner.Allowed;
            // Positive values say by how much the table exceeds the inset area. A table 12 wide in
            // an area 10 wide gives "2\" wider".
            var shortW = table.Width - area.Width;
            var shortH = table.Height - area.Height;
            if (shortW > 1e-7 || shortH > 1e-7)
            {
                var parts = new List<string>();
                if (shortW > 1e-7)
                {
                    parts.Add($"{Inch(shortW)} wider");
                }
                if (shortH > 1e-7)
                {
                    parts.Add($"{Inch(shortH)} taller");
                }
                return $"it is {string.Join(" and ", parts)} than the area ({Size(area.Width, area.Height)})";
            }

            var blocked = new List<LayoutRect>();
            var names = new List<string>();
            // Obstacles are counted when their gap-inflated bounds reach into the area. The raw
            // bounds are stored and inflated again in WidestFree.
            foreach (var o in _obstacles.Where(o => SheetPacker.Overlaps(Inflate(o.Bounds, _gap), area)))
            {
                blocked.Add(o.Bounds);
                names.Add(o.Name.Length == 0 ? "an item on the sheet" : o.Name);
            }
            // Outside rectangles block space but are not named, so they never appear in the "in
            // the way" list.
            foreach (var o in _inner.Outside.Where(o => SheetPacker.Overlaps(o, area)))
            {
                blocked.Add(o);
            }
            foreach (var k in _area.KeepOuts.Where(k => SheetPacker.Overlaps(Inflate(k, _gap), area)))
            {
                blocked.Add(k);
                names.Add("a keep-out area");
            }
            var placedHere = firstSheet.Where(p => p.Id != id).ToList();
            blocked.AddRange(placedHere.Select(p => p.Bounds));
            var pushed = names.Distinct(StringComparer.Ordinal).ToList();
            // At most three blockers are named. With five, the text reads "a, b, c and 2 more".
            var suffix = pushed.Count == 0
                ? (placedHere.Count > 0 ? " (the other tables take the rest)" : string.Empty)
                : $" (in the way: {string.Join(", ", pushed.Take(3))}{(pushed.Count > 3 ? $" and {pushed.Count - 3} more" : string.Empty)})";

            // The widest free rectangle that is tall enough for the table, so that the figure given matches where
            // the table may go.
            var widest = WidestFree(area, blocked, table.Height);
            if (widest <= 1e-7)
            {
                return $"there is no free space {Inch(table.Height)} high left in the area{suffix}";
            }
            // With a free run 4 wide and a table 5 wide, the message says 1" too wide. If the run
            // is wide enough, the table must have been blocked by placement order, not by lack of
            // room.
            var short_ = table.Width - widest;
            return short_ > 1e-7
                ? $"{Inch(short_)} too wide for the room left in the area{suffix}"
                : $"there is no free space for it left in the area{suffix}";
        }

        /// <summary>The widest free rectangle in the area whose height is at least the one given.</summary>
        private double WidestFree(LayoutRect area, List<LayoutRect> blocked, double height)
        {
            // Blocked rectangles are grown by the gap so that the width found already allows for
            // spacing on both sides.
            var grown = blocked.Select(b => Inflate(b, _gap)).ToList();
            // The free space is a union of rectangles between the blocked ones, so the widest run of columns is
            // found by noticing where columns are cut: at an edge of the area, and at a blocked rectangle's edge.
            var xs = new List<double> { area.X };
            xs.AddRange(grown.Select(b => b.Right));
            var ys = new List<double> { area.Y };
            ys.AddRange(grown.Select(b => b.Bottom));

            var best = 0.0;
            // Only rows where the full table height still fits inside the area are tried.
            foreach (var y in ys.Where(y => y >= area.Y - 1e-7 && y + height <= area.Bottom + 1e-7))
            {
                foreach (var x in xs.Where(x => x >= area.X - 1e-7 && x < area.Right - 1e-7))
                {
                    var limit = area.Right;
                    var blockedBelow = true;
                    foreach (var b in grown)
                    {
                        // Only blocked rectangles that overlap the band from y to y + height can
                        // cut the run.
                        if (b.Y < y + height - 1e-7 && y < b.Bottom - 1e-7)
                        {
                            // The start x itself is covered, so no run begins here.
                            if (b.X <= x + 1e-7 && x < b.Right - 1e-7)
                            {
                                blockedBelow = false;
                                break;
                            }
                            // A blocker to the right ends the run at its left edge. The nearest
                            // one sets the width.
                            if (b.X > x)
                            {
                                limit = Math.Min(limit, b.X);
                            }
                        }
                    }
                    if (blockedBelow)
                    {
                        best = Math.Max(best, limit - x);
                    }
                }
            }
            return best;
        }

        /// <summary>Whether a drawn rectangle is the border or a header band rather than something to keep away from.</summary>
        public static bool IsBackground(LayoutRect box, LayoutRect area)
        {
            // Both conditions must hold. The box has to cover the area on all four sides, within
            // 1e-6, and go beyond it on at least one side. For an area of 0..10 by 0..8, a box of
            // -1..11 by -1..9 is background. A box of exactly 0..10 by 0..8 is not, so it still
            // blocks.
            var spans = box.X <= area.X + 1e-6 && box.Y <= area.Y + 1e-6
                && box.Right >= area.Right - 1e-6 && box.Bottom >= area.Bottom - 1e-6;
            var outside = box.X < area.X - 1e-6 || box.Y < area.Y - 1e-6
                || box.Right > area.Right + 1e-6 || box.Bottom > area.Bottom + 1e-6;
            return spans && outside;
        }

        private static LayoutRect Inflate(LayoutRect r, double by) =>
            new LayoutRect(r.X - by, r.Y - by, r.Width + 2 * by, r.Height + 2 * by);

        /// <summary>
        /// The invariant culture keeps the decimal point the same whatever the user's locale. For
        /// example, 2.5 prints as 2.5", and trailing zeros are dropped.
        /// </summary>
        private static string Inch(double inches) => inches.ToString("0.##", CultureInfo.InvariantCulture) + "\"";
        private static string Size(double width, double height) => Inch(width) + " x " + Inch(height);
        private static string Plural(int n) => n == 1 ? string.Empty : "s";

        private static void CheckGap(double gap)
        {
            // The negated test also rejects NaN, because every comparison with NaN is false. A
            // plain gap < 0 check would let NaN through into the packer and the pins.
            if (!(gap >= 0) || double.IsInfinity(gap))
            {
                throw new ArgumentOutOfRangeException(nameof(gap), "The gap cannot be negative.");
            }
        }

        private static ArgumentException Unknown(string id)
            => new ArgumentException($"No table with the id {id ?? "(null)"}.", nameof(id));
    }
}
