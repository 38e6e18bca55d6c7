/*
 * Exposes live option analytics for one symbol as a reference-counted object. The constructor
 * subscribes to a single-row analytics query filtered by the symbol and the given parameters. Each
 * row is projected into a nested AnalyticsResult, whose property changes are re-raised as this
 * object's own. Getters read through SafeResult, so after release, when OnReleased drops and
 * disposes the result, they return empty values from a shared blank instance instead of failing.
 * The Result setter owns the subscription: replacing or clearing it detaches the handler and
 * disposes the old result.
 */
using System;
using System.ComponentModel;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;

namespace Ellevo.Data.TorriRix
{
  internal class OptionAnalyticsImpl : RefCountedImpl, OptionAnalytics, OptionAnalyticsResult
  {
    private readonly string _symbol;
    private readonly OptionAnalyticsParameters _parameters;
    private readonly AsyncServerConnection _connection;
    private AnalyticsResult _result;

    public event PropertyChangedEventHandler PropertyChanged;

    public OptionAnalyticsImpl(AsyncServerConnection connection, string symbol, OptionAnalyticsParameters parameters, Action callOnDispose, ReleasingCallback releasingCallback)
      : base(callOnDispose, releasingCallback)
    {
      _symbol = symbol;
      _parameters = parameters;
      _connection = connection;

      Subscribe();
    }

    private AnalyticsResult Result
    {
      get => _result;
      set
      {
        // Assigning the same instance again does nothing, so it is neither detached nor disposed.
        if (!ReferenceEquals(value, _result))
        {
          if (_result != null)
          {
            // Detaching before Dispose keeps notifications raised during disposal from reaching
            // this object's listeners.
            _result.PropertyChanged -= OnResultPropertyChanged;
            _result.Dispose();
          }

          _result = value;

          if (_result != null)
          {
            _result.PropertyChanged += OnResultPropertyChanged;
          }
        }
      }
    }

    private AnalyticsResult SafeResult => _result ?? DummyAnalyticsResult;

    private void Subscribe()
    {
      // The price selections are translated to the connectivity enums before being compared with
      // the row fields. The row's call/put value goes through the write-only GvIpcCallPut so it is
      // converted to this namespace's CallPut.
      Result = QueryGenerators.AdviseOptionAnalyticsSingle(_connection)
                              .Where(row => row.PriceSymbol == _symbol)
                              .AddConditionIfNotNull(_parameters.OptionModel, (row, value) => row.OptionModel == value)
                              .AddConditionIfHasValue(OptionAnalyticsHelpers.Translate(_parameters.UnderlierPriceSelection), (row, value) => row.UnderlierPriceSelection == value)
                              .AddConditionIfHasValue(OptionAnalyticsHelpers.Translate(_parameters.ContractPriceSelection), (row, value) => row.ContractPriceSelection == value)
                              .AddConditionIfHasValue(_parameters.InterestRate, (row, value) => row.InterestRate == value)
                              .Select(_ => new AnalyticsResult()
                              {
                                Symbol = _.PriceSymbol,
                                Strike = _.Strike,
                                GvIpcCallPut = _.CallPut,
                                ImpVol = _.ImpVol,
                                Delta = _.Delta,
                                Gamma = _.Gamma,
                                Rho = _.Rho,
                                Theta = _.Theta,
                                Vega = _.Vega,
                                TheoVal = _.TheoVal,
                              });
    }

    /// <summary>
    /// Shared by every instance and never subscribed to or disposed; all its values are null.
    /// </summary>
    private static readonly AnalyticsResult DummyAnalyticsResult = new AnalyticsResult();

    private void OnResultPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      // Any all-properties notification is replaced by the shared AllPropertiesChangedArgs
      // instance, while specific names pass through unchanged.
      PropertyChanged?.Invoke(this, e.IsAllPropertiesArgs() ? NotifyPropertyChangedHelpers.AllPropertiesChangedArgs : e);
    }

    /// <summary>
    /// With no result, as after release, Status reports Completed and ErrorMessage returns null.
    /// </summary>
    public SynchronizationStatus Status => _result?.DownloadStatus.ToSynchronizationStatus() ?? SynchronizationStatus.Completed;
    public string ErrorMessage => _result?.ErrorDescription?.ToString();

    /// <summary>
    /// Falls back to the requested symbol until the result carries one, and again after release.
    /// </summary>
    public string Symbol => SafeResult.Symbol ?? _symbol;
    /// <summary>
    /// Comes from the request parameters, not from the query rows.
    /// </summary>
    public string Underlier => _parameters.Underlier;
    public double? Strike => SafeResult.Strike;
    public CallPut? CallPut => SafeResult.CallPut;
    public double? Delta => SafeResult.Delta;
    public double? Gamma => SafeResult.Gamma;
    public double? Rho => SafeResult.Rho;
    public double? Theta => SafeResult.Theta;
    public double? Vega => SafeResult.Vega;
    public double? ImpVol => SafeResult.ImpVol;
    public double? TheoVal => SafeResult.TheoVal;

    public OptionAnalyticsParameters Parameters => _parameters;

    protected override void OnReleased()
    {
      // Goes through the Result setter, which detaches and disposes the current result.
      Result = null;
    }

    private sealed class AnalyticsResult : SingleLiveObject, OptionAnalyticsResult
    {
      private CallPut? _callPut;

      public string Symbol { get; set; }

      public double? Strike { get; set; }

      /// <summary>
      /// Raises a notification only when the value actually changes, reusing the cached
      /// CallPutPropertyArgs.
      /// </summary>
      public CallPut? CallPut
      {
        get => _callPut;
        private set
        {
          if (value != _callPut)
          {
            _callPut = value;
            OnPropertyChanged(CallPutPropertyArgs);
          }
        }
      }

      public Connectivity.IpcClient.CallPut? GvIpcCallPut
      {
        // The cast maps by underlying value, so both CallPut enums must share numeric values; a
        // null input clears CallPut.
        set
        {
          if (value.HasValue)
          {
            CallPut = (CallPut)value.Value;
          }
          else
          {
            CallPut = null;
          }
        }
      }

      public double? Delta { get; set; }

      public double? Gamma { get; set; }

      public double? Rho { get; set; }

      public double? Theta { get; set; }

      public double? Vega { get; set; }

      public double? ImpVol { get; set; }

      public double? TheoVal { get; set; }

      /// <summary>
      /// A null name is passed on to the base unchanged; only names with the given prefix are
      /// dropped.
      /// </summary>
      protected override void OnPropertyChanged(string name)
      {
        if (name != null && name.StartsWith("Ellevo.Connectivity.IpcClient"))
        {
          return; // these properties will not be updated
        }
        base.OnPropertyChanged(name);
      }

      public static readonly PropertyChangedEventArgs CallPutPropertyArgs = new PropertyChangedEventArgs(nameof(CallPut));
    }
  }
}
