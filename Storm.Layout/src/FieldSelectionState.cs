namespace Storm.Layout
{
    public enum FieldSelectionState
    {
        Ok,
        Error
    }
}
