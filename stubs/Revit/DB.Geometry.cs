// Stand-in for Revit's API (Autodesk.Revit.DB values and geometry), for building and running the
// Schedule Link add-in here. Written from the add-in's calls; not Autodesk's code.
namespace Autodesk.Revit.DB;

/// <summary>An element's number in its document; compared by value.</summary>
public sealed class ElementId : IEquatable<ElementId>
{
    public ElementId(long id) => Value = id;

    public long Value { get; }

    public static ElementId InvalidElementId { get; } = new(-1);

    public bool Equals(ElementId other) => other is not null && other.Value == Value;
    public override bool Equals(object obj) => Equals(obj as ElementId);
    public override int GetHashCode() => Value.GetHashCode();
    public override string ToString() => Value.ToString(System.Globalization.CultureInfo.InvariantCulture);

    public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(ElementId a, ElementId b) => !(a == b);
}

/// <summary>A point or vector in feet.</summary>
public sealed class XYZ
{
    public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }

    public double X { get; }
    public double Y { get; }
    public double Z { get; }

    public static XYZ Zero { get; } = new(0, 0, 0);
    public static XYZ BasisZ { get; } = new(0, 0, 1);

    public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);
    public double DistanceTo(XYZ source) => Minus(source).GetLength();

    public static XYZ operator +(XYZ a, XYZ b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);

    internal XYZ Minus(XYZ b) => new(X - b.X, Y - b.Y, Z - b.Z);
    internal XYZ Times(double f) => new(X * f, Y * f, Z * f);
    public override string ToString() => FormattableString.Invariant($"({X:0.####}, {Y:0.####}, {Z:0.####})");
}

public abstract class Curve
{
    public abstract bool IsBound { get; }
    public abstract XYZ GetEndPoint(int index);
    internal abstract Curve Moved(Func<XYZ, XYZ> map);
}

public sealed class Line : Curve
{
    private readonly XYZ _start, _end;
    private Line(XYZ start, XYZ end) { _start = start; _end = end; }

    /// <summary>Shorter than this (feet) is too short to be a line, as in the host.</summary>
    internal const double ShortCurveTolerance = 0.0025;

    public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
    {
        if (endpoint1.DistanceTo(endpoint2) < ShortCurveTolerance)
            throw new Exceptions.ArgumentException("The curve is too short.");
        return new Line(endpoint1, endpoint2);
    }

    public override bool IsBound => true;

    public override XYZ GetEndPoint(int index) => index switch
    {
        0 => _start,
        1 => _end,
        _ => throw new Exceptions.ArgumentException("index must be 0 or 1."),
    };

    internal override Curve Moved(Func<XYZ, XYZ> map) => new Line(map(_start), map(_end));
}

/// <summary>An affine map: three basis vectors and an origin.</summary>
public sealed class Transform
{
    private readonly double[,] _m; // 3x3, columns are the basis vectors
    private Transform(double[,] m, XYZ origin) { _m = m; Origin = origin; }

    internal static Transform Scaling(double factor, XYZ origin) =>
        new(new double[,] { { factor, 0, 0 }, { 0, factor, 0 }, { 0, 0, factor } }, origin);

    public XYZ Origin { get; }

    public XYZ OfPoint(XYZ point) => new(
        _m[0, 0] * point.X + _m[0, 1] * point.Y + _m[0, 2] * point.Z + Origin.X,
        _m[1, 0] * point.X + _m[1, 1] * point.Y + _m[1, 2] * point.Z + Origin.Y,
        _m[2, 0] * point.X + _m[2, 1] * point.Y + _m[2, 2] * point.Z + Origin.Z);

    /// <summary>This after <paramref name="right"/>: (this * right).OfPoint(p) = this.OfPoint(right.OfPoint(p)).</summary>
    public Transform Multiply(Transform right)
    {
        var m = new double[3, 3];
        for (var r = 0; r < 3; r++)
            for (var c = 0; c < 3; c++)
                for (var k = 0; k < 3; k++)
                    m[r, c] += _m[r, k] * right._m[k, c];
        return new Transform(m, OfPoint(right.Origin));
    }

    public Transform Inverse
    {
        get
        {
            var a = _m;
            double det = a[0, 0] * (a[1, 1] * a[2, 2] - a[1, 2] * a[2, 1])
                       - a[0, 1] * (a[1, 0] * a[2, 2] - a[1, 2] * a[2, 0])
                       + a[0, 2] * (a[1, 0] * a[2, 1] - a[1, 1] * a[2, 0]);
            if (Math.Abs(det) < 1e-12) throw new Exceptions.InvalidOperationException("The transform cannot be inverted.");
            var m = new double[3, 3];
            for (var r = 0; r < 3; r++)
                for (var c = 0; c < 3; c++)
                {
                    // Cofactor of a[c, r] over the determinant.
                    int r1 = (c + 1) % 3, r2 = (c + 2) % 3, c1 = (r + 1) % 3, c2 = (r + 2) % 3;
                    m[r, c] = (a[r1, c1] * a[r2, c2] - a[r1, c2] * a[r2, c1]) / det;
                }
            var inverse = new Transform(m, XYZ.Zero);
            var o = inverse.OfPoint(Origin);
            return new Transform(m, new XYZ(-o.X, -o.Y, -o.Z));
        }
    }
}

