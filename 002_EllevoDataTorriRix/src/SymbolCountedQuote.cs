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
   internal class SymbolCountedQuote : RefCountedImpl, Quote
   {
      private readonly AsyncServerConnection _connection;
      private readonly SymbolResolutionResult _symbolResolutionResult;
      private readonly SymbolEntity _symbol;
      private SymbolEntity _resolvedSymbol;
      private SymbolQuote _quote;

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

      private static readonly CountedQuoteReaders<SymbolQuote> __readers = CountedQuoteHelpers.CreateReaders<SymbolQuote>(
         typeof(SymbolQuote).GetMethod(nameof(SymbolQuote.CreateSlowReader),
            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static));

      #endregion

      #region Ctors

      public SymbolCountedQuote(
         AsyncServerConnection connection,
         MarketConnection marketConnection,
         SymbolEntity symbol,
         Action callOnDispose,
         ReleasingCallback releasingCallback)
         : base(callOnDispose, releasingCallback, 1)
      {
         _symbol = symbol ?? throw new ArgumentNullException(nameof(symbol));
         _connection = connection ?? throw new ArgumentNullException(nameof(connection));
         var marketConnection_ = marketConnection ?? throw new ArgumentNullException(nameof(marketConnection));
         _symbolResolutionResult = marketConnection_.Resolve(symbol);

         if (_symbolResolutionResult.IsValidSymbol.HasValue)
         {
            this.HandleResolvedSymbol(_symbolResolutionResult);
         }
         else
         {
            _symbolResolutionResult.PropertyChanged += this.OnResolvedSymbolPropertyChanged;
         }
      }

      public static IEnumerable<Field> AllFields => new List<Field>(__readers.SlowReaders.Keys);

      #endregion

      #region Event Handlers

      private void OnResolvedSymbolPropertyChanged(object sender, PropertyChangedEventArgs e)
      {
         var symbolValid = _symbolResolutionResult.IsValidSymbol;
         if (symbolValid != null)
         {
            _symbolResolutionResult.PropertyChanged -= this.OnResolvedSymbolPropertyChanged;
         }

         if (symbolValid == true)
         {
            // Symbol has been resolved
            this.HandleResolvedSymbol(_symbolResolutionResult);
         }
         else
         {
            // Forward sync status notifications before symbol has been resolved
            this.PassThroughPropertyChange(e.PropertyName);
         }
      }

      private void HandleResolvedSymbol(SymbolResolutionResult resolutionResult)
      {
         if (_symbolResolutionResult != null && _symbolResolutionResult.IsValidSymbol == true)
         {
            _resolvedSymbol = CurveCountedQuote.SubstituteResolvedSymbol(_symbol, resolutionResult, out bool symbolChangedAfterResolution);
            this.FetchQuote(_symbolResolutionResult.Symbol,
               _symbolResolutionResult.TryGetTimeZone() ?? TimeZoneInfo.Local,
               symbolChangedAfterResolution);
         }
      }

      private void FetchQuote(string resolvedSymbolName, TimeZoneInfo publisherTimeZone,
         bool symbolNameChanged)
      {
         var roSymbol = _resolvedSymbol ?? _symbol;
         string symbol = SymbolEntityRendering.TryRender(roSymbol, null) ?? resolvedSymbolName;

         if (!String.IsNullOrEmpty(symbol))
         {
            _quote = this.FetchQuote(symbol, publisherTimeZone);
            _quote.PropertyChanged += this.OnQuotePropertyChanged;
            if (symbolNameChanged)
            {
               RaiseQuoteChangeNotification(nameof(SymbolQuote.Symbol));
            }
         }
         else
         {
            RaiseQuoteChangeNotification(null);
         }
      }

      private SymbolQuote FetchQuote(string symbol, TimeZoneInfo publisherTimeZone)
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

      private void OnQuotePropertyChanged(object sender, PropertyChangedEventArgs e)
      {
         this.RaiseQuoteChangeNotification(e?.PropertyName);
      }

      private void RaiseQuoteChangeNotification(string propertyName)
      {
         Action<Quote, Field> change = this.Changed;
         if (change != null)
         {
            if (propertyName == null)
            {
               // Property unspecified - throw everything we've got
               change(this, null);
            }
            else if (__readers.NamesToFields.TryGetValue(propertyName, out Field field))
            {
               // We have an IQuote field mapping for this property name, so just Changed on this field
               change(this, field);
               return;
            }
         }

         this.PassThroughPropertyChange(propertyName);
      }

      /// <summary>
      /// Passes through any other notification we get, such as Status or ErrorMessage.
      /// </summary>
      private void PassThroughPropertyChange(string propertyName)
      {
         PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
         if (propertyChanged == null)
            return;

         switch (propertyName)
         {
            case null:
               propertyChanged(this, NotifyPropertyChangedHelpers.AllPropertiesChangedArgs);
               break;

            case nameof(WithSynchronizationStatus.Status):
               propertyChanged(this, WithSynchronizationStatusHelpers.StatusPropertyArgs);
               break;

            case nameof(WithSynchronizationStatus.ErrorMessage):
               propertyChanged(this, WithSynchronizationStatusHelpers.ErrorMessagePropertyArgs);
               break;
         }
      }

      private void OnPropertyChanged(PropertyChangedEventArgs args = null)
      {
         this.PropertyChanged?.Invoke(this, args ?? NotifyPropertyChangedHelpers.AllPropertiesChangedArgs);
      }

      #endregion

      protected override void OnReleased()
      {
         _symbolResolutionResult.PropertyChanged -= this.OnResolvedSymbolPropertyChanged;
         var quote = System.Threading.Interlocked.Exchange(ref _quote, null);
         if (quote != null)
         {
            quote.PropertyChanged -= this.OnQuotePropertyChanged;
            quote.Dispose();
         }
      }

      #region WithSynchronizationStatus

      /// <inheritdoc/>
      public SynchronizationStatus Status
      {
         get
         {
            var quote = _quote;
            if (quote != null)
            {
               return Helpers.ToSynchronizationStatus(quote.DownloadStatus);
            }

            var resolutionStatus = _symbolResolutionResult.Status;
            if (resolutionStatus == SynchronizationStatus.Success)
            {
               return _symbolResolutionResult.IsValidSymbol == true &&
                      !String.IsNullOrEmpty(_symbolResolutionResult.Symbol)
                  ? SynchronizationStatus.Success
                  : SynchronizationStatus.Error;
            }

            return resolutionStatus;
         }
      }

      /// <inheritdoc/>
      public string ErrorMessage
      {
         get
         {
            var quote = _quote;
            if (quote != null)
            {
               return quote.ErrorDescription?.ToString();
            }

            if (_symbolResolutionResult.Status == SynchronizationStatus.Success)
            {
               if (_symbolResolutionResult.IsValidSymbol == true)
               {
                  return String.IsNullOrEmpty(_symbolResolutionResult.Symbol)
                     ? "Invalid symbol name."
                     : null;
               }

               return "Symbol not found.";
            }

            return _symbolResolutionResult.ErrorMessage;
         }
      }

      #endregion

      #region Quote

      /// <inheritdoc/>
      public IEnumerable<Field> Fields => new List<Field>(__readers.SlowReaders.Keys);

      /// <inheritdoc/>
      public event Action<Quote, Field> Changed;

      public event Action<Quote> FieldsChanged
      {
         add { }
         remove { }
      }

      /// <inheritdoc/>
      public event PropertyChangedEventHandler PropertyChanged;

      /// <inheritdoc/>
      public T Get<T>(Field<T> field)
      {
         var quote = _quote;
         if (quote != null)
         {
            return __readers.FieldReaders.TryGetValue(field, out var value)
               ? ((Func<SymbolQuote, T>)value)(quote)
               : default;
         }
         else if (CountedQuoteHelpers.FieldComparer.Equals(field, Ellevo.Data.Fields.Symbol) ||
                  CountedQuoteHelpers.FieldComparer.Equals(field, Ellevo.Data.Fields.Description))
         {
            return (T)(object)((object)_resolvedSymbol ?? _symbol).ToString();
         }
         else if (CountedQuoteHelpers.FieldComparer.Equals(field, Ellevo.Data.Fields.PublisherTimeZone))
         {
            return (T)(object)TryGetPublisherTimeZone(_symbolResolutionResult);
         }
         else
         {
            return default;
         }
      }

      /// <inheritdoc/>
      public object GetSlow(Field field)
      {
         var quote = _quote;
         if (quote != null)
         {
            return __readers.SlowReaders.TryGetValue(field, out var value)
               ? value(quote) : null;
         }
         else if (CountedQuoteHelpers.FieldComparer.Equals(field, Ellevo.Data.Fields.Symbol) ||
                  CountedQuoteHelpers.FieldComparer.Equals(field, Ellevo.Data.Fields.Description))
         {
            return ((object)_resolvedSymbol ?? _symbol).ToString();
         }
         else if (CountedQuoteHelpers.FieldComparer.Equals(field, Ellevo.Data.Fields.PublisherTimeZone))
         {
            return TryGetPublisherTimeZone(_symbolResolutionResult);
         }
         else
         {
            return null;
         }
      }

      private static TimeZoneInfo TryGetPublisherTimeZone(SymbolResolutionResult resolutionResult)
      {
         return resolutionResult.Status == SynchronizationStatus.Success &&
                resolutionResult.IsValidSymbol == true
            ? resolutionResult.TryGetTimeZone() ?? TimeZoneInfo.Local
            : null;
      }

      #endregion

   }
}
