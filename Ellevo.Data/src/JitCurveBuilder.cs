using System;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Text;
using QuadeRex.Functional;
using Ellevo.Data.Curve;

namespace Ellevo.Data
{
	// The following is a node in the ForwardCurveSymbolResolutionTree
	// that is created and returned by the JIT curve builder in order
	// to facilitate globally sharing the results already derived to
	// be able to build yet another JIT curve. By returning this 
	// result object from the builder, we not only get the derived
	// curve as the "final" result expected, but we also have all
	// the results incrementally derived available as as part of the
	// resolution tree for purposes of cache augmentation and tree augmentation
	// on the client.
	//
	internal class CombinedForwardCurveRootResolutionResult : ForwardCurveRootResolutionResult, MarketSymbolInfo
	{
		////////////////////////////////////////////////////////////////////
		// Construction...

		public CombinedForwardCurveRootResolutionResult(
			string									searchString,
			ForwardCurveRootResolutionResult		rootResolutionResult,
			SynchronizedResult<MarketSymbol>		marketSymbolResult
		) :
		base(
			searchString,
			new CombinedResultAdapter(rootResolutionResult, marketSymbolResult)
		)
		{
		}

		////////////////////////////////////////////////////////////////////
		// MarketSymbolInfo Implementation...

		public new string						ExchangeCode			=> base.ExchangeCode ?? _marketSymbolInfo?.ExchangeCode;
		public DateTime?						ExpirationDate			=> _marketSymbolInfo?.ExpirationDate;
		public DateTime?						DisplayDate				=> _marketSymbolInfo?.DisplayDate;
		public string							OptionRoot				=> _marketSymbolInfo?.OptionRoot;
		public string							Underlier				=> _marketSymbolInfo?.Underlier;
		public double?							StrikePrice				=> _marketSymbolInfo?.StrikePrice;
		public string							ExchangeCurrency		=> _marketSymbolInfo?.ExchangeCurrency;
		public string							LotUnit					=> _marketSymbolInfo?.LotUnit;
		public double?							ConversionFactor		=> _marketSymbolInfo?.ConversionFactor;
		public TimeZoneInfo						TimeZone				=> _marketSymbolInfo?.TimeZone;
		public CurveNodePeriod					CurvePeriod				=> _marketSymbolInfo?.CurvePeriod;
		public new IEnumerable<string>			AltExchanges			=> _marketSymbolInfo?.AltExchanges;
		public override string					FidGroup				=> _marketSymbolInfo?.FidGroup ?? base.FidGroup;
		public string							DataProvider			=> _marketSymbolInfo?.DataProvider;
		public ReadOnlyArray<SymbolTreeNodeAttribute>	NodeAttributes			=> _marketSymbolInfo?.NodeAttributes ?? EmptyReadOnlyArray<SymbolTreeNodeAttribute>.Instance;
		public string							NativeFrequency			=> _marketSymbolInfo?.NativeFrequency;

		////////////////////////////////////////////////////////////////////
		// SynchronizedResult Overrides...

		protected override RootSymbolInfo InitializeFromResult(MarketSymbol result)
		{
			_marketSymbolInfo = (MarketSymbolInfo) result;
			return base.InitializeFromResult(result);
		}

		////////////////////////////////////////////////////////////////////
		// Private adapter class...

