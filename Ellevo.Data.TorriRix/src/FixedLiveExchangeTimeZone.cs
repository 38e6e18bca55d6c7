using System.ComponentModel;

namespace Ellevo.Data.TorriRix {
  /// <summary>
  /// Represents a time zone of a specified exchange for which no live data subscription is required. The current value
  /// of Status is equal to <see cref="SynchronizationStatus.Live"/>, the value of ErrorMessage will be null, NeverSet
  /// is never returned, and no real subscription is made (e.g., the server is never queried about this class' time
  /// zone).
  /// </summary>
  internal sealed class FixedLiveExchangeTimeZone : StaticExchangeTimeZone, LiveExchangeTimeZone {
    public FixedLiveExchangeTimeZone(LiveExchangeTimeZone exchangeTimeZone) : base(exchangeTimeZone.ExchangeTimeZone) {
    }

    public SynchronizationStatus Status => SynchronizationStatus.Live;
    public string? ErrorMessage => null;

    // event is not supposed to be raised
    public event PropertyChangedEventHandler PropertyChanged {
      add {}
      remove {}
    }

    public void Dispose() {
      // nop
    }
  }
}
