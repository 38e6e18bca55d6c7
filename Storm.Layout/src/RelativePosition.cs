namespace Storm.Layout
{
    /// <summary>
    /// Where moved fields go: before the target field, or next to (after) it.
    /// </summary>
    public enum RelativePosition
    {
        Before,
        NextTo
    }
}