		sealed class CombinedResultAdapter :
			SynchronizedResult<RootSymbolInfo>,
			WithSynchronizationStatus,
			INotifyPropertyChanged,
			WithErrorCode,
			IDisposable,
			RootSymbolInfo,
			MarketSymbolInfo,
			WithNodeAttributes
		{
			////////////////////////////////////////////////////////////////
			// Construction...

			public CombinedResultAdapter(ForwardCurveRootResolutionResult rootResult, SynchronizedResult<MarketSymbol> symbolResult)
			{
				_rootResult = rootResult ?? throw new ArgumentNullException(nameof(rootResult));
				_symbolResult = symbolResult ?? throw new ArgumentNullException(nameof(symbolResult));
				_combinedStatus = new CombinedSynchronizationStatus(_rootResult, _symbolResult);

				NodeAttributes = EmptyReadOnlyArray<SymbolTreeNodeAttribute>.Instance;

				if (_combinedStatus.Status == SynchronizationStatus.Stable)
				{
					InitializeFromResults();
				}
				else
				{
					_combinedStatus.PropertyChanged += OnCombinedStatusChanged;
				}
			}

			// Initialize from the status of the underlying root resolution...
			void OnCombinedStatusChanged(object sender, PropertyChangedEventArgs e)
			{
				if (WithSynchronizationStatusHelpers.StatusPropertyArgs.MatchesWith(e, true)
					&& (_combinedStatus.Status == SynchronizationStatus.Stable))
				{
					InitializeFromResults();
					PropertyChanged?.RaiseAllPropertiesChanged(this);
				}
				else
					PropertyChanged?.Invoke(this, e);
			}

			// Derive the combined result from the status of the underlying root resolution...
			void InitializeFromResults()
			{
				if (_rootResult.IsValidSymbol ?? false)
					_root = _rootResult;

				_symbol = _symbolResult.Result as MarketSymbolInfo;

				if ((_root != null) && (_symbol != null))
				{
					NodeAttributes = SymbolTreeNodeAttributes.Get(
						SymbolTreeNodeAttributes.Symbol,
						SymbolTreeNodeAttributes.Root
					);
				}
			}

			////////////////////////////////////////////////////////////////
			// SynchronizedResult Implementation...

			public RootSymbolInfo				Result			=> _root != null && _symbol != null ? this : null;
			public SynchronizationStatus		Status			=> _combinedStatus.Status;
			public string						ErrorMessage	=> _combinedStatus.ErrorMessage;
			int?								WithErrorCode.ErrorCode			
																=> _symbolResult.ErrorCode;

			public event PropertyChangedEventHandler PropertyChanged;

			////////////////////////////////////////////////////////////////
			// MarketSymbol Implementation...

			public string						Symbol					=> _root?.Symbol				?? _symbol?.Symbol;
			public string						Description				=> _root?.Description			?? _symbol?.Description;
			public string						SecurityType			=> _root?.SecurityType			?? _symbol?.SecurityType;

			////////////////////////////////////////////////////////////////
			// MarketSymbolInfo Implementation...

			public string						ExchangeCode			=> _root?.ExchangeCode			?? _symbol?.ExchangeCode;
			public string						ExchangeName			=> _root?.ExchangeName;
			public string						ExchangeGroup			=> _root?.ExchangeGroup;

			public IEnumerable<string>			AltExchanges			=> _symbol?.AltExchanges;
			public TimeZoneInfo					TimeZone				=> _symbol?.TimeZone;

			public TradingSession?				TradeSession			=> _root?.TradeSession;
			public string						TradeSessionName		=> _root?.TradeSessionName;
			public string						ExchangeCurrency		=> _symbol?.ExchangeCurrency;

			public string						LotUnit					=> _symbol?.LotUnit;
			public double?						ConversionFactor		=> _symbol?.ConversionFactor;
			public DateTime?					ExpirationDate			=> _symbol?.ExpirationDate;
			public DateTime?					DisplayDate				=> _symbol?.DisplayDate;
			public double?						StrikePrice				=> _symbol?.StrikePrice;
			public string						PutCall					=> (_symbol as ChainSymbolInfo)?.PutCall;
			public string						Underlier				=> _symbol?.Underlier;
			public string						OptionRoot				=> _symbol?.OptionRoot;
			public string						DataProvider			=> _symbol?.DataProvider;
			public CurveNodePeriod				CurvePeriod				=> _symbol?.CurvePeriod;

			public bool							TableSupported			=> _root?.TableSupported		?? _symbol?.TableSupported ?? false;

			////////////////////////////////////////////////////////////////
			// RootSymbolInfo Implementation...

			public bool							CurveBuilderViable		=> _root?.CurveBuilderViable	?? false;

			////////////////////////////////////////////////////////////////
			// UserPermissioning Implementation...

			public bool?						IsProprietary			=> _root?.IsProprietary;
			public bool?						IsOptionOnly			=> _root?.IsOptionOnly;
			public bool?						HasOptionChain			=> _root?.HasOptionChain;
			public bool							IsUserPermissioned		=> _root?.IsUserPermissioned ?? false;

			////////////////////////////////////////////////////////////////
			// WithFidGroup...

			public string						FidGroup				=> _symbol?.FidGroup ?? _root?.FidGroup;

			////////////////////////////////////////////////////////////////
			// WithNodeAttributes...

			public ReadOnlyArray<SymbolTreeNodeAttribute>	NodeAttributes	{ get; private set; }

			////////////////////////////////////////////////////////////////
			// MarketSymbolInfo Implementation

			public string						NativeFrequency			=> _symbol.NativeFrequency;

			////////////////////////////////////////////////////////////////
			// IDisposable Implementation...

			public void Dispose()
			{
				_rootResult.Dispose();
				_symbolResult.Dispose();
				_combinedStatus.Dispose();
				_combinedStatus.PropertyChanged -= OnCombinedStatusChanged;
				PropertyChanged = null;
			}

			////////////////////////////////////////////////////////////////
			// Fields...

			readonly ForwardCurveRootResolutionResult	_rootResult;
			readonly SynchronizedResult<MarketSymbol>	_symbolResult;
			readonly CombinedSynchronizationStatus		_combinedStatus;

			RootSymbolInfo								_root;
			MarketSymbolInfo							_symbol;
		}


