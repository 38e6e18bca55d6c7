using Ellevo.Data;
using Storm.Layout;

namespace Storm.Ui
{
    /// <summary>
    /// An underlier picked for an option chain table; a table read back gives its model by code.
    /// </summary>
    public class SelectedOptionChainSymbol : SelectedSymbolBase, ISelectedOptionChainSymbol
    {
        private OptionChainModel _selectedOptionChainModel;
        private double? _selectedVolatility;

        public SelectedOptionChainSymbol(SymbolResolutionResult underlying, MarketConnection connection, string modelCode = null)
            : base(underlying, connection, InsertTimeSeriesOptionsBase.DefaultPrecision)
        {
            if (modelCode != null)
                _selectedOptionChainModel = new OptionChainModel(modelCode, modelCode);
        }

        public OptionChainModel SelectedOptionChainModel
        {
            get => _selectedOptionChainModel;
            set
            {
                if (value == _selectedOptionChainModel)
                    return;
                _selectedOptionChainModel = value;
                OnPropertyChanged(nameof(SelectedOptionChainModel));
            }
        }

        public double? SelectedVolatility
        {
            get => _selectedVolatility;
            set
            {
                if (value == _selectedVolatility)
                    return;
                _selectedVolatility = value;
                OnPropertyChanged(nameof(SelectedVolatility));
            }
        }

        public override SymbolData AsSymbolData(in QueryContext queryContext) => new SymbolData(GetBuilder());
    }
}
