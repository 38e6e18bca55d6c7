namespace Storm
{
    /// <summary>
    /// A bar that gives the value of one of its fields.
    /// </summary>
    public interface WithFieldValue
    {
        object GetFieldValue(HistoryBarField field);
    }
}
