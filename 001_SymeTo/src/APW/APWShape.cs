/*
 * One parsed shape; LoadAPW sets shapeType and, for two-point rectangles only, points.
 */
using System.Collections.Generic;

namespace SymeTo.APW
{
    public class APWShape
    {
        public ushort shapeType;

        public List<Point> points;

        public Point outerStartPoint;
        public Point outerEndPoint;

        public ushort longHalfShaft;
        public ushort shortHalfShaft;
    }
}
