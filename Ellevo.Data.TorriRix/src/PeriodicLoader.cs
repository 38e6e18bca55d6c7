using QuadeRex;
using QuadeRex.Diagnostics;
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Ellevo.Data.TorriRix
{
   /// <summary>
   /// Tool for loading data at regular (configurable) interval basis.
   /// </summary>
   /// <typeparam name="T">Type of the value being loaded</typeparam>
   public class PeriodicLoader<T> : WithSynchronizationStatus, IDisposable
   {
      #region fields

      readonly AsyncTimer _timer;
      readonly SynchronizationContext _makersContext;
      readonly Func<CancellationToken, Task<T>> _loader;
      readonly TraceSource _traceSource;

      readonly static TraceSource __defaultSource = new TraceSource(nameof(PeriodicLoader<T>), SourceLevels.All);

      #endregion

      #region construction

      /// <summary>
      /// Initializes instance of <see cref="PeriodicLoader{T}"/> with specified <paramref name="loader"/> and
      /// optional <paramref name="name"/>, which is used as the name of its trace source.
      /// </summary>
      public PeriodicLoader(Func<CancellationToken, Task<T>> loader, string name = null) : this(loader, string.IsNullOrEmpty(name) ? __defaultSource : TraceSources.New(name))
      {
      }

      /// <summary>
      /// Initializes instance of <see cref="PeriodicLoader{T}"/> with specified <paramref name="loader"/> and
      /// <paramref name="traceSource"/>.
      /// </summary>
      public PeriodicLoader(Func<CancellationToken, Task<T>> loader, TraceSource traceSource)
      {
         ExceptionHelpers.ThrowIfNull(loader, nameof(loader));
         ExceptionHelpers.ThrowIfNull(traceSource, nameof(traceSource));

         _timer = new AsyncTimer(LoadContentAsync);
         _loader = loader;
         _makersContext = SynchronizationContext.Current;
         _traceSource = traceSource;

         SetStatus(SynchronizationStatus.Success);
      }

      #endregion

      #region properties

      /// <summary>
      /// the latest loaded value.
      /// </summary>
      public T LatestValue { get; private set; }


      /// <summary>
      /// Last time the <see cref="LatestValue"/> was loaded.
      /// </summary>
      public DateTime LastCheckDate { get; private set; }


      /// <summary>
      /// The last time it took to load the latest value.
      /// </summary>
      public TimeSpan LastLoadingTime { get; private set; }

      /// <summary>
      /// The time period to execute the timer.
      /// </summary>
      public TimeSpan Period => _timer.Period;

      /// <summary>
      /// The time period to execute the timer expressed in milliseconds.
      /// </summary>
      public int PeriodMillis => _timer.PeriodMillis;


      #endregion

      #region public methods

      /// <summary>
      /// Starts this instance.
      /// </summary>
      /// <param name="dueTimeMillis">Number of milliseconds to execute first call.</param>
      /// <param name="periodMillis">Number of milliseconds between calls, or
      /// <see cref="Timeout.Infinite"/> if calls should not be executed periodically.</param>
      public void Start(int dueTimeMillis, int periodMillis)
      {
         _traceSource.TraceInformation("Starting.");
         _timer.Start(dueTimeMillis, periodMillis);
      }

      /// <summary>
      /// Starts this instance.
      /// </summary>
      /// <param name="dueTime">Time to execute first call.</param>
      /// <param name="period">Time between periodic calls. Must be greater that zero, or
      /// must be <see cref="TimeSpan.MaxValue"/>.</param>
      public void Start(TimeSpan dueTime, TimeSpan period)
      {
         _traceSource.TraceInformation("Starting.");
         _timer.Start(dueTime, period);
      }

      /// <summary>
      /// Stops its timer.
      /// </summary>
      public void Stop()
      {
         _timer.Stop();
         _traceSource.TraceInformation("Stopped.");
      }

      #endregion

      #region private methods

      private async Task LoadContentAsync(CancellationToken token)
      {
         token.ThrowIfCancellationRequested();

         //a value to restore in case cancellation occurs.
         var statusBackup = Status;
         var errorBackup = ErrorMessage;

         SetStatus(SynchronizationStatus.Loading);
         NotifyStatusChanged();


         var sw = Stopwatch.StartNew();
         var previousValue = LatestValue;

         try
         {
            _traceSource.TraceInformation("Loading new value.");
            var value = await _loader(token).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();

            LatestValue = value;
            SetStatus(SynchronizationStatus.Success);
         }
         catch (OperationCanceledException)
         {
            _traceSource.TraceInformation("Canceled.");
            LatestValue = previousValue;
            SetStatus(statusBackup, errorBackup);
            NotifyStatusChanged();
            return;
         }
         catch (Exception ex)
         {
            _traceSource.TraceInformation($"Failed to load due to {ex.Message}.");
            SetStatus(SynchronizationStatus.Failed, ex.Message);
         }
         finally
         {
            sw.Stop();
         }

         LastCheckDate = DateTime.Now;
         LastLoadingTime = sw.Elapsed;
         _traceSource.TraceInformation($"Value loaded successfully after {LastLoadingTime.TotalSeconds:0.##} seconds.");
         if (_makersContext == null)
            PropertyChanged?.Invoke(this, NotifyPropertyChangedHelpers.AllPropertiesChangedArgs);
         else
            _makersContext.Send(_ => PropertyChanged?.Invoke(this, NotifyPropertyChangedHelpers.AllPropertiesChangedArgs), null);
      }

      private void NotifyStatusChanged()
      {
         if (_makersContext == null)
         {
            PropertyChanged?.Invoke(this, WithSynchronizationStatusHelpers.StatusPropertyArgs);
            PropertyChanged?.Invoke(this, WithSynchronizationStatusHelpers.ErrorMessagePropertyArgs);
         }
         else
         {
            _makersContext.Send(_ =>
            {
               PropertyChanged?.Invoke(this, WithSynchronizationStatusHelpers.StatusPropertyArgs);
               PropertyChanged?.Invoke(this, WithSynchronizationStatusHelpers.ErrorMessagePropertyArgs);
            }, null);
         }
      }

      private void SetStatus(SynchronizationStatus status, string error = null)
      {
         Status = status;
         ErrorMessage = error;
      }

      #endregion

      #region WithSynchronizationStatus

      /// <summary>
      /// status of synchronization process.
      /// </summary>
      public SynchronizationStatus Status { get; private set; }

      /// <summary>
      /// Error message associated with this instance.
      /// </summary>
      public string ErrorMessage { get; private set; }

      /// <summary>
      /// notifies of changes
      /// </summary>
      public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

      #endregion

      #region IDisposable

      public void Dispose()
      {
         _traceSource.TraceInformation("Disposing");
         _timer.Dispose();
         PropertyChanged = null;
      }

      #endregion
   }
}
