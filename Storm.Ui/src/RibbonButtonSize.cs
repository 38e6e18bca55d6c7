namespace Storm.Ui
{
    /// <summary>
    /// The size attribute of a ribbon button: written lower case ("normal", "large").
    /// </summary>
    internal enum RibbonButtonSize
    {
        Normal,
        Large
    }
}
