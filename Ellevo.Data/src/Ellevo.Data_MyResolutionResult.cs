/*
 * Adapts a synchronized market-symbol search so that its outcome is exposed as a MarketSymbolInfo,
 * through the three hooks the base class calls: InitializeFromResult, InitializeFromError and
 * IsSymbolValid. A ChainSymbolInfo result is used as is and remembered for TradeSession and
 * PutCall. Any other MarketSymbolInfo result is wrapped in an adapter. Every other result, and any
 * error, maps to one shared dummy, which IsSymbolValid recognises by reference. The public
 * properties read from Leaf and fall back to null, false or an empty array when Leaf is null.
 */
using System;
using System.Collections.Generic;
using Ellevo.Connectivity;
using QuadeRex;
using QuadeRex.Collections;
using Ellevo.Data.Curve;

namespace Ellevo.Data;

internal class MyResolutionResult : SymbolResolutionResultBase<MarketSymbolInfo>, ChainSymbolInfo, MarketSymbolInfo, MarketSymbol, WithFidGroup, WithAltExchanges, WithExchangeCode, WithTableSupported, WithNodeAttributes, ForCurveBuilder
{
	/// <summary>
	/// Forwards each member to the wrapped info so a plain MarketSymbolInfo can serve where the
	/// full interface set is needed. TradeSession and PutCall come through only when the wrapped
	/// object is also a ChainSymbolInfo, and are null otherwise.
	/// </summary>
	private sealed class MarketSymbolInfoAdapter : ChainSymbolInfo, MarketSymbolInfo, MarketSymbol, WithFidGroup, WithAltExchanges, WithExchangeCode, WithTableSupported, WithNodeAttributes, ForCurveBuilder
	{
		private readonly MarketSymbolInfo _symbolInfo;

		public string Symbol => _symbolInfo.Symbol;

		public string Description => _symbolInfo.Description;

		public string SecurityType => _symbolInfo.SecurityType;

		public string ExchangeCode => _symbolInfo.ExchangeCode;

		public IEnumerable<string> AltExchanges => _symbolInfo.AltExchanges;

		public TradingSession? TradeSession => (_symbolInfo as ChainSymbolInfo)?.TradeSession;

		public TimeZoneInfo TimeZone => _symbolInfo.TimeZone;

		public string ExchangeCurrency => _symbolInfo.ExchangeCurrency;

		public string LotUnit => _symbolInfo.LotUnit;

		public double? ConversionFactor => _symbolInfo.ConversionFactor;

		public DateTime? ExpirationDate => _symbolInfo.ExpirationDate;

		public DateTime? DisplayDate => _symbolInfo.DisplayDate;

		public double? StrikePrice => _symbolInfo.StrikePrice;

		public string PutCall => (_symbolInfo as ChainSymbolInfo)?.PutCall;

		public string Underlier => _symbolInfo.Underlier;

		public string OptionRoot => _symbolInfo.OptionRoot;

		public string DataProvider => _symbolInfo.DataProvider;

		public CurveNodePeriod CurvePeriod => _symbolInfo.CurvePeriod;

		public bool TableSupported => _symbolInfo.TableSupported;

		public bool CurveBuilderViable => _symbolInfo.CurveBuilderViable;

		public string FidGroup => _symbolInfo.FidGroup;

		public ReadOnlyArray<SymbolTreeNodeAttribute> NodeAttributes => _symbolInfo.NodeAttributes;

		public string NativeFrequency => _symbolInfo.NativeFrequency;

		public MarketSymbolInfoAdapter(MarketSymbolInfo symbolInfo)
		{
			// A null argument throws here rather than failing later on the first forwarded read.
			_symbolInfo = symbolInfo ?? throw new NullReferenceException("symbolInfo");
		}
	}

	/// <summary>
	/// Placeholder whose members all return null, false or an empty attribute array; it stands for
	/// a missing or failed result.
	/// </summary>
	private sealed class DummyResult : ChainSymbolInfo, MarketSymbolInfo, MarketSymbol, WithFidGroup, WithAltExchanges, WithExchangeCode, WithTableSupported, WithNodeAttributes, ForCurveBuilder
	{
		public bool TableSupported => false;

		public bool CurveBuilderViable => false;

		public string ExchangeCode => null;

		public DateTime? ExpirationDate => null;

