namespace Ellevo.Data
{
    /// <summary>
    /// Callback after push() is called
    /// </summary>
    public delegate void StatePushCallback(object sender);
}
