/*
 * Holds a zero-based cell position and never changes it: X and Y are read-only, and Offset and
 * Transpose always return a new Point.
 */
using System.Text;
using QuadeRex;

namespace Storm.Layout {
	public sealed class Point {
		public Point(int rowIndex, int colIndex) {
			X = rowIndex;
			Y = colIndex;
		}

		public int X { get; }
		public int Y { get; }

		public int Row { get { return X + 1; } }
		public int Col { get { return Y + 1; } }

		/// <summary>
		/// Calculates a new point as a function of the provided offset point,
		/// positioning it on the same relative location as the current point,
		/// as if translated from the given origin on the template.
		/// </summary>
		public Point Transpose(Point origin) {
			// Swaps axes about the origin, turning the column distance into the row offset and the
			// row distance into the column offset, so 2x5 around origin 1x1 yields 5x2.
			return origin.Offset(Y - origin.Y, X - origin.X);
		}

		/// <summary>
		/// Calculates a new point position, offset by the given delta,
		/// negative or positive. Transposed positions can't be negative though.
		/// </summary>
		public Point Offset(int rowOffset, int colOffset) {
			return new Point(X + rowOffset, Y + colOffset);
		}

		public Point Offset(Point offset) {
			return Offset(offset.X, offset.Y);
		}

		public override string ToString() {
			return $"{X}x{Y} (R{Row}C{Col}; {GetExcelColumnName(Y)}{Row})";
		}

		private static string GetExcelColumnName(int colIndex) {
			if (colIndex == 0)
				return "A";

			var columnName = new StringBuilder();
			// Shifting to one-based lets each pass prepend the letter for the remainder of index
			// minus one; 27 becomes 28, giving B then A, so AB.
			colIndex++;

			while (colIndex > 0) {
				int remainder;
				colIndex = MathEx.DivRem(colIndex - 1, 26, out remainder);

				columnName.Insert(0, (char)('A' + remainder));
			}

			return columnName.ToString();
		}
	}
}
