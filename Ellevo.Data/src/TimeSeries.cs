/*
 * Disposable series of field readers laid on a TimeLine, iterable whole or from a given time;
 * IsInitialized and the Initialized event mark readiness, while Changed and FieldsChanged report
 * updates to data and to the field set.
 */
using QuadeRex;
using System;

namespace Ellevo.Data
{
  public interface TimeSeries : WithFields, System.IDisposable, QuadeRex.Iterable<Ellevo.Data.FieldReader>, WithSynchronizationStatus
  {
    Ellevo.Data.TimeLine TimeLine { get; }
    QuadeRex.Iterator<Ellevo.Data.FieldReader> From(System.DateTime dt);
    bool IsInitialized { get; }
    event System.EventHandler<Ellevo.Data.TimeSeriesChangedEventArgs> Initialized;
    event System.EventHandler<Ellevo.Data.TimeSeriesChangedEventArgs> Changed;
    event System.EventHandler<Ellevo.Data.FieldsChangedEventArgs> FieldsChanged;
  }
}
