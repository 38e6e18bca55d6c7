namespace Storm.Ui
{
    /// <summary>
    /// An entry of the example workbooks list: a group or an example.
    /// </summary>
    public abstract class ExampleTreeItem
    {
    }
}
