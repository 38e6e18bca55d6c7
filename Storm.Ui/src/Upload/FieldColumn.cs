namespace Storm.Ui.Upload
{
    /// <summary>
    /// One data column of a table (0 is the first column after the keys).
    /// </summary>
    public sealed class FieldColumn
    {
        public FieldColumn(int index)
        {
            Index = index;
        }

        public int Index { get; }

        public ArrayReader<T> GetValues<T>(TableReader reader, CellTransformer<T> transformer)
        {
            return reader.GetDataColumn(Index, transformer);
        }
    }
}
