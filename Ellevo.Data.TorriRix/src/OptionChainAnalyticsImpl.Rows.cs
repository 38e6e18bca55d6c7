/*
 * Models one strike of an option chain. OptionChainAnalyticsRowImpl pairs a strike and its ATM
 * index with a call-side and a put-side Row, and raises PropertyChanged whenever an internal
 * setter replaces one of them. Row holds per-contract greeks, prices and volumes as nullable
 * values and formats prices with a lazily chosen format. RowKey orders rows by ATM index, then by
 * call/put. Interface members read the same backing fields as the public properties.
 */
using System;
using System.ComponentModel;
using System.Linq.Expressions;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;

namespace Ellevo.Data.TorriRix
{
    internal class OptionChainAnalyticsRowImpl : OptionChainAnalyticsRow, INotifyPropertyChanged
    {
        private int _atmIndex;
        int OptionChainAnalyticsRow.AtmIndex => _atmIndex;
        public int AtmIndex
        {
            get { return _atmIndex; }
            // The event fires on every assignment, even when the new value equals the old one.
            internal set { _atmIndex = value; RaisePropertyChanged("AtmIndex");}
        }

        private double _strike;
        double OptionChainAnalyticsRow.Strike => _strike;
        public double Strike
        {
            get { return _strike; }
            internal set { _strike = value; RaisePropertyChanged("Strike");}
        }

        private Row _callSide;
        ContractOptionAnalytics OptionChainAnalyticsRow.CallSide => _callSide;
        /// <summary>
        /// The interface exposes this side as ContractOptionAnalytics, while the public property
        /// returns the concrete Row.
        /// </summary>
        public Row CallSide
        {
            get { return _callSide; }
            internal set { _callSide = value; RaisePropertyChanged("CallSide");}
        }

        private Row _putSide;
        ContractOptionAnalytics OptionChainAnalyticsRow.PutSide => _putSide;
        public Row PutSide
        {
            get { return _putSide; }
            internal set { _putSide = value; RaisePropertyChanged("PutSide"); }
        }

        private void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }

    public class Row : ContractOptionAnalytics, IPriceFormattable
    {
        private CallPut? _callPut;
        CallPut? ContractOptionAnalytics.CallPut => _callPut;
        public CallPut? CallPut { get { return _callPut; } set { _callPut = value; } }

        public string PriceSymbol { get; set; }

        public int? AtmIndex { get; set; }
        public double? Strike { get; set; }

        public double? Delta { get; set; }
		public double? Gamma { get; set; }
        public double? Rho { get; set; }
        public double? Theta { get; set; }
        public double? Vega { get; set; }
        public double? ImpVol { get; set; }

        public double? TheoVal { get; set; }
        public double? Last { get; set; }
        public double? Bid { get; set; }
        public double? Ask { get; set; }
        public double? Settle { get; set; }
        public double? Close { get; set; }
        public double? MostRecent { get; set; }

        public long? Volume { get; set; }
        public long? OpenInterest { get; set; }

        internal PriceBaseCode? MrvPriceBaseCode { get; set; }
        internal PriceBaseCode? ClosePriceBaseCode { get; set; }
        internal PriceBaseCode? LastPriceBaseCode { get; set; }

		public void Clear()
        {
            PriceSymbol = null;
            AtmIndex = null;
            CallPut = null;
            Strike = null;
            Delta = null;
            Gamma = null;
            Rho = null;
            Theta = null;
            Vega = null;
            ImpVol = null;
            TheoVal = null;
            Last = null;
            Bid = null;
            Ask = null;
            Settle = null;
            Close = null;
            MostRecent = null;
		}

        /// <summary>
        /// A row counts as empty only when AtmIndex is null, so it is empty right after Clear,
        /// whatever its other fields hold.
        /// </summary>
        public bool Empty()
        {
            return !AtmIndex.HasValue;
        }

        private StaticPriceFormat _priceFormat;

        /// <summary>
        /// Built on first use and then cached. The first non-null code among MrvPriceBaseCode,
        /// ClosePriceBaseCode and LastPriceBaseCode wins, else Fraction256_10000; with Mrv null and
        /// Close set, Close's code is used. Base codes set after the first Format call do not
        /// change the cached format.
        /// </summary>
        private StaticPriceFormat EnsurePriceFormat()
        {
            return _priceFormat ?? (_priceFormat = PriceFormatUtils.Make(MrvPriceBaseCode ?? ClosePriceBaseCode ?? LastPriceBaseCode ?? PriceBaseCode.Fraction256_10000));
        }

        public string Format(double price, PriceFormatType formatType, string overrideFormat = null, bool separateThousands = false)
        { 
            return EnsurePriceFormat().Format(price, formatType, overrideFormat, separateThousands);
        }
    }

    public class RowKey : IComparable<RowKey>
    {
        public int AtmIndex { get; set; }
        public CallPut CallPut { get; set; }

        /// <summary>
        /// Orders by AtmIndex first and uses CallPut only to break ties, so a key with AtmIndex 1
        /// sorts before one with AtmIndex 2 whatever the side, and two keys compare equal only when
        /// both fields match.
        /// </summary>
        public int CompareTo(RowKey other)
        {
            var atmOrdering = AtmIndex.CompareTo(other.AtmIndex);
            return atmOrdering == 0 ? CallPut.CompareTo(other.CallPut) : atmOrdering;
        }
    }
}