		public DateTime? DisplayDate => null;

		public string OptionRoot => null;

		public string Underlier => null;

		public string SecurityType => null;

		public double? StrikePrice => null;

		public string ExchangeCurrency => null;

		public string Unit => null;

		public string LotUnit => null;

		public double? ConversionFactor => null;

		public string Symbol => null;

		public string Description => null;

		public TimeZoneInfo TimeZone => null;

		public CurveNodePeriod CurvePeriod => null;

		public IEnumerable<string> AltExchanges => null;

		public TradingSession? TradeSession => null;

		public string PutCall => null;

		public string FidGroup => null;

		public string DataProvider => null;

		public ReadOnlyArray<SymbolTreeNodeAttribute> NodeAttributes => EmptyReadOnlyArray<SymbolTreeNodeAttribute>.Instance;

		public string NativeFrequency => null;

		public DummyResult()
		{
		}
	}

	/// <summary>
	/// Set only when the search produced a ChainSymbolInfo; while it is null, TradeSession and
	/// PutCall return null.
	/// </summary>
	private ChainSymbolInfo _chainSymbolInfo;

	/// <summary>
	/// One shared instance, so IsSymbolValid can detect the placeholder by reference identity
	/// alone.
	/// </summary>
	private static readonly ChainSymbolInfo __dummyResult = new DummyResult();

	public string SecurityType => Leaf?.SecurityType;

	public TimeZoneInfo TimeZone => Leaf?.TimeZone;

	public TradingSession? TradeSession => _chainSymbolInfo?.TradeSession;

	public string ExchangeCode => Leaf?.ExchangeCode;

	public IEnumerable<string> AltExchanges => Leaf?.AltExchanges;

	public string ExchangeCurrency => Leaf?.ExchangeCurrency;

	public string LotUnit => Leaf?.LotUnit;

	public double? ConversionFactor => Leaf?.ConversionFactor;

	public DateTime? ExpirationDate => Leaf?.ExpirationDate;

	public DateTime? DisplayDate => Leaf?.DisplayDate;

	public double? StrikePrice => Leaf?.StrikePrice;

	public string PutCall => _chainSymbolInfo?.PutCall;

	public string OptionRoot => Leaf?.OptionRoot;

	public string Underlier => Leaf?.Underlier;

	public string DataProvider => Leaf?.DataProvider;

	public CurveNodePeriod CurvePeriod => Leaf?.CurvePeriod;

	/// <summary>
	/// A null Leaf reports false rather than null.
	/// </summary>
	public bool TableSupported => Leaf?.TableSupported ?? false;

	public string FidGroup => Leaf?.FidGroup;

	public ReadOnlyArray<SymbolTreeNodeAttribute> NodeAttributes => Leaf?.NodeAttributes ?? EmptyReadOnlyArray<SymbolTreeNodeAttribute>.Instance;

	public string NativeFrequency => Leaf?.NativeFrequency;

	public MyResolutionResult(string searchString, SynchronizedResult<MarketSymbol> searchResult)
		: base(searchString, searchResult)
	{
	}

	protected override MarketSymbolInfo InitializeFromResult(MarketSymbol result)
	{
		// The chain check comes first so that the chain object is kept for TradeSession and
		// PutCall before it is returned as a MarketSymbolInfo.
		if (result is ChainSymbolInfo chainSymbolInfo)
		{
			_chainSymbolInfo = chainSymbolInfo;
			return chainSymbolInfo;
		}
		if (!(result is MarketSymbolInfo symbolInfo))
		{
			// Reached for a null result too, since a type pattern never matches null.
			return __dummyResult;
		}
		return new MarketSymbolInfoAdapter(symbolInfo);
	}

	protected override MarketSymbolInfo InitializeFromError(string errorMessage)
	{
		// The error text is not kept here; every error maps to the shared placeholder, which
		// IsSymbolValid treats as invalid.
		return __dummyResult;
	}

	/// <summary>
	/// Valid only for a non-null info that is not the shared placeholder, so adapters and chain
	/// infos pass.
	/// </summary>
	protected override bool IsSymbolValid(MarketSymbolInfo symbolInfo)
	{
		if (symbolInfo != null)
		{
			return !object.ReferenceEquals(__dummyResult, symbolInfo);
		}
		return false;
	}
}
