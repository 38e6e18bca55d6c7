namespace Storm.Ui
{
    /// <summary>
    /// How an insert-table dialog was closed.
    /// </summary>
    public enum InsertTableDialogResult
    {
        XButton,
        CancelButton,
        ConfirmButton
    }

    /// <summary>
    /// An insert-table dialog: shown modally, it tells which button closed it.
    /// </summary>
    public interface ITableInserter
    {
        InsertTableDialogResult InsertionDialogResult { get; }

        InsertTableDialogResult ShowInsertionDialog();
    }
}
