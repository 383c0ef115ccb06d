/*
 * Turns a sheet's DrawingML drawing into straight ExcelLine segments in sheet EMU coordinates, and
 * counts by kind every shape it cannot turn into straight lines. Read finds the drawing
 * relationship and hands its root to ReadDrawing. ReadDrawing makes an anchor box from each
 * anchor, through AnchorBox and CellPoint. ReadShape then sends each shape to ReadGroup or to
 * ReadSimple. ReadGroup builds a chain of Affine maps for nested groups, and ReadSimple maps its
 * point runs through that chain into segments. VML parts are only counted, never drawn. _lines and
 * _unsupported are filled by every call and are never cleared, so one parser instance should serve
 * one sheet.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

using ScheduleLink.Core.Packaging;

namespace ScheduleLink.Core.Excel
{
    /// <summary>
    /// Reads the solid, unfilled lines a sheet draws over its own grid. These lines usually
    /// carry a schedule's own structure — a total, or a group, set off beside what it sums —
    /// and that structure is otherwise invisible to a reader, because it is not text at all.
    /// </summary>
    internal sealed class DrawingParser
    {
        private readonly OpcPackage _package;
        /// <summary>
        /// Supplies the column and row measures in EMU that turn a cell marker into a position on
        /// the sheet.
        /// </summary>
        private readonly Worksheet _sheet;
        private readonly List<ExcelLine> _lines = new List<ExcelLine>();
        /// <summary>
        /// Counts keyed by a readable kind label, such as "picture" or "curve", compared ordinally.
        /// </summary>
        private readonly Dictionary<string, int> _unsupported =
            new Dictionary<string, int>(StringComparer.Ordinal);

        public DrawingParser(OpcPackage package, Worksheet sheet)
        {
            _package = package;
            _sheet = sheet;
        }

        public SheetShapes Read(string sheetPart, XElement sheetRoot)
        {
            // sheetPart is the worksheet's part name, whose relationships may point at a drawing
            // and at VML parts.
            IReadOnlyList<PackageRelationship> relationships = _package.RelationshipsOf(sheetPart);

            XElement drawingRef = XmlNames.Child(sheetRoot, "drawing");
            // The sheet's own drawing element names its relationship id; when there is no such
            // element, linked stays null.
            string linked = drawingRef == null ? null : XmlNames.RelationshipId(drawingRef, "id");
            // External relationships are skipped; with no id to match, the first drawing
            // relationship of any id is taken.
            PackageRelationship drawing = relationships.FirstOrDefault(r =>
                !r.IsExternal && r.IsOfType("drawing") && (linked == null || r.Id == linked));
            // A relationship whose target part is not in the package is passed over silently.
            if (drawing != null && _package.HasPart(drawing.TargetPart))
            {
                try
                {
                    ReadDrawing(_package.LoadXml(drawing.TargetPart).Root);
                }
                catch (InvalidDataException)
                {
                    // A drawing that cannot be loaded counts once, as a whole, rather than failing
                    // the sheet.
                    Count("unreadable drawing");
                }
            }

            // A VML drawing holds the legacy shapes inputs and comments still use, and
            // none of them are read; they are counted so the difference report can say.
            foreach (PackageRelationship relationship in
                relationships.Where(r => !r.IsExternal && r.IsOfType("vmlDrawing") && _package.HasPart(r.TargetPart)))
            {
                CountVml(relationship.TargetPart);
            }

            // Nothing found returns the shared empty instance; otherwise the result wraps this
            // parser's own list and dictionary, not copies of them.
            return _lines.Count == 0 && _unsupported.Count == 0
                ? SheetShapes.None
                : new SheetShapes(_lines, _unsupported);
        }

        /// <summary>
        /// Adds one to a kind's count, starting at 1 on its first use, so two text boxes give "text
        /// box" = 2.
        /// </summary>
        private void Count(string kind)
        {
            int n;
            _unsupported[kind] = _unsupported.TryGetValue(kind, out n) ? n + 1 : 1;
        }

        private void CountVml(string part)
        {
            XElement root;
            try
            {
                // An unreadable VML part is dropped without a count, unlike an unreadable drawing.
                root = _package.LoadXml(part).Root;
            }
            catch (InvalidDataException)
            {
                return;
            }

            if (root == null)
            {
                return;
            }

            // Descendants reaches every depth, so the shapes inside a VML group count one by one,
            // while the group element itself is not in the list.
            foreach (XElement element in root.Descendants())
            {
                switch (element.Name.LocalName)
                {
                    case "line":
                    case "rect":
                    case "oval":
                    case "polyline":
                    case "roundrect":
                    case "arc":
                    case "curve":
                        Count("legacy VML shape");
                        break;
                    case "shape":
                        // A comment's shape is not a drawn line, and is not counted.
                        XElement data = element.Descendants().FirstOrDefault(c =>
                            c.Name.LocalName == "ClientData");
                        // A shape counts unless its ClientData says Note; a shape with no
                        // ClientData at all is counted.
                        if ((data == null ? null : XmlNames.Attr(data, "ObjectType")) != "Note")
                        {
                            Count("legacy VML shape");
                        }

                        break;
                }
            }
        }

        private void ReadDrawing(XElement root)
        {
            if (root == null)
            {
                return;
            }

            // Only the drawing root's direct children are read, and anything but the three anchor
            // kinds is skipped.
            foreach (XElement anchor in root.Elements())
            {
                string kind = anchor.Name.LocalName;
                if (kind != "twoCellAnchor" && kind != "oneCellAnchor" && kind != "absoluteAnchor")
                {
                    continue;
                }

                // The box holds corners, left, top, right and bottom, in EMU, despite its width
                // and height field names.
                var box = AnchorBox(anchor, kind);
                foreach (XElement shape in anchor.Elements().Where(IsShape).SelectMany(Unwrap))
                {
                    // Top-level shapes start from the identity map and are placed by the anchor
                    // box instead of their own offset.
                    ReadShape(shape, box, Affine.Identity, true);
                }
            }
        }

        private static bool IsShape(XElement e)
        {
            switch (e.Name.LocalName)
            {
                case "sp":
                case "cxnSp":
                case "grpSp":
                case "pic":
                case "graphicFrame":
                case "contentPart":
                case "AlternateContent":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// A shape newer Excel and older Excel would both draw is written twice, once as an
        /// <c>mc:Choice</c> and again as a <c>mc:Fallback</c>; reading both would double every
        /// line of it, so the Fallback is ignored.
        /// </summary>
        private static IEnumerable<XElement> Unwrap(XElement e)
        {
            if (e.Name.LocalName != "AlternateContent")
            {
                return new[] { e };
            }

            // Only the first Choice is read and nested AlternateContent is unwrapped again; with
            // no Choice, nothing is returned, even if a Fallback is present.
            XElement choice = XmlNames.Child(e, "Choice");
            return choice == null
                ? Enumerable.Empty<XElement>()
                : choice.Elements().Where(IsShape).SelectMany(Unwrap);
        }

        private (double x, double y, double width, double height) AnchorBox(XElement anchor, string kind)
        {
            // Each case yields two corners: twoCellAnchor from its from and to cells,
            // oneCellAnchor from its from cell plus ext, and absoluteAnchor from pos plus ext in
            // absolute EMU.
            switch (kind)
            {
                case "twoCellAnchor":
                    var a = CellPoint(XmlNames.Child(anchor, "from"));
                    var b = CellPoint(XmlNames.Child(anchor, "to"));
                    return (a.x, a.y, b.x, b.y);
                case "oneCellAnchor":
                    var c = CellPoint(XmlNames.Child(anchor, "from"));
                    XElement size = XmlNames.Child(anchor, "ext");
                    return (c.x, c.y, c.x + Emu(size, "cx"), c.y + Emu(size, "cy"));
                default:
                    XElement pos = XmlNames.Child(anchor, "pos");
                    XElement ext = XmlNames.Child(anchor, "ext");
                    double x = Emu(pos, "x");
                    double y = Emu(pos, "y");
                    return (x, y, x + Emu(ext, "cx"), y + Emu(ext, "cy"));
            }
        }

        private (double x, double y) CellPoint(XElement marker)
        {
            if (marker == null)
            {
                // A missing marker places the corner at the sheet's origin.
                return (0, 0);
            }

            // Marker indexes count from zero and are held within the sheet's limits of 16384
            // columns and 1048576 rows; a missing or unparsable value reads as 0.
            int column = Math.Max(0, Math.Min(16383, (int)Number(XmlNames.Child(marker, "col")?.Value)));
            int row = Math.Max(0, Math.Min(1048575, (int)Number(XmlNames.Child(marker, "row")?.Value)));
            // An offset is held between zero and its own cell's size, so a corner never leaves its
            // cell; a colOff of 9000000 in a column 609600 EMU wide becomes 609600.
            double colOff = Math.Max(0, Math.Min(_sheet.ColumnEmu(column + 1), Number(XmlNames.Child(marker, "colOff")?.Value)));
            double rowOff = Math.Max(0, Math.Min(_sheet.RowEmu(row + 1), Number(XmlNames.Child(marker, "rowOff")?.Value)));

            // The sheet's measures are passed column + 1 and row + 1, and the clamped offset is
            // added to the cell's start.
            return (_sheet.ColumnStartEmu(column + 1) + colOff, _sheet.RowStartEmu(row + 1) + rowOff);
        }

        private void ReadShape(
            XElement shape,
            (double x, double y, double width, double height) box,
            Affine parent,
            bool top)
        {
            // box only matters when top is true, since nested shapes carry their own offset and
            // extent.
            switch (shape.Name.LocalName)
            {
                case "pic":
                case "graphicFrame":
                case "contentPart":
                    // A pic counts as "picture"; a graphicFrame or contentPart counts as "chart or
                    // object".
                    Count(shape.Name.LocalName == "pic" ? "picture" : "chart or object");
                    return;
                case "grpSp":
                    ReadGroup(shape, box, parent, top);
                    return;
                case "sp":
                case "cxnSp":
                    ReadSimple(shape, box, parent, top);
                    return;
            }
        }

        private void ReadGroup(
            XElement group,
            (double x, double y, double width, double height) box,
            Affine parent,
            bool top)
        {
            XElement groupProperties = XmlNames.Child(group, "grpSpPr");
            XElement xfrm = groupProperties == null ? null : XmlNames.Child(groupProperties, "xfrm");
            XElement childOffset = xfrm == null ? null : XmlNames.Child(xfrm, "chOff");
            XElement childExtent = xfrm == null ? null : XmlNames.Child(xfrm, "chExt");

            // A top-level group is placed by its anchor, which is a cell position; below
            // that, a group is placed by its own offset inside its parent.
            var origin = top ? (box.x, box.y) : (Emu(xfrm != null ? XmlNames.Child(xfrm, "off") : null, "x"),
                Emu(xfrm != null ? XmlNames.Child(xfrm, "off") : null, "y"));
            // A top-level group's size comes from the anchor's corners, right minus left and
            // bottom minus top.
            var extent = top ? (box.width - box.x, box.height - box.y)
                : (Emu(xfrm != null ? XmlNames.Child(xfrm, "ext") : null, "cx"),
                   Emu(xfrm != null ? XmlNames.Child(xfrm, "ext") : null, "cy"));

            // Children draw in the group's coordinate system, which usually is not the
            // group's own size, so they are scaled twice: onto the group, then onto the page.
            double childWidth = Emu(childExtent, "cx");
            // The children's coordinate space is chExt wide; a group 1000000 EMU wide with a chExt
            // of 500000 gives sx = 2, and a zero or missing chExt keeps a scale of 1.
            double childHeight = Emu(childExtent, "cy");
            double sx = childWidth > 0 ? extent.Item1 / childWidth : 1;
            double sy = childHeight > 0 ? extent.Item2 / childHeight : 1;

            // The child offset comes off first, so chOff lands on the group's origin: with chOff x
            // = 100 and sx = 2, a child at 150 becomes 50, then 100, before the group is placed.
            Affine childMap = Affine.Translate(-Emu(childOffset, "x"), -Emu(childOffset, "y"));
            childMap = Affine.Scale(sx, sy).After(childMap);
            // PlaceInBox adds the group's own position, rotation and flips after the child
            // scaling.
            childMap = Affine.PlaceInBox(
                    origin.Item1, origin.Item2, extent.Item1, extent.Item2,
                    Rotation(xfrm), xfrm != null && XmlNames.BoolAttr(xfrm, "flipH", false), xfrm != null && XmlNames.BoolAttr(xfrm, "flipV", false))
                .After(childMap);

            // The parent map wraps this group's map, so nested groups chain down to sheet
            // coordinates.
            Affine map = parent.After(childMap);
            foreach (XElement child in group.Elements().Where(IsShape).SelectMany(Unwrap))
            {
                // Children get an empty box because, with top false, they read their own off and
                // ext.
                ReadShape(child, default((double, double, double, double)), map, false);
            }
        }

        private void ReadSimple(
            XElement shape,
            (double x, double y, double width, double height) box,
            Affine parent,
            bool top)
        {
            XElement properties = XmlNames.Child(shape, "spPr");
            XElement xfrm = properties == null ? null : XmlNames.Child(properties, "xfrm");
            bool connector = shape.Name.LocalName == "cxnSp";
            XElement nonVisual = XmlNames.Child(shape, connector ? "nvCxnSpPr" : "nvSpPr");
            XElement cNv = nonVisual == null ? null : XmlNames.Child(nonVisual, connector ? "cNvCxnSpPr" : "cNvSpPr");

            XElement presetGeometry = properties == null ? null : XmlNames.Child(properties, "prstGeom");
            string preset = presetGeometry == null ? null : XmlNames.Attr(presetGeometry, "prst");
            XElement custom = properties == null ? null : XmlNames.Child(properties, "custGeom");

            // Connectors are never treated as text boxes.
            if (!connector)
            {
                XElement text = XmlNames.Child(shape, "txBody");
                bool hasText = text != null && text.Descendants().Where(d => d.Name.LocalName == "t")
                    .Any(t => t.Value.Trim().Length > 0);
                // A text box, or a shape holding any non-blank text, counts as "text box" and
                // yields no lines, even if it has an outline.
                if ((cNv != null && XmlNames.BoolAttr(cNv, "txBox", false)) || hasText)
                {
                    Count("text box");
                    return;
                }
            }

            var origin = top ? (box.x, box.y) : (Emu(xfrm != null ? XmlNames.Child(xfrm, "off") : null, "x"),
                Emu(xfrm != null ? XmlNames.Child(xfrm, "off") : null, "y"));
            // A top-level shape's extent, like a group's, is taken from the anchor box's corners.
            var extent = top ? (box.width - box.x, box.height - box.y)
                : (Emu(xfrm != null ? XmlNames.Child(xfrm, "ext") : null, "cx"),
                   Emu(xfrm != null ? XmlNames.Child(xfrm, "ext") : null, "cy"));
            // Run points are in the shape's own extent and go through PlaceInBox and then every
            // enclosing group's map.
            Affine map = parent.After(Affine.PlaceInBox(
                origin.Item1, origin.Item2, extent.Item1, extent.Item2,
                Rotation(xfrm), xfrm != null && XmlNames.BoolAttr(xfrm, "flipH", false), xfrm != null && XmlNames.BoolAttr(xfrm, "flipV", false)));

            var style = LineStyle(properties, XmlNames.Child(shape, "style"), out bool visible);
            if (!visible)
            {
                // An outline-less rectangle is counted apart from other outline-less shapes.
                Count(preset == "rect" ? "rectangle without an outline" : "shape without an outline");
                return;
            }

            // Each run is a list of points; a line or a rectangle is one run, a curve is not.
            List<(double x, double y)[]> runs = null;
            // Custom geometry wins over any preset the same spPr also names.
            if (custom != null)
            {
                runs = CustomPaths(custom, extent.Item1, extent.Item2);
                if (runs == null)
                {
                    // A null from CustomPaths counts as "curve", which also covers a missing or
                    // empty path list.
                    Count("curve");
                    return;
                }
            }
            else if (preset == "line" || preset == "straightConnector1")
            {
                runs = new List<(double, double)[]>
                {
                    // A line runs corner to corner of its extent; which way it slopes is left to
                    // the flips given to PlaceInBox.
                    new[] { (0.0, 0.0), (extent.Item1, extent.Item2) },
                };
            }
            else if (preset == "rect")
            {
                runs = new List<(double, double)[]>
                {
                    // The first point is repeated so the run closes, giving five points and four
                    // sides.
                    new[] { (0.0, 0.0), (extent.Item1, 0.0), (extent.Item1, extent.Item2), (0.0, extent.Item2), (0.0, 0.0) },
                };
            }
            else
            {
                // bentConnector3 counts as "bent or curved connector", ellipse as "shape
                // (ellipse)", and a shape with no preset or custom geometry as "shape".
                Count(preset == null ? "shape" : preset.Contains("Connector") ? "bent or curved connector" : "shape (" + preset + ")");
                return;
            }

            foreach (var run in runs)
            {
                // A run of n points gives n - 1 lines, and every line of a shape shares its width
                // and dash.
                for (int i = 0; i + 1 < run.Length; i++)
                {
                    var p = map.Apply(run[i].Item1, run[i].Item2);
                    var q = map.Apply(run[i + 1].Item1, run[i + 1].Item2);
                    _lines.Add(new ExcelLine(p.Item1, p.Item2, q.Item1, q.Item2, style.width, style.dashed));
                }
            }
        }

        /// <summary>
        /// The outline of a shape: its width in points, and whether it is a dashed line.
        /// A shape with no outline at all draws nothing.
        /// </summary>
        private static (double width, bool dashed) LineStyle(XElement properties, XElement style, out bool visible)
        {
            XElement line = properties == null ? null : XmlNames.Child(properties, "ln");
            visible = true;

            // An explicit noFill on the outline hides it whatever the theme says.
            if (line != null && XmlNames.Child(line, "noFill") != null)
            {
                visible = false;
                return (0, false);
            }

            double width;
            if (line != null && XmlNames.Attr(line, "w") != null)
            {
                // With 12700 EMU to a point, w = 19050 gives 1.5 points.
                width = Number(XmlNames.Attr(line, "w")) / 12700.0;    // a width is in EMU
            }
            else
            {
                // With no width of its own a line takes the theme's, which is usually a
                // thin border; the reference's index picks the weight it scales in.
                XElement lineReference = style == null ? null : XmlNames.Child(style, "lnRef");
                // A missing idx reads as 0.
                int index = (int)Number(lineReference == null ? null : XmlNames.Attr(lineReference, "idx"));
                // With no ln and a theme reference of 0 there is no outline; with neither ln nor
                // style, the shape stays visible at 0.75 points.
                if (line == null && style != null && index == 0)
                {
                    visible = false;
                    return (0, false);
                }

                // idx 2 gives 1.5 points, idx 3 or more gives 2.25, and anything else gives 0.75.
                width = index == 2 ? 1.5 : index >= 3 ? 2.25 : 0.75;
            }

            XElement presetDash = line == null ? null : XmlNames.Child(line, "prstDash");
            string dash = presetDash == null ? null : XmlNames.Attr(presetDash, "val");
            // Only a prstDash other than solid makes a line dashed.
            return (width, dash != null && dash != "solid");
        }

        /// <summary>
        /// Walks a custom geometry's paths into straight runs, in the path's own coordinate
        /// system, and scales each onto the shape. Any curve gives up.
        /// </summary>
        private static List<(double x, double y)[]> CustomPaths(XElement custom, double width, double height)
        {
            var runs = new List<(double x, double y)[]>();
            XElement pathList = XmlNames.Child(custom, "pathLst");
            if (pathList == null)
            {
                // A missing path list counts as a curve.
                return null;
            }

            foreach (XElement path in XmlNames.Children(pathList, "path"))
            {
                // A path's w and h define its coordinate space; with w = 100 and a shape 200000
                // EMU wide, sx = 2000, and a point at x = 50 lands at 100000.
                double pathWidth = Number(XmlNames.Attr(path, "w"));
                double pathHeight = Number(XmlNames.Attr(path, "h"));
                double sx = pathWidth > 0 ? width / pathWidth : 1;
                double sy = pathHeight > 0 ? height / pathHeight : 1;

                // Points of the run being built; each moveTo or path end closes it.
                var current = new List<(double, double)>();
                (double, double) Point(XElement e)
                {
                    XElement pt = XmlNames.Child(e, "pt");
                    return (Number(pt != null ? XmlNames.Attr(pt, "x") : null) * sx,
                        Number(pt != null ? XmlNames.Attr(pt, "y") : null) * sy);
                }

                void End()
                {
                    // A run of one point, such as a lone moveTo, is dropped.
                    if (current.Count > 1)
                    {
                        runs.Add(current.ToArray());
                    }

                    current = new List<(double, double)>();
                }

                foreach (XElement segment in path.Elements())
                {
                    switch (segment.Name.LocalName)
                    {
                        case "moveTo":
                            // Each moveTo ends the run before it, so one path can yield several
                            // runs.
                            End();
                            current.Add(Point(segment));
                            break;
                        case "lnTo":
                            current.Add(Point(segment));
                            break;
                        // close repeats the run's first point: moveTo(0,0), lnTo(10,0),
                        // lnTo(10,10) and close give four points and three segments.
                        case "close":
                            if (current.Count > 0)
                            {
                                current.Add(current[0]);
                            }

                            break;
                        default:
                            // Any other segment, such as an arc or Bézier, abandons the whole
                            // geometry rather than a part of it.
                            return null;
                    }
                }

                // Flushes the path's last run before the next path starts its own scale.
                End();
            }

            // Geometry that yields no run of two points is treated like a curve by the caller.
            return runs.Count == 0 ? null : runs;
        }

        private static double Rotation(XElement xfrm)
        {
            double degrees = Number(xfrm != null ? XmlNames.Attr(xfrm, "rot") : null);
            // A rot of 5400000 is 90 degrees.
            return degrees / 60000.0;              // a shape's rotation is in 1/60000 degree
        }

        private static double Emu(XElement element, string name) =>
            Number(element != null ? XmlNames.Attr(element, name) : null);

        private static double Number(string text)
        {
            double value;
            // Parsing uses the invariant culture, and a missing or bad value is 0, which is why
            // every absent attribute in this class reads as zero.
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : 0;
        }
    }
}
