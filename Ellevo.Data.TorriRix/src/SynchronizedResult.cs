/*
 * Wraps a swappable SynchronizedResult in a ref-counted adapter, so consumers keep one object
 * while the source behind it changes. Reads forward to the current underlying result, or fall back
 * to default, Loading or null when none is set. The adapter listens to the underlying result only
 * while it has listeners of its own. Each swap moves that subscription and raises an
 * all-properties-changed event. Release detaches and disposes the held result, and the helpers
 * install a static error result.
 */
using System;
using System.ComponentModel;
using QuadeRex;
using JetBrains.Annotations;

namespace Ellevo.Data.TorriRix
{
    /// <summary>
    /// Reusable adapter assigned to a <see cref="SynchronizedResult{TResult}"/>.
    /// Which results to use can be changed dynamically.
    /// Releasing adapter will release underlying result.
    /// </summary>
    /// <typeparam name="T">Type of the contained result.</typeparam>
    [PublicAPI]
    public class SynchronizedResultAdapter<T> : RefCountedImpl, SynchronizedResult<T>
    {
        /// <summary>
        /// A result that is swapped out is only unsubscribed, never disposed; only the one held at
        /// release is disposed.
        /// </summary>
        private SynchronizedResult<T> _underlyingResult;
        private event PropertyChangedEventHandler _propertyChanged;

        public SynchronizedResultAdapter(Action onReleased, ReleasingCallback onReleasing = null, int startRefCount = 1)
            : base(onReleased, onReleasing, startRefCount)
        {
        }

        public T Result => _underlyingResult != null ? _underlyingResult.Result : default;
        /// <summary>
        /// With no underlying result, Status reads Loading rather than Error, so an adapter still
        /// waiting for its first result looks like it is loading.
        /// </summary>
        public SynchronizationStatus Status => _underlyingResult?.Status ?? SynchronizationStatus.Loading;
        public string ErrorMessage => _underlyingResult?.ErrorMessage;
        public int? ErrorCode => _underlyingResult?.ErrorCode;

        public SynchronizedResult<T> UnderlyingResult
        {
            get => _underlyingResult;
            set => SetUnderlyingResult(value);
        }

        public void SetUnderlyingResult(SynchronizedResult<T> underlyingResult)
        {
            if (IsReleased)
            {
                throw new ObjectDisposedException(nameof(SynchronizedResultAdapter<T>));
            }

            // Setting the same instance again skips both the resubscription and the all-properties
            // event.
            if (ReferenceEquals(underlyingResult, _underlyingResult))
            {
                return;
            }

            SetUnderlyingResultInternal(underlyingResult);
        }

        public bool TrySetUnderlyingResult(SynchronizedResult<T> underlyingResult)
        {
            if (IsReleased)
            {
                return false;
            }

            if (ReferenceEquals(underlyingResult, _underlyingResult))
            {
                return true;
            }

            SetUnderlyingResultInternal(underlyingResult);
            return true;
        }

        private void SetUnderlyingResultInternal(SynchronizedResult<T> underlyingResult)
        {
            // Detach from the old result first so it can no longer push events through this
            // adapter.
            _underlyingResult?.RemovePropertyChangedHandler(OnInnerResultPropertyChanged);
            _underlyingResult = underlyingResult;
            // Subscribe to the new result only if someone listens here, matching the lazy hookup
            // in the event accessors.
            if (_propertyChanged != null)
            {
                _underlyingResult?.AddPropertyChangedHandler(OnInnerResultPropertyChanged);
            }
            // Raised even when the new result is null, because every forwarded property may have
            // changed.
            _propertyChanged?.Invoke(this, NotifyPropertyChangedHelpers.AllPropertiesChangedArgs);
        }
        
        public event PropertyChangedEventHandler PropertyChanged
        {
            add
            {
                if (!IsReleased)
                {
                    // The null check must run before the += so that only the first subscriber
                    // hooks the inner result.
                    if (_propertyChanged == null)
                    {
                        _underlyingResult?.AddPropertyChangedHandler(OnInnerResultPropertyChanged);
                    }

                    _propertyChanged += value;
                }
            }
            remove
            {
                _propertyChanged -= value;
                // When the last subscriber leaves, the inner subscription is dropped too.
                if (_propertyChanged == null)
                {
                    _underlyingResult?.RemovePropertyChangedHandler(OnInnerResultPropertyChanged);
                }
            }
        }

        private void OnInnerResultPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Re-raised with this adapter as sender, not the inner result.
            _propertyChanged?.Invoke(this, e);
        }

        protected override void OnReleased()
        {
            // The field is cleared before disposal, so later reads return the fallback values.
            var toRelease = _underlyingResult;
            _underlyingResult = null;
            if (toRelease != null)
            {
                toRelease.RemovePropertyChangedHandler(OnInnerResultPropertyChanged);
                toRelease.Dispose();
            }

            _propertyChanged = null;
        }
    }

    public static class SynchronizedResultAdapterHelpers
    {
        public static void SetErrorState<T>(this SynchronizedResultAdapter<T> adapter, string errorMessage = null, int? errorCode = null)
        {
            (adapter ?? throw new ArgumentNullException(nameof(adapter))).SetUnderlyingResult(new StaticSynchronizedResult<T>(SynchronizationStatus.Error, errorMessage, errorCode));
        }
        
        public static bool TrySetErrorState<T>(this SynchronizedResultAdapter<T> adapter, string errorMessage = null, int? errorCode = null)
        {
            // Returns false for a null adapter or a released one rather than throwing.
            return (adapter?.TrySetUnderlyingResult(new StaticSynchronizedResult<T>(SynchronizationStatus.Error, errorMessage, errorCode))).GetValueOrDefault();
        }
    }
}
