using System.Collections.Generic;
using System.Linq;
using Ellevo.Data;
using Storm.Layout;

namespace Storm.Ui
{
    /// <summary>
    /// Several symbols of a history table highlighted together: besides the conversions, their ISO option (a range of
    /// hours is a copy of its own, applied to each symbol's range option).
    /// </summary>
    public class MergedSelectedHistorySymbols : MergedSelectedSymbols
    {
        private readonly RangeIsoOption _isoRange = new RangeIsoOption();
        private BasicIsoOption _isoOption;

        public MergedSelectedHistorySymbols(MarketConnection connection, IEnumerable<SelectedSymbol> symbols)
            : base(connection, symbols)
        {
            var common = Common(s => ((SelectedSymbolCommon)s).IsoOption);
            if (common is RangeIsoOption range)
            {
                _isoRange.From = range.From;
                _isoRange.To = range.To;
                common = _isoRange;
            }
            _isoOption = common ?? BasicIsoOption.All;
        }

        public BasicIsoOption IsoOption
        {
            get => _isoOption;
            set
            {
                if (value == _isoOption)
                    return;
                _isoOption = value;
                OnPropertyChanged(nameof(IsoOption));
            }
        }

    }
}
