namespace Storm.Ui.Upload
{
    /// <summary>
    /// The kind of table whose edited cells are uploaded.
    /// </summary>
    public enum UploadableTableType
    {
        Unknown,
        Historic,
        Table,
        CurveSeries,
        SymbolProperties
    }
}
