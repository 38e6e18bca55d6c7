/*
 * Turns the items of a live symbol query into Leaf market symbols for one search, but only while
 * the time-zone source, the query and the enabled-exchange map all report Synchronized. Each leaf
 * gets its permission flag from the enabled exchanges, its time zone from TimeZones, and its node
 * attributes from an optional provider or from the item itself. Non-empty result lists go to an
 * optional cache writer under the search string. On top of the base class's sources it also
 * listens to TimeZones, and it hooks that source only while this result has listeners.
 */
using System;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Text;

namespace Ellevo.Data.TorriRix
{
	internal class PlainSymbolSearchResult : SymbolSearchResultBase<SymbolInfoData, MarketSymbol>, SymbolSearchResult
	{
		private readonly TimeZones _timeZones;
		private readonly SymbolInfoDataCacheWriter _cacheWriter;
		private readonly Func<SymbolInfoData, ReadOnlyArray<SymbolTreeNodeAttribute>> _attributesProvider;

		public PlainSymbolSearchResult(string searchString, TimeZones timeZones, LiveList<SymbolInfoData> dataQuery,
			LiveMap<string, Exchange> enabledExchanges, SymbolInfoDataCacheWriter cacheWriter)
			: base(searchString, dataQuery, enabledExchanges)
		{
			_timeZones = timeZones;
			_cacheWriter = cacheWriter;
		}

		/// <summary>
		/// This overload always passes a null cache writer, so results built through it are never
		/// written to a cache.
		/// </summary>
		public PlainSymbolSearchResult(string searchString, TimeZones timeZones, LiveList<SymbolInfoData> dataQuery,
			LiveMap<string, Exchange> enabledExchanges, Func<SymbolInfoData, ReadOnlyArray<SymbolTreeNodeAttribute>> attributesProvider, bool localSymbolsSupported)
			: this(searchString, timeZones, dataQuery, enabledExchanges, (SymbolInfoDataCacheWriter)null)
		{
			_attributesProvider = attributesProvider;
		}

		public System.Collections.Generic.IEnumerable<MarketSymbol> Results => ResultsProxy;

		protected override System.Collections.Generic.IEnumerable<MarketSymbol> ResultsInternal
		{
			get
			{
				// Status here includes _timeZones, so the result stays empty until time zones are
				// loaded, even if the query already has items.
				if (Status != SynchronizationStatus.Synchronized)
				{
					return EmptyEnumerable<MarketSymbol>.Instance;
				}

				var results = new System.Collections.Generic.List<Leaf>();
				var exchanges = EnabledExchanges;
				var dataSource = DataQuery.Items;
				foreach (var data in dataSource)
				{
					var isUserPermissioned = data.GetIsUserPermissioned(exchanges);
					Connectivity.IpcClient.TradeSession? tradeSession = null;
					string putCall = null;
					// Only chain symbols carry put/call and trade session; for every other item
					// both stay null on the leaf.
					if (data is ChainSymbolInfo chainSymbol)
					{
						putCall = chainSymbol.PutCall.NullIfEmpty();
						if (chainSymbol.TradeSession.HasValue)
						{
							tradeSession = (Connectivity.IpcClient.TradeSession)chainSymbol.TradeSession.Value;
						}
					}

					var timeZone = Helpers.GetTimeZone(_timeZones, data.ExchangeCode, data.AltExchanges);
					// With no attributes provider, as with the first constructor, the leaf takes
					// the item's own NodeAttributes.
					var item = new Leaf(isUserPermissioned, null, null)
					{
						ConversionFactor = data.ConversionFactor,
						Description = data.Description,
						ExchangeCurrency = data.ExchangeCurrency,
						ExchangeCode = data.ExchangeCode,
						AltExchanges = data.AltExchanges,
						ExpirationDate = data.ExpirationDate,
						DisplayDate = data.DisplayDate,
						LotUnit = data.LotUnit,
						OptionRoot = data.OptionRoot,
						SecurityType = data.SecurityType,
						StrikePrice = data.StrikePrice,
						Symbol = data.Symbol,
						TimeZone = timeZone,
						Underlier = data.Underlier,
						CurvePeriod = data.CurvePeriod,
						FidGroup = data.FidGroup,
						PutCall = putCall,
						TradeSession = tradeSession,
						CurveBuilderViable = data.CurveBuilderViable,
						NodeAttributes = _attributesProvider?.Invoke(data) ?? data.NodeAttributes,
						DataProvider = data.DataProvider,
					};

					results.Add(item);
				}

				// An empty query result is returned as the shared empty enumerable and is not
				// passed to the cache writer.
				if (results.Count > 0)
				{
					_cacheWriter?.Write(SearchString, results);

					results.TrimExcess();
					return results;
				}

				return EmptyEnumerable<MarketSymbol>.Instance;
			}
		}

		public override SynchronizationStatus Status => WithSynchronizationStatusHelpers.GetAggregatedStatus(
			_timeZones, DataQuery, EnabledExchanges);

		public override string ErrorMessage => WithSynchronizationStatusHelpers.GetAggregatedErrorMessage(
			_timeZones, DataQuery, EnabledExchanges);

		/// <summary>
		/// A time-zone status change can switch the whole result set on or off, so the proxy is
		/// reset and all properties are reported changed; error-message changes are only forwarded.
		/// </summary>
		private void OnTimeZonesChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			if (NotifyPropertyChangedHelpers.MatchesWith(WithSynchronizationStatusHelpers.StatusPropertyArgs, e, true))
			{
				ResetResultsProxy();
				RaisePropertyChanged(NotifyPropertyChangedHelpers.AllPropertiesChangedArgs);
			} else if (NotifyPropertyChangedHelpers.MatchesWith(WithSynchronizationStatusHelpers.ErrorMessagePropertyArgs, e, true))
			{
				RaisePropertyChanged(e);
			}
		}

		protected override void OnFirstPropertyChangedHandlerAdded()
		{
			base.OnFirstPropertyChangedHandlerAdded();
			_timeZones.PropertyChanged += OnTimeZonesChanged;
		}

		protected override void OnAllPropertyChangedHandlersRemoved()
		{
			_timeZones.PropertyChanged -= OnTimeZonesChanged;
			base.OnAllPropertyChangedHandlersRemoved();
		}
	}
}