		////////////////////////////////////////////////////////////////////
		// Fields...

		MarketSymbolInfo		_marketSymbolInfo;
	}

	// The following type (and it's non-public helper) is returned as
	// the result of a symbol resolution requested of a JIT curve builder.
	// It will resolve to the root symbol info.
	//
	// This class is also used internally by the JIT curve builder to
	// resolve and derive JIT curves from another, more general JIT
	// curve. For example: you could ask for a Brent front month curve, 
	// which would resolve the root market into a curve broker capable
	// of generating a Brent front month curve. But this class can
	// also be used to ask that same broker to yet again derive a seperate
	// curve for the same security, but with a different security type maybe,
	// or even a different curve frequency -- which would not be available
	// at the root. We get all the derivation results back and can possibly
	// use them in the cache to avoid subsequent trips back to the server.
	//
	internal class ForwardCurveRootResolutionResult : SymbolResolutionResultBase<RootSymbolInfo>, RootSymbolInfo
	{
		////////////////////////////////////////////////////////////////////
		// Construction...

		public ForwardCurveRootResolutionResult(string searchString, RootSymbolSearchResult searchResult) :
		base(
			searchString,
			new SyncResultAdapter(searchString, searchResult)
		)
		{
		}

		protected ForwardCurveRootResolutionResult(string searchString, SynchronizedResult<RootSymbolInfo> searchResult) : 
		base(searchString, searchResult)
		{
		}

		////////////////////////////////////////////////////////////////////
		// SymbolResolutionResultBase<RootSymbolInfo> Overrides ...

		protected override RootSymbolInfo		InitializeFromResult(MarketSymbol result)
			=> result as RootSymbolInfo ?? __dummyResult;

		protected override RootSymbolInfo		InitializeFromError(string errorMessage)
			=> __dummyResult;

		protected override bool					IsSymbolValid(RootSymbolInfo symbolInfo)
		{
			return 
				(symbolInfo != null)
				&& (! ReferenceEquals(__dummyResult, symbolInfo));
		}

		////////////////////////////////////////////////////////////////////
		// MarketSymbolInfo Implementation...

		public string					ExchangeCode			=> Leaf?.ExchangeCode;
		public string					ExchangeName			=> Leaf?.ExchangeName;
		public string					ExchangeGroup			=> Leaf?.ExchangeGroup;
		public string					TradeSessionName		=> Leaf?.TradeSessionName;
		public TradingSession?			TradeSession			=> Leaf?.TradeSession;

