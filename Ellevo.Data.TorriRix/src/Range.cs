namespace Ellevo.Data.TorriRix
{
    /// <summary>
    /// The indexes of a sorted list that a search matched, from <see cref="Min"/> to <see cref="Max"/>; both are the
    /// complement of the index where a match would stand when nothing matched (as a binary search answers).
    /// </summary>
    internal readonly struct Range
    {
        public readonly int Min;
        public readonly int Max;

        public Range(int min, int max)
        {
            Min = min;
            Max = max;
        }
    }
}
