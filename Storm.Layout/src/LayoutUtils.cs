/*
 * Geometry and address helpers for sheet layout, where a Point's X is the zero-based row and Y the
 * zero-based column. GetTotalRange merges ranges into a one-based bounding Rect. AddressOf renders
 * a cell in A1 style with optional dollar signs, or in R1C1 style, and uses ColumnToAddress for
 * the letters.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Storm.Layout
{
    public class Rect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;

        public Rect()
        {
        }

        public Rect(int left, int top, int right, int bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }
    }

    public static class LayoutUtils
    {
        /// <summary>
        /// Left and Right come from columns (Point.Y) and Top and Bottom from rows (Point.X). The
        /// far corner is Position offset by Height - 1 and Width - 1, so a range at row 2, column 3
        /// that is 2 high and 4 wide gives Left 4, Top 3, Right 7 and Bottom 4.
        /// </summary>
        public static Rect GetTotalRange(IEnumerable<IRange> ranges)
        {
            const Int32 max = Int32.MaxValue;

            Int32 minX = max, minY = max, maxX = 0, maxY = 0;

            foreach (var range in ranges)
            {
                var p = range.Position;
                var bottomRight = p.Offset(range.Height - 1, range.Width - 1);
                minX = Math.Min(p.Y, minX);
                minY = Math.Min(p.X, minY);
                maxX = Math.Max(bottomRight.Y, maxX);
                maxY = Math.Max(bottomRight.X, maxY);
            }

            return new Rect
            {
                Left = minX + 1,
                Top = minY + 1,
                Right = maxX + 1,
                Bottom = maxY + 1
            };
        }

        public static void Swap<T>(ref T first, ref T second)
        {
            var temp = first;
            first = second;
            second = temp;
        }

        public static ReferenceType Transpose(this ReferenceType type)
        {
            if (type == ReferenceType.Row)
                return ReferenceType.Column;
            if (type == ReferenceType.Column)
                return ReferenceType.Row;
            return type;
        }

        /// <summary>
        /// Row puts a dollar sign only before the column letters, and Column puts one only before
        /// the row number. For row 4, column 2 (zero-based), the result is $C$5 for Absolute, $C5
        /// for Row, C$5 for Column, C5 for Floating and R5C3 for Relative.
        /// </summary>
        public static String AddressOf(Point cell, ReferenceType type = ReferenceType.Absolute)
        {
            string format;

            switch (type)
            {
                case ReferenceType.Absolute:
                    format = "${0}${1}";
                    break;
                case ReferenceType.Row:
                    format = "${0}{1}";
                    break;
                case ReferenceType.Column:
                    format = "{0}${1}";
                    break;
                case ReferenceType.Floating:
                    format = "{0}{1}";
                    break;
                case ReferenceType.Relative:
                    format = "R{0}C{1}";
                    break;
                default:
                    throw new InvalidOperationException();
            }

            return type != ReferenceType.Relative
                       ? String.Format(format, ColumnToAddress(cell.Y + 1), cell.X + 1)
                       : String.Format(format, cell.X + 1, cell.Y + 1);
        }

        /// <summary>
        /// Converts a one-based column number to letters. Each loop pass subtracts one block of
        /// 26^n names to count the letters needed, and the remainder is then written in base 26
        /// from the right. For 28 the loop leaves 2 with two letters, and the decrement makes 1,
        /// giving B then A, so AB. 703 gives AAA.
        /// </summary>
        public static String ColumnToAddress(Int32 column)
        {
            const Int32 cycleWidth = 26;
            Int32 numberOfCycles = 1;
            Int32 power = cycleWidth;

            while (column > power)
            {
                column -= power;
                power *= cycleWidth;
                numberOfCycles++;
            }

            var address = new char[numberOfCycles];
            column--;

            for (Int32 i = 1; i <= numberOfCycles; i++)
            {
                char c = (char)('A' + (column % 26));
                address[numberOfCycles - i] = c;
                column /= cycleWidth;
            }

            return new String(address);
        }

        public static String GetFormattedMovingAverageTitle(Int32 interval, String field)
        {
            return !String.IsNullOrEmpty(field)
                       ? String.Format("MA ({0}, {1})", field, interval)
                       : String.Format("MA ({0})", interval);
        }
    }
}
