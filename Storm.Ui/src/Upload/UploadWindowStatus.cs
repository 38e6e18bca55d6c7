namespace Storm.Ui.Upload
{
    /// <summary>
    /// State of the upload window.
    /// </summary>
    public enum UploadWindowStatus
    {
        Waiting,
        Uploading,
        FinishedUpload,
        Closed
    }
}
