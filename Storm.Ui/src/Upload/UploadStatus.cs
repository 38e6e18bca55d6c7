namespace Storm.Ui.Upload
{
    /// <summary>
    /// Where the upload of a symbol's edited data (or of a whole table) stands.
    /// </summary>
    public enum UploadStatus
    {
        Waiting,
        Loading,
        Success,
        Error,
        Canceled
    }
}
