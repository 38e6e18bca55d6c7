using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Reflection;
using QuadeRex.Text;
using Ellevo.Connectivity.IpcClient;
using Ellevo.Data;

namespace Ellevo.Data.TorriRix
{
   /// <summary>
   /// The shared, reference-counted live quote of one symbol (Quote/ADVISE_QUOTE once the symbol is resolved).
   /// </summary>
   internal class SymbolCountedQuote : CountedQuote<SymbolCountedQuote.SymbolQuote>
   {
      #region Initialization

      /// <summary>
      /// The live quote row of one symbol; its properties are the quote's fields.
      /// </summary>
      public sealed class SymbolQuote : SingleLiveObject
      {
         public SymbolQuote(string symbol, TimeZoneInfo publisherTimeZone)
         {
            this.Symbol = symbol;
            this.PublisherTimeZone = publisherTimeZone;
         }

         [FieldDataTypeAttribute(FieldDataType.String)]
         [DisplayNameEx("Symbol", "Security or Instrument symbol")]
         public string Symbol { get; }

         [FieldDataTypeAttribute(FieldDataType.String)]
         [DisplayNameEx("Publisher Time Zone", "Data publisher's time zone")]
         public TimeZoneInfo PublisherTimeZone { get; }

         [FieldDataTypeAttribute(FieldDataType.String)]
         [DisplayNameEx("Description", "Symbol description")]
         public string Description => SymbolDescription?.NullIfEmpty() ?? Symbol?.ToString();

         internal string SymbolDescription { get; set; }

         [FieldDataTypeAttribute(FieldDataType.String), DisplayNameEx("Security Type", "Security type")]
         public string SecurityType { get; internal set; }

         [DisplayNameEx("Last", "Latest trade price or value")]
         public double? Last { get; internal set; }

         [DisplayNameEx("Bid", "Bid price")]
         public double? Bid { get; internal set; }

         [DisplayNameEx("Ask", "Ask price")]
         public double? Ask { get; internal set; }

         [DisplayNameEx("Open", "Opening price")]
         public double? Open { get; internal set; }

         [DisplayNameEx("High", "Highest price")]
         public double? High { get; internal set; }

         [DisplayNameEx("Low", "Lowest price")]
         public double? Low { get; internal set; }

         [DisplayNameEx("Close", "Settlement price")]
         public double? Close { get; internal set; }

         [DisplayNameEx("Net Change", "Net change from previous close")]
         public double? NetChange { get; internal set; }

         [DisplayNameEx("Percent Change", "Percent change from previous close")]
         public double? PercentChange { get; internal set; }

         [DisplayNameEx("Volume", "Volume")]
         public long? Volume { get; internal set; }

         [DisplayNameEx("Open Interest", "Open interest")]
         public long? OpenInterest { get; internal set; }

         [FieldDataTypeAttribute(FieldDataType.DateTime), DisplayNameEx("Trade Time", "Time of the latest trade (UTC)")]
         public DateTime? TradeDateTimeUtc { get; internal set; }

         protected override void OnPropertyChanged(string name)
         {
            if (name == null || name == nameof(DownloadStatus))
            {
               // Pass-through DownloadStatus => Status notification
               this.OnPropertyChanged((PropertyChangedEventArgs)null);
            }
            else if (name == nameof(SymbolDescription))
            {
               // Report Description notification on SymbolDescription's behalf
               this.OnPropertyChanged(nameof(Description));
            }
            else
            {
               base.OnPropertyChanged(name);
            }
         }

         public static Func<SymbolQuote, object> CreateSlowReader<T>(Func<SymbolQuote, T> reader)
         {
            return quote => reader(quote);
         }
      }

      #endregion

      #region Ctors

      public SymbolCountedQuote(
         AsyncServerConnection connection,
         MarketConnection marketConnection,
         SymbolEntity symbol,
         Action callOnDispose,
         ReleasingCallback releasingCallback)
         : base(connection, marketConnection, symbol, static (marketConnection_, symbol_) => marketConnection_.Resolve(symbol_), callOnDispose, releasingCallback)
      {
      }

      #endregion

      protected override SymbolQuote FetchQuote(string symbol, TimeZoneInfo publisherTimeZone)
      {
         return _connection.AdviseQuote()
            .Where(row => row.PriceSymbol == symbol &&
                          row.QueryVersion == 3)
            .Select(row => new SymbolQuote(symbol, publisherTimeZone)
            {
               SecurityType = row.SecurityType,
               SymbolDescription = row.SymbolDescription,
               Last = row.Last,
               Bid = row.Bid,
               Ask = row.Ask,
               Open = row.Open,
               High = row.High,
               Low = row.Low,
               Close = row.Close,
               NetChange = row.NetChange,
               PercentChange = row.PercentChange,
               Volume = row.Volume,
               OpenInterest = row.OpenInterest,
               TradeDateTimeUtc = row.TradeDateTimeUtc,
            });
      }
   }
}
