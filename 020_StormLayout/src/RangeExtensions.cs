namespace Storm.Layout
{
    public static class RangeExtensions
    {
        public static void Swap(this IRange range, Point p1, Point p2)
        {
            var cell = range[p1.X, p1.Y];
            range[p1.X, p1.Y] = range[p2.X, p2.Y];
            range[p2.X, p2.Y] = cell;
        }
    }
}
