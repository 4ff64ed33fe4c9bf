/*
 * Immutable X/Y point; contour code moves a point by replacing it whole, as Recentre does.
 */
namespace PelteTix.Core
{
    public struct ShapePoint
    {
        public readonly double X;
        public readonly double Y;

        public ShapePoint(double x, double y)
        {
            X = x;
            Y = y;
        }
    }
}
