/*
 * Holds one symbol search filter: the chosen symbol type codes, exchanges and data provider items,
 * a description string for each list, and two visibility flags. Every property is set only by the
 * internal constructor, which stores the given references as they are, or through MakeDefault.
 */
using System.Collections.Generic;

namespace Ellevo.Windows.Controls.Data
{
    public class SymbolSearchFilterData
    {
        public IEnumerable<string> SymbolTypes { get; private set; }
        public IEnumerable<string> Exchanges { get; private set; }
        public IEnumerable<IDataProviderItem> DataProviders { get; private set; }
        public string SymbolTypesDescription { get; private set; }
        public string ExchangesDescription { get; private set; }
        public string DataProvidersDescription { get; private set; }
        public bool ShowUnpermissioned { get; private set; }
        public bool ShowExpired { get; private set; }

        internal SymbolSearchFilterData(IEnumerable<string> types, string typesDescription,
            IEnumerable<string> exchanges, string exchangesDescription,
            IEnumerable<IDataProviderItem> dataProviders, string dataProvidersDescription,
            bool showUnpermissioned, bool showExpired)
        {
            SymbolTypes = types;
            Exchanges = exchanges;
            DataProviders = dataProviders;

            SymbolTypesDescription = typesDescription;
            ExchangesDescription = exchangesDescription;
            DataProvidersDescription = dataProvidersDescription;

            ShowUnpermissioned = showUnpermissioned;
            ShowExpired = showExpired;
        }

        internal static SymbolSearchFilterData MakeDefault()
        {
            // The default has no lists or descriptions, hides unpermissioned symbols and shows
            // expired ones, which is exactly the combination SymbolSearchFilterNonEmptyConverter
            // reports as false.
            return new SymbolSearchFilterData(null, null, null, null, null, null, false, true);
        }
    }
}
