/*
 * Republishes the PropertyChanged events of a wrapped object, Real, as this object's own
 * notifications. The proxy subscribes to the wrapped object lazily, through hooks the base class
 * calls when this proxy's subscriber list goes from empty to non-empty and back. Replacing Real
 * moves both the subscription and any notification-suppression token to the new object and
 * announces an all-properties change.
 */
using System;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;

namespace QuadeRex
{
    public class NotifyPropertyChangedProxy<TReal> : OnDemandPropertyChangeListener
        where TReal : INotifyPropertyChanged
    {
        #region Ctor

        public NotifyPropertyChangedProxy()
        {
        }

        public NotifyPropertyChangedProxy(TReal real)
        {
            if (real == null)
                throw new ArgumentNullException(nameof(real));

            _real = real;
        }

        #endregion

        #region Public

        public TReal Real
        {
            get => _real;
            set
            {
                if (!ReferenceEquals(_real, value))
                {
                    var wasAttached = _real.SafeRemoveHandler(OnRealPropertyChanged);

                    _suppressionToken?.Dispose();
                    _suppressionToken = null;

                    _real = value;

                    if (UpdatesSuppressed)
                        OnNotificationsSuppressed();

                    // The new object is subscribed only while this proxy has listeners. The
                    // all-properties notice goes out if either the old or the new object was
                    // subscribed, so replacing a subscribed object with null still notifies.
                    if (_real.SafeAddHandlerIf(ListenersAttached, OnRealPropertyChanged) || wasAttached)
                    {
                        // Some attribute of proxied object (not the object itself) changed - notify total state change.
                        NotifyAllPropertiesChanged();
                    }
                }
            }
        }

        #endregion

        #region Internal

        /// <summary>
        /// Events from anything other than the current Real come from a replaced object that still
        /// holds this handler, so they are dropped and the handler is detached from that sender.
        /// </summary>
        private void OnRealPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            if (ReferenceEquals(sender, _real))
            {
                NotifyPropertyChanged(args);
            }
            else
            {
                // The original object was replaced, however we still receive events from it.
                // Disconnect.
                (sender as INotifyPropertyChanged).SafeRemoveHandler(OnRealPropertyChanged);
            }
        }

        /// <summary>
        /// Subscribing only while someone listens keeps the wrapped object's event from referencing
        /// the proxy when nobody needs the notifications.
        /// </summary>
        protected override void OnFirstListenerAttached()
        {
            _real.SafeAddHandler(OnRealPropertyChanged);
        }

        protected override void OnAllListenersRemoved()
        {
            _real.SafeRemoveHandler(OnRealPropertyChanged);
        }

        /// <summary>
        /// Suppression is passed on only when Real is a NotifyPropertyChangedBase, and the token is
        /// held until notifications resume or Real is replaced.
        /// </summary>
        protected override void OnNotificationsSuppressed()
        {
            if (_real is NotifyPropertyChangedBase real)
                _suppressionToken = real.GetNotificationSuppressionToken();
        }

        protected override void OnNotificationsResumed()
        {
            if (_real is NotifyPropertyChangedBase)
                _suppressionToken?.Dispose();
        }

        private TReal _real;
        private NotifyPropertyChangedBase.NotificationSuppressionToken? _suppressionToken;

        #endregion
    }
}
