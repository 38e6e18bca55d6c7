namespace Storm.Ui
{
    /// <summary>
    /// The version of the table layout that new tables are written with (kept in their marker state).
    /// </summary>
    public static class WorkbookVersions
    {
        public const int Current = 1;
    }
}