public sealed class TransformWithBoundary
{
    private readonly Transform _transform;
    internal TransformWithBoundary(Transform transform) => _transform = transform;
    public Transform GetModelToProjectionTransform() => _transform;
}

public sealed class Outline
{
    internal Outline(XYZ min, XYZ max) { MinimumPoint = min; MaximumPoint = max; }
    public XYZ MinimumPoint { get; }
    public XYZ MaximumPoint { get; }
}

public sealed class BoundingBoxXYZ
{
    internal BoundingBoxXYZ(XYZ min, XYZ max) { Min = min; Max = max; }
    public XYZ Min { get; }
    public XYZ Max { get; }

    internal static BoundingBoxXYZ Around(IEnumerable<XYZ> points)
    {
        var list = points.ToList();
        if (list.Count == 0) return null;
        return new BoundingBoxXYZ(
            new XYZ(list.Min(p => p.X), list.Min(p => p.Y), list.Min(p => p.Z)),
            new XYZ(list.Max(p => p.X), list.Max(p => p.Y), list.Max(p => p.Z)));
    }
}

public sealed class Color
{
    public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; }
    public byte Red { get; }
    public byte Green { get; }
    public byte Blue { get; }
    /// <summary>
    /// Fixed at true in this stub; in Revit, a Color such as Color.InvalidColorValue reports false.
    /// </summary>
    public bool IsValid => true;
}

public sealed class TextRange
{
    public TextRange(int start, int length)
    {
        if (start < 0 || length < 0) throw new Exceptions.ArgumentException("A text range cannot be negative.");
        Start = start;
        Length = length;
    }
    public int Start { get; }
    public int Length { get; }
}

public sealed class Reference
{
    /// <summary>
    /// Only a private constructor here, so no Reference is ever made and both properties stay null,
    /// unlike Revit, where Reference has a public constructor taking an element.
    /// </summary>
    private Reference() { }
    public ElementId ElementId { get; }
    public XYZ GlobalPoint { get; }
}

public sealed class ModelPath
{
    internal ModelPath(string path) => Path = path;
    internal string Path { get; }
}

public static class ModelPathUtils
{
    public static string ConvertModelPathToUserVisiblePath(ModelPath path) => path.Path;
}

/// <summary>
/// The members here count up from zero, unlike Revit, where BuiltInCategory values are large
/// negative numbers, so casting one to int gives a different number than in the host.
/// </summary>
public enum BuiltInCategory { OST_Lines, OST_ThinLines, OST_ProjectionLines, OST_TextNotes, OST_Viewports, OST_Views, OST_Sheets, OST_TitleBlocks }
public enum CategoryType { Model, Annotation, Internal }
public enum GraphicsStyleType { Projection }
public enum CheckoutStatus { OwnedByCurrentUser, OwnedByOtherUser, NotOwned }
public enum ModelUpdatesStatus { CurrentWithCentral, UpdatedInCentral, DeletedInCentral }
public enum ElementTypeGroup { TextNoteType }
public enum ViewFamily { Drafting }
public enum ViewType { FloorPlan, CeilingPlan, Elevation, Section, Detail, DraftingView, Legend, EngineeringPlan, AreaPlan, DrawingSheet }
public enum HorizontalTextAlignment { Left, Center, Right }
public enum VerticalTextAlignment { Top }
public enum ListType { None, Bullet, ArabicNumbers, LowerCaseLetters, UpperCaseLetters, RomanNumerals }
public enum UndoOperation { TransactionCommitted }
public enum TransactionStatus { Uninitialized, Started, Committed, RolledBack }
public enum FailureSeverity { None, Warning, Error }
public enum FailureProcessingResult { Continue, ProceedWithRollBack }
public enum StorageType { None, Integer, Double, String, ElementId }

public enum BuiltInParameter
{
    INVALID = -1,
    /// <summary>
    /// After INVALID these count up from zero, unlike Revit, where BuiltInParameter values are
    /// large negative numbers; only INVALID keeps the host's value of -1.
    /// </summary>
    TEXT_FONT, TEXT_SIZE, TEXT_WIDTH_SCALE, TEXT_STYLE_BOLD, TEXT_STYLE_ITALIC, TEXT_STYLE_UNDERLINE,
    TEXT_BACKGROUND, TEXT_BOX_VISIBILITY, LINE_COLOR, SHEET_NUMBER, SHEET_NAME,
}

/// <summary>The element sets Revit passes a command; empty here.</summary>
public sealed class ElementSet { }

/// <summary>
/// No members here, unlike Revit's CategorySet, which holds categories and offers Insert and
/// Contains.
/// </summary>
public sealed class CategorySet { }
