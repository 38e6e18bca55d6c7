/*
 * Presents one SymbolSearchQueryResult, together with a time zone and node attributes, as a
 * MarketSymbolInfo whose properties read straight through to the stored struct. Equality has two
 * paths. Against another MarketSymbolInfoImpl it compares the whole struct plus the time zone and
 * attributes, and against any other MarketSymbolInfo it compares the interface properties one by
 * one, using epsilon comparison for doubles. FromSymbolInfoData converts cached symbol data,
 * choosing the chain variant for chain rows.
 */
using System;
using System.Collections.Generic;
using QuadeRex;
using QuadeRex.Collections;
using Ellevo.Data.Curve;

namespace Ellevo.Data.TorriRix
{
	internal class MarketSymbolInfoImpl : MarketSymbolInfo
	{
		#region Private fields

		/// <summary>
		/// A readonly struct holding every field value that the properties below expose.
		/// </summary>
		private readonly SymbolSearchQueryResult _symbolData;

		#endregion

		#region Ctor

        public TimeZoneInfo TimeZone { get; }
		public ReadOnlyArray<SymbolTreeNodeAttribute> NodeAttributes { get; }

		public MarketSymbolInfoImpl(SymbolSearchQueryResult symbolData, TimeZoneInfo timeZone, ReadOnlyArray<SymbolTreeNodeAttribute> nodeAttributes)
		{
			_symbolData = symbolData;
			TimeZone = timeZone;
			NodeAttributes = nodeAttributes;
		}

		#endregion

		#region Readonly properties

		public string Symbol => _symbolData.Symbol;
		public string Description => _symbolData.Description;
		public string SecurityType => _symbolData.SecurityType;
		public DataHubNodeType? NodeType => _symbolData.NodeType;
		public string ExchangeCode => _symbolData.ExchangeCode;
		public IEnumerable<string> AltExchanges => _symbolData.AltExchanges;
		public TradingSession? TradeSession => _symbolData.TradeSession;
		public string ExchangeCurrency => _symbolData.ExchangeCurrency;
		public string LotUnit => _symbolData.LotUnit;
		public double? ConversionFactor => _symbolData.ConversionFactor;
		public DateTime? ExpirationDate => _symbolData.ExpirationDate;
		public DateTime? DisplayDate => _symbolData.DisplayDate;
		public double? StrikePrice => _symbolData.StrikePrice;
		public string PutCall => _symbolData.PutCall;
		public string Underlier => _symbolData.Underlier;
		public string OptionRoot => _symbolData.OptionRoot;
		public CurveNodePeriod CurvePeriod => _symbolData.CurvePeriod;
		public bool CurveBuilderViable => _symbolData.CurveBuilderViable;
		public bool TableSupported => _symbolData.TableSupported;
		public string FidGroup => _symbolData.FidGroup;
		public string DataProvider => _symbolData.DataProvider;
		public string NativeFrequency => _symbolData.NativeFrequency;

		#endregion

		#region Public methods

		public override bool Equals(object obj)
		{
			return obj is MarketSymbolInfo other && Equals(other);
		}

		public bool Equals(MarketSymbolInfo other)
		{
			if (other == null) return false;
			// This fast path also covers ChainSymbolInfoImpl instances, since FromSymbolInfoData
			// returns them as MarketSymbolInfoImpl.
			if (other is MarketSymbolInfoImpl self)
			{
				if (ReferenceEquals(this, self)) return true;
				// The struct comparison already includes NodeType, TradeSession and PutCall.
				return _symbolData.Equals(self._symbolData) && TimeZone.Equals(self.TimeZone) && NodeAttributes.Equals(self.NodeAttributes);
			}

			// This path leaves out NodeType, CurveBuilderViable, DataProvider, NativeFrequency and
			// TimeZone. PutCall and TradeSession are compared only when the other object is a
			// ChainSymbolInfo.
			return string.Equals(Symbol, other.Symbol) &&
			       string.Equals(Description, other.Description) &&
			       string.Equals(SecurityType, other.SecurityType) &&
			       string.Equals(ExchangeCode, other.ExchangeCode) &&
			       string.Equals(FidGroup, other.FidGroup) &&
			       string.Equals(ExchangeCurrency, other.ExchangeCurrency) &&
			       string.Equals(LotUnit, other.LotUnit) &&
			       EpsilonCompare.Equals(ConversionFactor, other.ConversionFactor) &&
			       ExpirationDate.Equals(other.ExpirationDate) &&
			       DisplayDate.Equals(other.DisplayDate) &&
			       EpsilonCompare.Equals(StrikePrice, other.StrikePrice) &&
			       string.Equals(Underlier, other.Underlier) &&
			       string.Equals(OptionRoot, other.OptionRoot) &&
			       CurvePeriod == other.CurvePeriod &&
			       TableSupported == other.TableSupported &&
			       AltExchanges.SequenceEqualEx(other.AltExchanges) &&
			       NodeAttributes.Equals(other.NodeAttributes) &&
			       (!(other is ChainSymbolInfo otherChain) || (string.Equals(PutCall, otherChain.PutCall) && TradeSession == otherChain.TradeSession));
		}

		public override int GetHashCode()
		{
			// The hash comes only from the struct, so two instances that are equal on the fast
			// path also hash equal.
			return _symbolData.GetHashCode();
		}

		public override string ToString()
		{
			return _symbolData.ToString();
		}

		#endregion

		#region Public static methods

		public static MarketSymbolInfoImpl FromSymbolInfoData(in SymbolInfoData data)
		{
			var symbolData = SymbolSearchQueryResult.FromSymbolInfoData(in data);
			// The chain variant is picked from the runtime type of the data. Time zone and node
			// attributes are taken from the data as is, not recomputed.
			return data is ChainSymbolInfoData chainData
				? new ChainSymbolInfoImpl(symbolData, chainData.TimeZone, chainData.NodeAttributes)
				: new MarketSymbolInfoImpl(symbolData, data.TimeZone, data.NodeAttributes);
		}

		#endregion
	}
}
