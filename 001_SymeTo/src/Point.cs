/*
 * Mutable float pair; RecogPage reads rectangle shape corners as these points.
 */
namespace SymeTo
{
	public class Point
	{
		public float x, y;
		public Point(float x, float y)
		{
			this.x = x;
			this.y = y;
		}
	}
}
