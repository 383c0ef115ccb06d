// Stand-in for AutoCAD (a CAD host program, not rebuilt): the geometry types the add-in calls,
// written from its callers for building and running the add-in here. Real math, no canned values.
using System;

namespace Autodesk.AutoCAD.Geometry
{
    public struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }

        public static Point3d Origin => new Point3d(0, 0, 0);
        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public double DistanceTo(Point3d p) => (this - p).Length;

        public Point3d TransformBy(Matrix3d m)
        {
            var x = m.Apply(X, Y, Z, 1, out var y, out var z);
            return new Point3d(x, y, z);
        }

        public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public static Point3d operator -(Point3d p, Vector3d v) => new Point3d(p.X - v.X, p.Y - v.Y, p.Z - v.Z);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

        public override string ToString() => FormattableString.Invariant($"({X},{Y},{Z})");
    }

    public struct Point2d
    {
        public Point2d(double x, double y) { X = x; Y = y; }

        public double X { get; }
        public double Y { get; }
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }

        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

        public Vector3d GetNormal() => Length == 0 ? this : this * (1 / Length);

        public Vector3d TransformBy(Matrix3d m)
        {
            var x = m.Apply(X, Y, Z, 0, out var y, out var z);
            return new Vector3d(x, y, z);
        }

        /// <summary>The angle of this vector projected on the plane, from the plane's X axis (arbitrary axis rule) about its normal.</summary>
        public double AngleOnPlane(Plane plane)
        {
            var n = plane.Normal;
            var p = this - n * Dot(n);
            var angle = Math.Atan2(p.Dot(plane.YAxis), p.Dot(plane.XAxis));
            return angle < 0 ? angle + 2 * Math.PI : angle;
        }

        internal double Dot(Vector3d v) => X * v.X + Y * v.Y + Z * v.Z;
        internal Vector3d Cross(Vector3d v) => new Vector3d(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);

        public static Vector3d operator *(Vector3d v, double s) => new Vector3d(v.X * s, v.Y * s, v.Z * s);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

        /// <summary>The X axis AutoCAD's arbitrary axis rule gives a plane with this normal.</summary>
        internal static Vector3d ArbitraryX(Vector3d normal)
        {
            var n = normal.GetNormal();
            var x = Math.Abs(n.X) < 1.0 / 64 && Math.Abs(n.Y) < 1.0 / 64 ? YAxis.Cross(n) : ZAxis.Cross(n);
            return x.GetNormal();
        }
    }

    public struct Scale3d
    {
        public Scale3d(double factor) : this(factor, factor, factor) { }
        internal Scale3d(double x, double y, double z) { X = x; Y = y; Z = z; }

        /// <summary>
        /// X, Y and Z are internal in this stub, while AutoCAD's Scale3d exposes them publicly.
        /// </summary>
        internal double X { get; }
        internal double Y { get; }
        internal double Z { get; }
    }

    public sealed class Plane
    {
        public Plane(Point3d origin, Vector3d normal)
        {
            Normal = normal.GetNormal();
            XAxis = Vector3d.ArbitraryX(Normal);
            YAxis = Normal.Cross(XAxis);
        }

        internal Vector3d Normal { get; }
        internal Vector3d XAxis { get; }
        internal Vector3d YAxis { get; }
    }

    /// <summary>A 4x4 matrix, row-major; the default value is the identity.</summary>
    public struct Matrix3d
    {
        private readonly double[]? _m;

        private Matrix3d(double[] m) { _m = m; }

        private double[] M => _m ?? new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };

        /// <summary>
        /// Identity is internal in this stub, while AutoCAD's Matrix3d.Identity is public.
        /// </summary>
        internal static Matrix3d Identity => new Matrix3d(null!);

        public static Matrix3d Displacement(Vector3d v) =>
            new Matrix3d(new double[] { 1, 0, 0, v.X, 0, 1, 0, v.Y, 0, 0, 1, v.Z, 0, 0, 0, 1 });

        /// <summary>Maps (1,0,0), (0,1,0), (0,0,1) and the origin onto the given axes and origin.</summary>
        internal static Matrix3d FromAxes(Point3d origin, Vector3d x, Vector3d y, Vector3d z) =>
            new Matrix3d(new double[] { x.X, y.X, z.X, origin.X, x.Y, y.Y, z.Y, origin.Y, x.Z, y.Z, z.Z, origin.Z, 0, 0, 0, 1 });

        public static Matrix3d operator *(Matrix3d a, Matrix3d b)
        {
            double[] x = a.M, y = b.M, r = new double[16];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    for (int k = 0; k < 4; k++)
                        r[i * 4 + j] += x[i * 4 + k] * y[k * 4 + j];
            return new Matrix3d(r);
        }

        internal double Apply(double x, double y, double z, double w, out double ry, out double rz)
        {
            var m = M;
            ry = m[4] * x + m[5] * y + m[6] * z + m[7] * w;
            rz = m[8] * x + m[9] * y + m[10] * z + m[11] * w;
            return m[0] * x + m[1] * y + m[2] * z + m[3] * w;
        }

        /// <summary>Gauss-Jordan inverse; a singular matrix throws.</summary>
        public Matrix3d Inverse()
        {
            var a = (double[])M.Clone();
            var r = Identity.M;
            for (int c = 0; c < 4; c++)
            {
                int pivot = c;
                for (int i = c + 1; i < 4; i++)
                    if (Math.Abs(a[i * 4 + c]) > Math.Abs(a[pivot * 4 + c])) pivot = i;
                if (Math.Abs(a[pivot * 4 + c]) < 1e-300)
                    throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "The matrix has no inverse.");
                for (int j = 0; j < 4; j++)
                {
                    (a[c * 4 + j], a[pivot * 4 + j]) = (a[pivot * 4 + j], a[c * 4 + j]);
                    (r[c * 4 + j], r[pivot * 4 + j]) = (r[pivot * 4 + j], r[c * 4 + j]);
                }
                double d = a[c * 4 + c];
                for (int j = 0; j < 4; j++) { a[c * 4 + j] /= d; r[c * 4 + j] /= d; }
                for (int i = 0; i < 4; i++)
                {
                    if (i == c) continue;
                    double f = a[i * 4 + c];
                    for (int j = 0; j < 4; j++) { a[i * 4 + j] -= f * a[c * 4 + j]; r[i * 4 + j] -= f * r[c * 4 + j]; }
                }
            }
            return new Matrix3d(r);
        }
    }
}
