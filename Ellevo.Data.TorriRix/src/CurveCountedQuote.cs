/*
 * Supplies curve quotes for a symbol by wiring a futures-root resolver into the shared
 * CountedQuote base and mapping rows advised by the server connection into CurveQuote objects. The
 * constructor passes the base a static delegate that calls ResolveFuturesRoot on the market
 * connection it is given. FetchQuote filters the advised rows and projects each match into a new
 * CurveQuote. CurveQuote reroutes some change notifications so that computed properties are
 * refreshed.
 */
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
   internal class CurveCountedQuote : CountedQuote<CurveCountedQuote.CurveQuote>
   {
      #region Initialization

      public sealed class CurveQuote : SingleLiveObject
      {
         /// <summary>
         /// Symbol and PublisherTimeZone are fixed here; the remaining fields are filled through
         /// internal setters after construction.
         /// </summary>
         public CurveQuote(string symbol, TimeZoneInfo publisherTimeZone)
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

         [FieldDataTypeAttribute(FieldDataType.String), DisplayNameEx("Resolved Contract", "Resolved contract")]
         public string ResolvedContract { get; internal set; }

         [FieldDataTypeAttribute(FieldDataType.String), DisplayNameEx("Security Type", "Security type")]
         public string SecurityType { get; internal set; }

         [FieldDataTypeAttribute(FieldDataType.DateTime), DisplayName("Curve Update Time")]
         public DateTime? UpdateTimeUtc { get; internal set; }

         /// <summary>
         /// Description has no setter of its own, so a SymbolDescription change is re-raised under
         /// the Description name; any other name goes to the base unchanged.
         /// </summary>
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

         /// <summary>
         /// Boxes the typed reader's result to object, so a reader returning DateTime? yields
         /// either a boxed value or null.
         /// </summary>
         public static Func<CurveQuote, object> CreateSlowReader<T>(Func<CurveQuote, T> reader)
         {
            return quote => reader(quote);
         }
      }

      #endregion

      #region Ctors

      public CurveCountedQuote(
         AsyncServerConnection connection,
         MarketConnection marketConnection,
         SymbolEntity symbol,
         Action callOnDispose,
         ReleasingCallback releasingCallback)
         : base(connection, marketConnection, symbol, static (marketConnection_, symbol_) => marketConnection_.ResolveFuturesRoot(symbol_), callOnDispose, releasingCallback)
      {
      }

      #endregion

      protected override CurveQuote FetchQuote(string symbol, TimeZoneInfo publisherTimeZone)
      {
         // Matching is an exact string comparison on PriceSymbol plus QueryVersion 3, and each
         // matching row builds a fresh CurveQuote.
         return _connection.AdviseQuote()
            .Where(row => row.PriceSymbol == symbol &&
                          row.QueryVersion == 3)
            .Select(row => new CurveQuote(symbol, publisherTimeZone)
            {
               SecurityType = row.SecurityType,
               SymbolDescription = row.SymbolDescription,
               ResolvedContract = row.ResolvedContract,
               UpdateTimeUtc = row.CurveUpdateTime,
            });
      }
   }
}
