namespace ScheduleLink.Core.Layout
{
    /// <summary>A corner of an area shape, in drawing units.</summary>
    public readonly struct ShapePoint
    {
        public ShapePoint(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }
        public double Y { get; }
    }
}
