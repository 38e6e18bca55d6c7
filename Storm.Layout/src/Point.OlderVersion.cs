/*
 * An immutable integer grid coordinate. Offset adds two points, and Transpose reflects a point
 * around an origin.
 */
namespace Storm.Layout
{
	public class Point
	{
		public Point(int x, int y)
		{
			X = x;
			Y = y;
		}

		public int X { get; private set; }
		public int Y { get; private set; }

		public Point Offset(Point other)
		{
			return new Point(X + other.X, Y + other.Y);
		}

		public Point Transpose(Point origin)
		{
			// With origin (0,0), the point (2,5) becomes (-5,-2).
			return new Point(origin.X - (Y - origin.Y), origin.Y - (X - origin.X));
		}
	}
}
