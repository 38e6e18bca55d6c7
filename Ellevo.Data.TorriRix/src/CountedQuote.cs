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
   /// The shared, reference-counted live quote of a symbol: the symbol is resolved, then the quote row that
   /// <see cref="FetchQuote(string, TimeZoneInfo)"/> advises is followed; the row's properties are the quote's fields.
   /// </summary>
   internal abstract class CountedQuote<TQuote> : RefCountedImpl, Quote
      where TQuote : SingleLiveObject
   {
      /// <summary>Name of the symbol property of every quote row.</summary>
      private const string SymbolPropertyName = "Symbol";

      protected readonly AsyncServerConnection _connection;
      private readonly SymbolResolutionResult _symbolResolutionResult;
      private readonly SymbolEntity _symbol;
      private SymbolEntity _resolvedSymbol;
      private TQuote _quote;

      private static readonly CountedQuoteReaders<TQuote> __readers = CountedQuoteHelpers.CreateReaders<TQuote>(
         typeof(TQuote).GetMethod("CreateSlowReader",
            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static));

      #region Ctors

      protected CountedQuote(
         AsyncServerConnection connection,
         MarketConnection marketConnection,
         SymbolEntity symbol,
         Func<MarketConnection, SymbolEntity, SymbolResolutionResult> resolve,
         Action callOnDispose,
         ReleasingCallback releasingCallback)
         : base(callOnDispose, releasingCallback, 1)
      {
         _symbol = symbol ?? throw new ArgumentNullException(nameof(symbol));
         _connection = connection ?? throw new ArgumentNullException(nameof(connection));
         var marketConnection_ = marketConnection ?? throw new ArgumentNullException(nameof(marketConnection));
         _symbolResolutionResult = resolve(marketConnection_, symbol);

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
            _resolvedSymbol = SubstituteResolvedSymbol(_symbol, resolutionResult, out bool symbolChangedAfterResolution);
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
               RaiseQuoteChangeNotification(SymbolPropertyName);
            }
         }
         else
         {
            RaiseQuoteChangeNotification(null);
         }
      }

      /// <summary>
      /// Advises the quote row of the resolved <paramref name="symbol"/>.
      /// </summary>
      protected abstract TQuote FetchQuote(string symbol, TimeZoneInfo publisherTimeZone);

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
               ? ((Func<TQuote, T>)value)(quote)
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

      #region Locals

      /// <summary>
      /// Returns a SymbolEntity with the resolved symbol name, if this
      /// resolution resulted in a completely different symbol name.
      /// </summary>
      internal static SymbolEntity SubstituteResolvedSymbol(SymbolEntity original,
         SymbolResolutionResult result, out bool changed)
      {
         var resolvedExpression = result.Symbol;

         var originalExpression = SymbolEntityRendering.TryRender(original, null);
         if (!String.IsNullOrEmpty(resolvedExpression) && // Something resolved to a name
             !String.Equals(resolvedExpression, originalExpression))
         {
            // Substitute the symbol expression with its resolved counterpart
            changed = true;
            return original.ReplaceExpression(resolvedExpression);
         }

         changed = false;
         return original;
      }

      #endregion
   }
}
