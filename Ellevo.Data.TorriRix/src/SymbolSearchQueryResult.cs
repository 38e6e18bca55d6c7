/*
 * Holds one symbol search row as an immutable value. One constructor parses raw query columns
 * (type, session and curve strings, integer flags) through Helpers, and the other takes values
 * that are already typed, which is the one FromSymbolInfoData uses. Both constructors intern the
 * repeated string fields through one shared string cache access. Equality compares most fields,
 * using epsilon comparison for the doubles, while the hash uses only five string fields that
 * Equals also compares.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Strings;
using Ellevo.Data.Curve;

namespace Ellevo.Data.TorriRix
{
	internal readonly struct SymbolSearchQueryResult : WithDataHubNodeType, IEquatable<SymbolSearchQueryResult>
	{
		#region Ctors

		public string Symbol { get; }
		public string Description { get; }
		public string SecurityType { get; }
		public DataHubNodeType? NodeType { get; }
		public string ExchangeCode { get; }
		public IEnumerable<string> AltExchanges { get; }
		public TradingSession? TradeSession { get; }
		public string ExchangeCurrency { get; }
		public string LotUnit { get; }
		public double? ConversionFactor { get; }
		public DateTime? ExpirationDate { get; }
		public DateTime? DisplayDate { get; }
		public double? StrikePrice { get; }
		public string PutCall { get; }
		public string Underlier { get; }
		public string OptionRoot { get; }
		public CurveNodePeriod CurvePeriod { get; }
		public bool CurveBuilderViable { get; }
		public bool TableSupported { get; }
		public string FidGroup { get; }
		public string DataProvider { get; }
		public string NativeFrequency { get; }

		/// <summary>
		/// Takes raw column values: symbol type, trade session and curve period plus forward period
		/// are parsed by Helpers, and the two int? columns are treated as flags.
		/// </summary>
		public SymbolSearchQueryResult(string symbol, string description, string securityType, string symbolType, string exchangeCode, string altExchangeCodes, string tradeSession, string exchangeCurrency, string lotUnit, double? conversionFactor, DateTime? expirationDate, DateTime? displayDate, double? strikePrice, string putCall, string underlier, string optionRoot, string curvePeriod, string forwardPeriod, int? isTableSupported, int? curveBuilderViable, string fidGroup, string dataProvider, string symbolFrequency)
		{
			// Symbol is the only required argument in either constructor; every other argument may
			// be null.
			Symbol = symbol ?? throw new ArgumentNullException(nameof(symbol));
			Description = description;
			NodeType = Helpers.TryParseSymbolType(symbolType);

			// One BeginAccess scope covers every lookup, and the using block ends it. Description,
			// Underlier, OptionRoot and DataProvider are stored without interning.
			using (var cache = SharedStringCache.Instance.BeginAccess())
			{
				SecurityType = cache.Get(securityType);
				ExchangeCode = cache.Get(exchangeCode);
				AltExchanges = Helpers.ParseAltExchangeCodes(in cache, altExchangeCodes);
				ExchangeCurrency = cache.Get(exchangeCurrency);
				LotUnit = cache.Get(lotUnit);
				PutCall = cache.Get(putCall);
				FidGroup = cache.Get(fidGroup);
				// Trimming before the lookup makes values that differ only by surrounding
				// whitespace share one cached string. A null frequency passes through the ?.
				// unchanged.
				NativeFrequency = cache.Get(symbolFrequency?.Trim());
			}

			TradeSession = Helpers.TryParseTradingSession(tradeSession);
			ConversionFactor = conversionFactor;
			ExpirationDate = expirationDate;
			DisplayDate = displayDate;
			StrikePrice = strikePrice;
			Underlier = underlier;
			OptionRoot = optionRoot;
			CurvePeriod = Helpers.TryParseCurvePeriod(curvePeriod, forwardPeriod);
			TableSupported = Helpers.GetTableSupported(isTableSupported);
			// Null and 0 both give false, and any other value, such as 2, gives true.
			CurveBuilderViable = (curveBuilderViable ?? 0) != 0;
			DataProvider = dataProvider;
		}

		public SymbolSearchQueryResult(string symbol, string description, string securityType, DataHubNodeType? symbolType, string exchangeCode, IEnumerable<string> altExchangeCodes, TradingSession? tradeSession, string exchangeCurrency, string lotUnit, double? conversionFactor, DateTime? expirationDate, DateTime? displayDate, double? strikePrice, string putCall, string underlier, string optionRoot, CurveNodePeriod curvePeriod, bool isTableSupported, bool curveBuilderViable, string fidGroup, string dataProvider, string frequency)
		{
			Symbol = symbol ?? throw new ArgumentNullException(nameof(symbol));
			Description = description;
			NodeType = symbolType;

			using (var cache = SharedStringCache.Instance.BeginAccess())
			{
				SecurityType = cache.Get(securityType);
				ExchangeCode = cache.Get(exchangeCode);
				// Takes a sequence rather than a delimited string, so it goes through this
				// struct's own ParseAltExchangeCodes.
				AltExchanges = ParseAltExchangeCodes(altExchangeCodes, cache);
				ExchangeCurrency = cache.Get(exchangeCurrency);
				LotUnit = cache.Get(lotUnit);
				PutCall = cache.Get(putCall);
				FidGroup = cache.Get(fidGroup);
				NativeFrequency = cache.Get(frequency?.Trim());
			}

			TradeSession = tradeSession;
			ConversionFactor = conversionFactor;
			ExpirationDate = expirationDate;
			DisplayDate = displayDate;
			StrikePrice = strikePrice;
			Underlier = underlier;
			OptionRoot = optionRoot;
			CurvePeriod = curvePeriod;
			TableSupported = isTableSupported;
			CurveBuilderViable = curveBuilderViable;
			DataProvider = dataProvider;
		}

		#endregion

		#region Public static methods

		public static SymbolSearchQueryResult FromSymbolInfoData(in SymbolInfoData data)
		{
			// TradeSession is read only when the data implements ChainSymbolInfo, through that
			// interface's converted session. PutCall is read only from ChainSymbolInfoData. For
			// all other data both are null.
			return new SymbolSearchQueryResult(
				symbol: data.SymbolDirect,
				description: data.DescriptionDirect,
				securityType: data.SecurityType,
				symbolType: data.NodeType,
				exchangeCode: data.ExchangeCode,
				altExchangeCodes: data.AltExchanges,
				tradeSession: (data as ChainSymbolInfo)?.TradeSession,
				exchangeCurrency: data.ExchangeCurrency,
				lotUnit: data.LotUnit,
				conversionFactor: data.ConversionFactor,
				expirationDate: (DateTime?)data.ExpirationDate,
				displayDate: (DateTime?)data.DisplayDate,
				strikePrice: data.StrikePrice,
				putCall: (data as ChainSymbolInfoData)?.PutCall,
				underlier: data.Underlier,
				optionRoot: data.OptionRoot,
				curvePeriod: data.CurvePeriod,
				isTableSupported: data.TableSupported,
				curveBuilderViable: data.CurveBuilderViable,
				fidGroup: data.FidGroup,
				dataProvider: data.DataProvider,
				frequency: data.NativeFrequency);
		}

		#endregion

		#region Public methods

		public override bool Equals(object obj)
		{
			return obj is SymbolSearchQueryResult other && Equals(other);
		}

		public bool Equals(SymbolSearchQueryResult other)
		{
			// CurveBuilderViable, DataProvider and NativeFrequency are not compared, so rows
			// differing only in those fields count as equal.
			return string.Equals(Symbol, other.Symbol) &&
			       string.Equals(Description, other.Description) &&
			       string.Equals(SecurityType, other.SecurityType) &&
			       Nullable.Equals(NodeType, other.NodeType) &&
			       string.Equals(ExchangeCode, other.ExchangeCode) &&
			       string.Equals(FidGroup, other.FidGroup) &&
			       Nullable.Equals(TradeSession, other.TradeSession) &&
			       string.Equals(ExchangeCurrency, other.ExchangeCurrency) &&
			       string.Equals(LotUnit, other.LotUnit) &&
			       EpsilonCompare.Equals(ConversionFactor, other.ConversionFactor) &&
			       Nullable.Equals(ExpirationDate, other.ExpirationDate) &&
			       Nullable.Equals(DisplayDate, other.DisplayDate) &&
			       EpsilonCompare.Equals(StrikePrice, other.StrikePrice) &&
			       string.Equals(PutCall, other.PutCall) &&
			       string.Equals(Underlier, other.Underlier) &&
			       string.Equals(OptionRoot, other.OptionRoot) &&
			       CurvePeriod == other.CurvePeriod &&
			       TableSupported == other.TableSupported &&
			       AltExchanges.SequenceEqualEx(other.AltExchanges);
		}

		public override int GetHashCode()
		{
			// All five hashed fields are also compared in Equals, so equal values always produce
			// equal hashes.
			return HashCodeUtils.Combine(Symbol, Description, SecurityType, ExchangeCode, FidGroup);
		}

		public override string ToString()
		{
			// The fallbacks matter only for a default instance, because both constructors reject a
			// null Symbol.
			return Symbol ?? Description ?? "-";
		}

		#endregion

		#region Internal static methods

		/// <summary>
		/// Null gives the shared empty array. A string[] is handed to GetCachedCopy, and any other
		/// sequence is first copied with ToArray and then passed to GetCached.
		/// </summary>
		internal static string[] ParseAltExchangeCodes(IEnumerable<string> strings, StringCache.LockedAccessor cache)
		{
			if (strings == null)
			{
				return EmptyArray<string>.Instance;
			}

			var array = strings as string[];
			if (array != null)
			{
				return SharedStringCacheHelpers.GetCachedCopy(array, cache);
			}

			return SharedStringCacheHelpers.GetCached(strings.ToArray(), cache);
		}

		#endregion
	}
}
