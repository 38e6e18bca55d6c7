using Ellevo.Data;
using Storm.Layout;

namespace Storm.Ui
{
    /// <summary>
    /// The underlier of an option chain table, with the volatility and pricing model its options are valued with.
    /// </summary>
    public interface ISelectedOptionChainSymbol : ISelectedSymbol
    {
        OptionChainModel SelectedOptionChainModel { get; }

        double? SelectedVolatility { get; }
    }
}
