/*
 * Keeps a sorted, filtered list of chain symbols for one underlier entity, loaded from an
 * asynchronous server query and exposed through two read-only views. The constructor stores its
 * inputs, builds both views over one backing list and calls Subscribe. Subscribe picks a futures
 * query for Root entities or a futures-options query for Underlier entities. When that query
 * reports completion, the response handler refills the list through the matching filter and
 * comparer, records the outcome in Status and ErrorMessage, disposes the query and raises
 * PropertyChanged for all properties. Handlers attach through locked accessors and are read once
 * per notification.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Collections;
using System.Linq;
using QuadeRex.Functional;

namespace Ellevo.Data.TorriRix
{
    /// <summary>
    /// The release action given to the constructor is handed straight to RefCountedImpl.
    /// </summary>
    internal class LiveSymbolChainSymbolsImpl : RefCountedImpl, LiveSymbolChainSymbols
    {
        readonly AsyncServerConnection _connection;
        readonly MarketConnection _marketConnection;
        readonly ChainUnderlierEntity _symbol;

        /// <summary>
        /// The single backing list is cleared and refilled in place on each completed response,
        /// never replaced, so both views built over it in the constructor keep referring to the
        /// same instance.
        /// </summary>
        readonly List<ChainSymbolInfo> _symbols;
        readonly SymbolsView _symbolsReadOnly;

        readonly ReadOnlyCollectionEx<ChainSymbolInfo> _symbolsInfoReadOnly;

        public LiveSymbolChainSymbolsImpl(AsyncServerConnection connection, MarketConnection marketConnection, ChainUnderlierEntity symbol, Action onReleasedAction) : base(onReleasedAction)
        {
            _marketConnection = marketConnection;
            _connection = connection;
            _symbol = symbol;
            _symbols = new List<ChainSymbolInfo>();
            _symbolsReadOnly = new SymbolsView(_symbols);
            _symbolsInfoReadOnly = new ReadOnlyCollectionEx<ChainSymbolInfo>(_symbols);
            // The condition delegates are created once here, before Subscribe, so the response
            // handler reuses the same delegate instances instead of converting a method group on
            // each response.
            FuturesChainConditionDelegate = FuturesChainCondition;
            FutureOptionsChainConditionDelegate = FutureOptionsChainCondition;
            Subscribe();
        }

        /// <summary>
        /// Symbols exposes the list through SymbolsView as SymbolEntity items, while SymbolsInfo
        /// exposes the ChainSymbolInfo items themselves.
        /// </summary>
        public IReadOnlyListEx<SymbolEntity> Symbols => _symbolsReadOnly;

        public IReadOnlyListEx<ChainSymbolInfo> SymbolsInfo => _symbolsInfoReadOnly;

        /// <summary>
        /// Cached once per type; GetSortDelegate returns it for entity types other than Root and
        /// Underlier.
        /// </summary>
        private static readonly Comparison<ChainSymbolInfo> DefaultComparerDelegate = DefaultComparer;

        /// <summary>
        /// Status moves from Pending to Success or Failed; ErrorMessage is null except after a
        /// failure, when it holds the query's error description or the unknown-underlier text.
        /// </summary>
        public SynchronizationStatus Status { get; private set; }
        public string ErrorMessage { get; private set; }

        #region INotifyPropertyChanged Members

        /// <inheritdoc />
        public event PropertyChangedEventHandler PropertyChanged
        {
            add
            {
                // Adding and removing under the instance lock keeps two concurrent subscribers
                // from losing each other's handler during the combine or remove.
                lock (this)
                {
                    _propertyChanged += value;
                }
            }
            remove
            {
                lock (this)
                {
                    _propertyChanged -= value;
                }
            }
        }

        private event PropertyChangedEventHandler _propertyChanged;

        #endregion

        private void Subscribe()
        {
            // Reset to Pending with no error before a query is chosen, so the notification at the
            // end of Subscribe reports Pending when a query was started.
            ErrorMessage = null;
            Status = SynchronizationStatus.Pending;

            AsyncQueryResult<ChainSymbolInfoData> chain = null;

            // The two checks pick the query: Root matches rows by option root with security type
            // F, Underlier by underlier with security type FO; any other type leaves chain null.
            if (_symbol.UnderlierType == ChainUnderlierType.Root)
            {
                chain = GetRootQuery(_connection, _symbol.Expression, _symbol.TradeSession);
            }

            if (_symbol.UnderlierType == ChainUnderlierType.Underlier)
            {
                chain = GetUnderlierQuery(_connection, _symbol.Expression, _symbol.TradeSession);
            }

            if (chain != null)
            {
                // The handler acts only on Completed or Failed; any other download state falls
                // through the switch untouched, so Status stays Pending until a final state
                // arrives.
                chain.ResponseReceived += update =>
                {
                    switch (chain.DownloadStatus)
                    {
                        case DownloadStatus.Completed:

                            // Clearing first makes each completed response replace the list rather
                            // than append to it; rows then pass the type's filter, spare capacity
                            // is released and the list is sorted with the matching comparer. The
                            // rows are copied out before chain.Dispose runs, and Status and
                            // ErrorMessage are set before listeners are notified so they read the
                            // new values.
                            _symbols.Clear();
                            _symbols.AddRange(chain.Where(GetConditionalDelegate()));
                            _symbols.TrimExcess();
                            _symbols.Sort(GetSortDelegate());
                            ErrorMessage = null;
                            Status = SynchronizationStatus.Success;
                            chain.Dispose();
                            OnPropertyChanged(NotifyPropertyChangedHelpers.AllPropertiesChangedArgs);
                            break;
                        case DownloadStatus.Failed:
                            // On failure the list keeps its previous contents; only the error text
                            // and Status change before the query is disposed.
                            ErrorMessage = chain.ErrorDescription.AsString();
                            Status = SynchronizationStatus.Failed;
                            chain.Dispose();
                            OnPropertyChanged(NotifyPropertyChangedHelpers.AllPropertiesChangedArgs);
                            break;
                    }
                };
            }
            else
            {
                ErrorMessage = "Unknown underlier type.";
                Status = SynchronizationStatus.Failed;
            }
            // Raised on every path out of Subscribe, reporting either Pending after a query starts
            // or Failed for an unknown type; the handler notifies again once a final state
            // arrives.
            OnPropertyChanged(NotifyPropertyChangedHelpers.AllPropertiesChangedArgs);
        }

        /// <summary>
        /// Builds the async query for a futures chain: rows whose OptionRoot equals root,
        /// SecurityType is "F" and TradeSession equals session cast to TradeSession, each mapped to
        /// ChainSymbolInfoData with renamed fields such as PriceSymbol to Symbol, Strike to
        /// StrikePrice and DisplayContractExpDate to DisplayDate. session defaults to zero.
        /// </summary>
        private static AsyncQueryResult<ChainSymbolInfoData> GetRootQuery(AsyncServerConnection connection,
            string root, TradingSession session = 0)
            => QueryGenerators.GetChainSymbols(connection)
                              .Async
                              .Where(row => (row.OptionRoot == root)
                                            && row.SecurityType == "F"
                                            && row.TradeSession == (TradeSession)session
                              )
                              .Select(row => new ChainSymbolInfoData
                              {
                                  Symbol = row.PriceSymbol,
                                  Description = row.SymbolDescription,
                                  ExchangeCode = row.ExchangeCode,
                                  ExpirationDate = row.ExpirationDate,
                                  OptionRoot = row.OptionRoot,
                                  Underlier = row.Underlier,
                                  SecurityType = row.SecurityType,
                                  StrikePrice = row.Strike,
                                  ExchangeCurrency = row.ExchangeCurrency,
                                  LotUnit = row.LotUnit,
                                  ConversionFactor = row.ConvFactor,
                                  PutCall = row.PutCallUnderlier,
                                  DisplayDate = row.DisplayContractExpDate,
                                  TradeSession = row.TradeSession
                              });

        /// <summary>
        /// Same projection as GetRootQuery, but rows are matched by Underlier and by security type
        /// "FO" for options on futures.
        /// </summary>
        private static AsyncQueryResult<ChainSymbolInfoData> GetUnderlierQuery(AsyncServerConnection connection
            , string underlier, TradingSession session = 0)
            => QueryGenerators.GetChainSymbols(connection)
                              .Async
                              .Where(row => (row.Underlier == underlier)
                                            && row.SecurityType == "FO"
                                            && row.TradeSession == (TradeSession)session
                              )
                              .Select(row => new ChainSymbolInfoData
                              {
                                  Symbol = row.PriceSymbol,
                                  Description = row.SymbolDescription,
                                  ExchangeCode = row.ExchangeCode,
                                  ExpirationDate = row.ExpirationDate,
                                  OptionRoot = row.OptionRoot,
                                  SecurityType = row.SecurityType,
                                  StrikePrice = row.Strike,
                                  ExchangeCurrency = row.ExchangeCurrency,
                                  LotUnit = row.LotUnit,
                                  ConversionFactor = row.ConvFactor,
                                  PutCall = row.PutCallUnderlier,
                                  Underlier = row.Underlier,
                                  DisplayDate = row.DisplayContractExpDate,
                                  TradeSession = row.TradeSession
                              });

        /// <summary>
        /// Chooses the filter applied to query rows by entity type; types other than Underlier and
        /// Root get the Tautology delegate from QuadeRex.Functional.
        /// </summary>
        private Func<ChainSymbolInfo, bool> GetConditionalDelegate()
        {
            if (_symbol.UnderlierType == ChainUnderlierType.Underlier)
            {
                return FutureOptionsChainConditionDelegate;
            }

            if (_symbol.UnderlierType == ChainUnderlierType.Root)
            {
                return FuturesChainConditionDelegate;
            }

            return QuadeRex.Functional.Functions.Delegates<ChainSymbolInfo>.Tautology;
        }

        /// <summary>
        /// Root chains keep each non-null entry, because BasicCondition decides on symbolInfo being
        /// non-null alone.
        /// </summary>
        private bool FuturesChainCondition(ChainSymbolInfo symbolInfo)
            => BasicCondition(symbolInfo, _symbol.Expression ?? string.Empty, "f", _symbol.TradeSession);

        /// <summary>
        /// Options entries must also carry a PutCall of exactly one character and a strike price:
        /// PutCall "C" with a strike passes, while a null or two-character PutCall, or a missing
        /// strike, drops the entry.
        /// </summary>
        private bool FutureOptionsChainCondition(ChainSymbolInfo symbolInfo)
            => BasicCondition(symbolInfo, _symbol.Expression ?? string.Empty, "fo", _symbol.TradeSession)
               && (symbolInfo.PutCall is { Length: 1 })
               && (symbolInfo.StrikePrice.HasValue);

        private static readonly Comparison<ChainSymbolInfo> FuturesChainComparerDelegate = FuturesChainComparer;
        private static readonly Comparison<ChainSymbolInfo> FutureOptionsChainComparerDelegate = FutureOptionsChainComparer;

        /// <summary>
        /// Picks the comparer that matches the filter chosen by GetConditionalDelegate, so each
        /// entity type is sorted by the rules for its own rows.
        /// </summary>
        private Comparison<ChainSymbolInfo> GetSortDelegate()
        {
            if (_symbol.UnderlierType == ChainUnderlierType.Underlier)
            {
                return FutureOptionsChainComparerDelegate;
            }

            if (_symbol.UnderlierType == ChainUnderlierType.Root)
            {
                return FuturesChainComparerDelegate;
            }

            return DefaultComparerDelegate;
        }

        /// <summary>
        /// Reads the handler field once into a local, so a handler removed on another thread
        /// between the check and the call cannot leave a null to invoke.
        /// </summary>
        private void OnPropertyChanged(PropertyChangedEventArgs args)
        {
            PropertyChangedEventHandler handler = _propertyChanged;
            handler?.Invoke(this, args);
        }

        private readonly Func<ChainSymbolInfo, bool> FuturesChainConditionDelegate;
        private readonly Func<ChainSymbolInfo, bool> FutureOptionsChainConditionDelegate;

        private static bool BasicCondition(ChainSymbolInfo symbolInfo, string rootSymbol, string securityType,
                                          TradingSession tradeSession)
            => symbolInfo is not null;

        /// <summary>
        /// Orders by Symbol ordinally; the null-conditional reads let null entries through, and
        /// CompareOrdinal places a null symbol before any string.
        /// </summary>
        private static int DefaultComparer(ChainSymbolInfo x, ChainSymbolInfo y)
        {
            var sx = x?.Symbol;
            var sy = y?.Symbol;
            return string.CompareOrdinal(sx, sy);
        }

        /// <summary>
        /// Orders futures by expiration date, then display date, then symbol. A null result from
        /// IsEitherNull means compare further, and any value it gives for the two entries is
        /// returned. A pair of dates decides only when both are present and differ; otherwise the
        /// next key is tried.
        /// </summary>
        private static int FuturesChainComparer(ChainSymbolInfo x
                                            , ChainSymbolInfo y)
        {
            var isEitherNull = x.IsEitherNull(y);

            if (!isEitherNull.HasValue)
            {
                var dateX = x.ExpirationDate;
                var dateY = y.ExpirationDate;
                isEitherNull = dateX.IsEitherNull(dateY);
                if (!isEitherNull.HasValue)
                {
                    var comparisonResult = dateX.Value.CompareTo(dateY.Value);

                    if (comparisonResult != 0)
                    {
                        return comparisonResult;
                    }
                }

                var displayX = x.DisplayDate;
                var displayY = y.DisplayDate;
                isEitherNull = displayX.IsEitherNull(displayY);
                if (!isEitherNull.HasValue)
                {
                    var comparisonResult = displayX.Value.CompareTo(displayY);

                    if (comparisonResult != 0)
                    {
                        return comparisonResult;
                    }
                }

                // Symbols are compared by numeric suffix first: MinValue (only x has a suffix)
                // maps to -1, MaxValue (only y has one) maps to 1, and a -1 or 1 from differing
                // suffixes leaves the switch and is returned below. Equal suffixes, with both
                // strings then trimmed, or no suffix on either side fall back to an ordinal
                // comparison. For example ESZ9 against ESH10 gives -1 since 9 is less than 10,
                // while ESZ5 against ESH5 compares ESZ with ESH and gives a positive result.
                var sMinX = x.Symbol;
                var sMinY = y.Symbol;
                isEitherNull = sMinX.IsEitherNull(sMinY);
                if (!isEitherNull.HasValue)
                {
                    isEitherNull = NumericSuffixComparison(ref sMinX, ref sMinY);
                    switch (isEitherNull)
                    {
                        case int.MinValue:
                            return -1;
                        case int.MaxValue:
                            return 1;
                        case 0:
                        case null:
                            return string.CompareOrdinal(sMinX, sMinY);
                    }
                }
            }

            // Returns the entry-level IsEitherNull value, the symbol-level one, or the -1 or 1
            // suffix sign that left the switch.
            return isEitherNull ?? 0;
        }

        /// <summary>
        /// Orders options by PutCall ordinally, then by strike through EpsilonCompare with 1e-09 as
        /// the epsilon, then by Symbol; the first nonzero result decides. For example a C entry
        /// sorts before a P entry whatever their strikes.
        /// </summary>
        private static int FutureOptionsChainComparer(ChainSymbolInfo x, ChainSymbolInfo y)
        {
            var isEitherNull = x.IsEitherNull(y);

            if (!isEitherNull.HasValue)
            {
                isEitherNull = string.CompareOrdinal(x.PutCall, y.PutCall);
                if (isEitherNull.HasValue && isEitherNull.Value != 0)
                {
                    return isEitherNull.Value;
                }

                isEitherNull = EpsilonCompare.Compare(x.StrikePrice, y.StrikePrice, 1e-09);
                if (isEitherNull.HasValue && isEitherNull.Value != 0)
                {
                    return isEitherNull.Value;
                }

                return string.CompareOrdinal(x.Symbol, y.Symbol);

            }

            return isEitherNull ?? 0;
        }

        /// <summary>
        /// Split numeric suffix
        /// </summary>
        /// <param name="s1">containing only the alphabetic prefix part.</param>
        /// <param name="s2">containing only the alphabetic prefix part.</param>
        private static int? NumericSuffixComparison(ref string s1, ref string s2)
        {
            // Returns null when neither string ends in digits, MaxValue when only s2 does,
            // MinValue when only s1 does, and otherwise the sign of the difference between the two
            // suffix values. The strings are trimmed to their prefixes only on that last path; on
            // the others they are left as given.
            var suffixNum1 = ExtractSufixNumber(s1);
            var suffixNum2 = ExtractSufixNumber(s2);

            if (suffixNum1.IsEmpty)
            {
                return suffixNum2.IsEmpty ? (int?)null : int.MaxValue;
            }

            if (suffixNum2.IsEmpty)
            {
                return int.MinValue;
            }

            suffixNum1.TrimDigits(ref s1);
            suffixNum2.TrimDigits(ref s2);
            return Math.Sign(suffixNum1.Value - suffixNum2.Value);
        }

        /// <summary>
        /// Reads digits backward from the end, building the value by powers of ten until the first
        /// non-digit: for ESZ25, 5 and then 2 give 25 with two digits. A string with no trailing
        /// digit gives an empty SuffixNumber, and so does an empty string or one made only of
        /// digits, because the loop ends without meeting a non-digit and returns default.
        /// </summary>
        private static SuffixNumber ExtractSufixNumber(string s)
        {
            var number = 0;
            var factor = 1;
            var numDigit = 0;
            var slen = s.Length - 1;
            for (var i = 0; i < s.Length; i++)
            {
                var ch = s[slen - i];
                if (char.IsDigit(ch))
                {
                    number += factor * (ch - '0');
                    factor *= 10;
                    ++numDigit;
                }
                else
                {
                    return new SuffixNumber(number, numDigit);
                }
            }

            return default;
        }

        /// <summary>
        /// Holds a parsed numeric suffix and its digit count; a NumDigits of zero or less marks no
        /// suffix, and Value is then forced to 0.
        /// </summary>
        private readonly struct SuffixNumber
        {
            public readonly int Value;
            public readonly int NumDigits;

            public SuffixNumber(int value, int numDigits)
            {
                NumDigits = numDigits;
                Value = NumDigits <= 0 ? 0 : value;
            }

            public bool IsEmpty => NumDigits <= 0;

            /// <summary>
            /// Cuts the last NumDigits characters off s, leaving an empty string when nothing would
            /// remain; it returns false and leaves s untouched when there is no suffix.
            /// </summary>
            public bool TrimDigits(ref string s)
            {
                if (NumDigits <= 0) return false;
                var idx = s.Length - NumDigits;
                s = idx <= 0 ? string.Empty : s.Substring(0, idx);
                return true;
            }
        }
    }
}
