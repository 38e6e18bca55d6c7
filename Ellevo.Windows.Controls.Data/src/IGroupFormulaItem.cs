namespace Ellevo.Windows.Controls.Data
{
    /// <summary>An entry of the MarketScript examples tree: an <see cref="ExampleGroup"/> or a <see cref="GroupedFormula"/>.</summary>
    public interface IGroupFormulaItem
    {
    }
}
