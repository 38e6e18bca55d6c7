/*
 * Column that repeats one shared cell a given number of times and reports itself as merged.
 */
namespace Storm.Layout
{
    public class MergedColumn : Column
    {
        public MergedColumn(int cells, Cell cell) : base(10)
        {
            for (var i = 0; i < cells; ++i)
            {
                Add(cell);
            }
        }

        public override bool IsMerged
        {
            get { return true; }
        }
    }
}