		////////////////////////////////////////////////////////////////////
		// MarketSymbol Implementation...

		public string					SecurityType			=> Leaf?.SecurityType;

		////////////////////////////////////////////////////////////////////
		// UserPermissioning Implementation...

		public bool?					IsProprietary			=> Leaf?.IsProprietary;
		public bool?					IsOptionOnly			=> Leaf?.IsOptionOnly;
		public bool?					HasOptionChain			=> Leaf?.HasOptionChain;
		public IEnumerable<string>		AltExchanges			=> Leaf?.AltExchanges ?? EmptyEnumerable<string>.Instance;
		public virtual string			FidGroup				=> Leaf?.FidGroup;
		public bool						IsUserPermissioned		=> Leaf?.IsUserPermissioned ?? false;
		public bool						TableSupported			=> Leaf?.TableSupported ?? false;

		////////////////////////////////////////////////////////////////////
		// Dummy Result (used when no matching root symbol is found)
		private 
		static readonly RootSymbolInfo __dummyResult = new DummyResult();

		sealed class DummyResult : RootSymbolInfo
		{
			public string					Symbol					=> null;
			public string					Description				=> null;

			public string					ExchangeCode			=> null;
			public string					ExchangeName			=> null;
			public string					ExchangeGroup			=> null;
			public string					TradeSessionName		=> null;
			public TradingSession?			TradeSession			=> null;

			public string					SecurityType			=> null;

			public bool?					IsProprietary			=> null;
			public bool?					IsOptionOnly			=> null;
			public bool?					HasOptionChain			=> null;
			public bool						IsEditable				=> false;

			public bool						IsUserPermissioned		=> false;
			public string					FidGroup				=> null;
			public bool						TableSupported			=> false;

			public bool						CurveBuilderViable		=> false;
			public IEnumerable<string>		AltExchanges			=> null;
		}

		////////////////////////////////////////////////////////////////////
		// Private adapter class...

		sealed class SyncResultAdapter : 
			SynchronizedResult<RootSymbolInfo>,
			WithSynchronizationStatus,
			INotifyPropertyChanged,
			WithErrorCode,
			IDisposable
		{
			public SyncResultAdapter(string searchString, RootSymbolSearchResult searchResult)
			{
				_searchString = searchString ?? throw new ArgumentNullException(nameof(searchString));
				_searchResult = searchResult;

				if (! TryInitializeFromResult())
					_searchResult.PropertyChanged += OnSearchResultPropertyChanged;
			}

			public RootSymbolInfo					Result					{ get; private set; } 
			public SynchronizationStatus			Status					{ get; private set; }
			public string							ErrorMessage			{ get; private set; } 
			int?									WithErrorCode.ErrorCode	=> null;

			public event PropertyChangedEventHandler PropertyChanged;

			void OnSearchResultPropertyChanged(object sender, PropertyChangedEventArgs e)
			{
				TryInitializeFromResult();
				PropertyChanged?.RaiseAllPropertiesChanged(this);
			}

			bool	TryInitializeFromResult()
			{
				var status = _searchResult.Status;

				if (status == SynchronizationStatus.Stable)
				{
					Status		= SynchronizationStatus.Stable;
					ErrorMessage= null;

					var results = _searchResult.Results;

					if (!results.Any())
						Result	= __dummyResult;
					else
					{
						// Prefer an exact match, even if there are multiple listings...
						RootSymbolInfo found = null;

						foreach (var rs in _searchResult.Results.OfType<RootSymbolInfo>())
						{
							if (_searchString.CaseInsensitiveEquals(rs.Symbol))
								found = found.PreferDailySession(rs);
						}

						Result = found ?? __dummyResult;
					}

					return true;
				}
				else
				{
					Status		= status;
					ErrorMessage= _searchResult.ErrorMessage;
					Result		= null;

					return false;
				}
			}

			public void	Dispose()
					=> _searchResult.Dispose();

			readonly string						_searchString;
			readonly RootSymbolSearchResult		_searchResult;
		}
	}
}
