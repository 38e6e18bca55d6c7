namespace Storm.Layout
{
    /// <summary>
    /// Where a calendars table puts its field names.
    /// </summary>
    public enum FieldsHeaderPlace
    {
        ColumnWise,
        Right
    }
}
