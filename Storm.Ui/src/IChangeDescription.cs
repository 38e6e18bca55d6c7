namespace Storm.Ui
{
    /// <summary>
    /// A setting that a symbol's frequency would change, as shown to the user (<see cref="DateOptionsControlExt"/>).
    /// </summary>
    public interface IChangeDescription
    {
        string PropertyName { get; }

        string NewValue { get; }
    }
}
