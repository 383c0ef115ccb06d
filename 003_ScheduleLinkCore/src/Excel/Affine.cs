using System;

namespace ScheduleLink.Core.Excel
{
    /// <summary>
    /// A 2-D affine map (x' = a·x + c·y + e, y' = b·x + d·y + f) for DrawingML shape and group
    /// transforms, in sheet coordinates where y grows downwards.
    /// </summary>
    internal readonly struct Affine
    {
        private readonly double _a, _b, _c, _d, _e, _f;

        private Affine(double a, double b, double c, double d, double e, double f)
        {
            _a = a; _b = b; _c = c; _d = d; _e = e; _f = f;
        }

        public static Affine Identity => new Affine(1, 0, 0, 1, 0, 0);

        public static Affine Translate(double dx, double dy) => new Affine(1, 0, 0, 1, dx, dy);

        public static Affine Scale(double sx, double sy) => new Affine(sx, 0, 0, sy, 0, 0);

        /// <summary>
        /// Places a local box (0,0)-(width,height) at (x, y): flipped and rotated about the box's
        /// centre, as DrawingML's xfrm does. A positive rotation turns clockwise on the sheet.
        /// </summary>
        public static Affine PlaceInBox(double x, double y, double width, double height, double rotationDegrees, bool flipH, bool flipV)
        {
            double cx = width / 2, cy = height / 2;
            var radians = rotationDegrees * Math.PI / 180;
            double cos = Math.Cos(radians), sin = Math.Sin(radians);
            var rotate = new Affine(cos, sin, -sin, cos, 0, 0);
            return Translate(x + cx, y + cy)
                .After(rotate)
                .After(Scale(flipH ? -1 : 1, flipV ? -1 : 1))
                .After(Translate(-cx, -cy));
        }

        /// <summary>This map applied after <paramref name="first"/>.</summary>
        public Affine After(Affine first) => new Affine(
            _a * first._a + _c * first._b,
            _b * first._a + _d * first._b,
            _a * first._c + _c * first._d,
            _b * first._c + _d * first._d,
            _a * first._e + _c * first._f + _e,
            _b * first._e + _d * first._f + _f);

        public (double, double) Apply(double x, double y) => (_a * x + _c * y + _e, _b * x + _d * y + _f);
    }
}
