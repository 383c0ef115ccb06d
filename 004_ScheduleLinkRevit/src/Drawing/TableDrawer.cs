using Autodesk.Revit.DB;
using ScheduleLink.Core.Excel;
using ScheduleLink.Core.Layout;
using ScheduleLink.Revit.Logic;
using ScheduleLink.Revit.Storage;
using ScheduleLink.Ui.Drawing;

namespace ScheduleLink.Revit.Drawing;

/// <summary>
/// Turns a drawing plan into model text and lines on a drafting view, one
/// cell at a time at the exact position the worksheet would print, so the
/// drafting view and Excel's own page print look the same. The elements it
/// makes are tagged with the link's id — that is how a refresh clears them
/// back out without touching anything else in the view.
/// </summary>
public sealed class TableDrawer
{
    private readonly Document _doc;
    private readonly TextTypes _textTypes;
    private readonly LineStyles _lineStyles;
    private readonly ITextMeasurer _measurer;
    public List<string> Problems { get; } = [];

    /// <summary>
    /// Said once, however many lines it applies to: a view that forbids
    /// overrides cannot give a line its own weight.
    /// </summary>
    public const string NoOverridesProblem =
        "This view does not allow a line weight per line, so the chosen line style keeps its own weight.";

    public TableDrawer(Document doc, TextTypes textTypes, LineStyles lineStyles,
        ITextMeasurer measurer = null)
    {
        _doc = doc;
        _textTypes = textTypes;
        _lineStyles = lineStyles;
        // Without a measurer, Arial Narrow measuring at scale 1.0 is used.
        _measurer = measurer ?? new ArialNarrowTextMeasurer(1.0);
    }

    public IList<ElementId> Draw(View view, DrawingPlan plan, Guid linkId, XYZ topLeft = null)
    {
        var ids = new List<ElementId>(plan.Texts.Count + plan.Lines.Count);
        // A segment shorter than Revit's short-curve tolerance would make Line.CreateBound throw,
        // so such a line is skipped.
        double tol = _doc.Application.ShortCurveTolerance;
        XYZ origin = topLeft ?? XYZ.Zero;

        // Every plan position is offset from the origin and flattened onto Z=0, the plane of the
        // view.
        XYZ P(double x, double y) => new(origin.X + x, origin.Y + y, 0);

        // Whether the view allows overrides is asked once, at the first line
        // that needs one.
        bool? canOverride = null;
        foreach (PlannedLine ln in plan.Lines)
        {
            XYZ a = P(PaperGeometry.X(ln.X1), PaperGeometry.Y(ln.Y1));
            XYZ b = P(PaperGeometry.X(ln.X2), PaperGeometry.Y(ln.Y2));
            if (a.DistanceTo(b) < tol) continue;
            DetailCurve dc = _doc.Create.NewDetailCurve(view, Line.CreateBound(a, b));
            (GraphicsStyle style, int overrideWeight) = _lineStyles.Resolve(ln.Style, ln.Weight);
            dc.LineStyle = style;

            // A weight the line style does not carry goes on as the line's own
            // override; where the view forbids overrides, the style's weight
            // stays and the reader is told.
            if (overrideWeight > 0)
            {
                // The view is asked only once, and only if some line needs an override.
                canOverride ??= view.AreGraphicsOverridesAllowed();
                if (canOverride.Value)
                    view.SetElementOverrides(dc.Id,
                        new OverrideGraphicSettings().SetProjectionLineWeight(overrideWeight));
                else if (!Problems.Contains(NoOverridesProblem))
                    Problems.Add(NoOverridesProblem);
            }
            // Every element is tagged with the link id, so a refresh can find it and remove it;
            // lines carry no source cell.
            LinkStorage.Tag(dc, linkId, string.Empty);
            ids.Add(dc.Id);
        }

        foreach (PlannedText pt in plan.SingleTexts)
        {
            // Blank cells make no note.
            if (string.IsNullOrWhiteSpace(pt.Text)) continue;
            ElementId typeId = _textTypes.For(pt.Height, plan.FontName);
            var options = new TextNoteOptions(typeId)
            {
                HorizontalAlignment = Alignment(pt.Anchor),
                VerticalAlignment = VerticalTextAlignment.Top,
            };
            // The measured width is kept within what the type allows, so TextNote.Create accepts
            // it.
            double width = PaperGeometry.TextBoxWidth(
                _measurer.MeasureWidth(pt.Text, pt.Height, pt.Bold),
                TextElement.GetMinimumAllowedWidth(_doc, typeId),
                TextElement.GetMaximumAllowedWidth(_doc, typeId));
            (double px, double py) = PaperGeometry.TextInsertion(pt);
            XYZ at = P(px, py);
            TextNote note = TextNote.Create(_doc, view.Id, at, width, pt.Text, options);

            // The type carries no bold, italic or underline; a cell's own go
            // on the note's text.
            if (pt.Bold || pt.Italic || pt.Underline != UnderlineStyle.None)
            {
                FormattedText ft = note.GetFormattedText();
                if (pt.Bold) ft.SetBoldStatus(true);
                if (pt.Italic) ft.SetItalicStatus(true);
                if (pt.Underline != UnderlineStyle.None)
                    ft.SetUnderlineStatus(true);
                note.SetFormattedText(ft);
            }

            // The note turns about a vertical axis through its insertion point, with the angle
            // changed from degrees to radians.
            if (pt.IsRotated)
                ElementTransformUtils.RotateElement(_doc, note.Id,
                    Line.CreateBound(at, at + XYZ.BasisZ), pt.Rotation * Math.PI / 180);

            LinkStorage.Tag(note, linkId, pt.Source.ToString());
            ids.Add(note.Id);
        }

        foreach (PlannedNoteBlock nb in plan.NoteBlocks)
        {
            ElementId typeId = _textTypes.For(nb.TextHeight, plan.FontName);

            // The note's top sits a line's height above its first baseline.
            double top = nb.FirstBaselineY - PaperGeometry.BoxTopAboveBaseline * nb.TextHeight;

            // The measured width gets a little slack, so a line the layout
            // measured does not wrap earlier in Revit.
            double widthFeet = (nb.Width * PaperGeometry.TextBoxSlack + PaperGeometry.TextBoxPadInches) / PaperGeometry.InchesPerFoot;
            TextNote note = NoteTexts.Create(_doc, view, P(PaperGeometry.X(nb.X),
                PaperGeometry.Y(top)), widthFeet, typeId, nb.Paragraphs, Problems);
            LinkStorage.Tag(note, linkId, nb.SourceCell);
            ids.Add(note.Id);
        }
        return ids;
    }

    private static HorizontalTextAlignment Alignment(TextAnchor anchor) => anchor switch
    {
        TextAnchor.Center => HorizontalTextAlignment.Center,
        TextAnchor.Right => HorizontalTextAlignment.Right,
        _ => HorizontalTextAlignment.Left,
    };
}
