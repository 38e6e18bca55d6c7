namespace Storm.Ui.Upload
{
    /// <summary>
    /// The upload counts a sheet keeps (<see cref="SheetUploads.UploadStatsChanged"/>).
    /// </summary>
    public enum UploadProperty
    {
        Waiting,
        Loading,
        Successfull,
        Failed,
        Canceled
    }

    public delegate void UploadStatsChangedHandler(object sender, UploadProperty property, int oldValue, int newValue);
}
