namespace Storm.Ui
{
    /// <summary>
    /// How an insert-table command ended.
    /// </summary>
    public enum TableInsertionStatus
    {
        Success,
        InvalidLocation,
        InsertionFailed
    }

    /// <summary>
    /// What an insert-table command of <see cref="TableUi"/> reports to its caller.
    /// </summary>
    public class TableInsertionResult
    {
        public TableInsertionResult(TableInsertionStatus status)
        {
            Status = status;
        }

        public TableInsertionStatus Status { get; }

        /// <summary>
        /// The dialog's answer: true confirmed, false cancelled, null closed.
        /// </summary>
        public bool? DialogResult { get; set; }

        public bool OpenedExistingTable { get; set; }

        public string Error { get; set; }
    }
}
