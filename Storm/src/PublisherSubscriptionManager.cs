/*
 * Tracks which requests want a UTC time converted into a symbol's exchange time zone, sharing one
 * time-zone lookup per symbol among all of its requests. Subscribe resolves the symbol on its
 * first request and records each request with its UTC time. It returns a converted value at once
 * if the lookup is already synchronized, otherwise a waiting marker. When the lookup's properties
 * change, the details object forwards the event, and the manager pushes a converted value, or an
 * error on failure, to every request on that symbol through NewUpdate. Unsubscribe removes one
 * request and disposes the symbol's entry once its last request is gone.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Ellevo.Data;

namespace Storm
{
    internal sealed class PublisherSubscriptionDetails : INotifyPropertyChanged, IDisposable, WithSynchronizationStatus
    {
        /// <summary>
        /// Maps each request on this symbol to the UTC time it asked to convert; a repeat Add for
        /// the same request replaces its time.
        /// </summary>
        private Dictionary<RequestID, DateTime> _subscribed = new Dictionary<RequestID, DateTime>();

        public PublisherSubscriptionDetails(string symbol, LiveExchangeTimeZone result)
        {
            this.Symbol = symbol;
            this.Result = result;
            this.Result.PropertyChanged += OnPropertyChanged;
        }

        public string Symbol { get; }

        public LiveExchangeTimeZone Result { get; }

        public SynchronizationStatus Status => this.Result.Status;

        public string ErrorMessage => this.Result.ErrorMessage;

        public Dictionary<RequestID, DateTime> Subscribed => _subscribed;

        public bool HasSubscriptions => this.Subscribed.Count > 0;

        public event PropertyChangedEventHandler PropertyChanged;

        public void Add(RequestID subscription, DateTime time)
        {
            this.Subscribed[subscription] = time;
        }

        public void Remove(RequestID subscription)
        {
            this.Subscribed.Remove(subscription);
        }

        private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Re-raised with this object as sender so the manager's handler can cast the sender
            // back to these details and reach their requests.
            PropertyChanged?.Invoke(this, e);
        }

        public void Dispose()
        {
            // Unhooks from the shared result first so no more change events reach a disposed
            // entry.
            this.Result.PropertyChanged -= OnPropertyChanged;
            this.Subscribed?.Clear();
            _subscribed = null;
        }
    }

    public sealed class PublisherSubscriptionManager : IDisposable
    {
        private readonly MarketConnection _connection;

        public event RequestUpdateHandler NewUpdate;

        public void OnNewUpdate(RequestID requestId, in UpdateValue val)
        {
            NewUpdate?.Invoke(requestId, in val);
        }
        
        /// <summary>
        /// Symbol to shared details. Together with _subscriptionIds, it indexes the same details
        /// both ways, so Unsubscribe, which gets only a request id, can still find the symbol.
        /// </summary>
        private Dictionary<string, PublisherSubscriptionDetails> _subscriptions = new Dictionary<string, PublisherSubscriptionDetails>();
        private readonly Dictionary<RequestID, PublisherSubscriptionDetails> _subscriptionIds = new Dictionary<RequestID, PublisherSubscriptionDetails>();

        public PublisherSubscriptionManager(MarketConnection connection)
        {
            _connection = connection;
        }

        public UpdateValue Subscribe(RequestID topicID, string symbol, DateTime utcTime)
        {
            PublisherSubscriptionDetails details = null;
            if (!_subscriptions.ContainsKey(symbol))
            {
                // With no connection nothing is recorded, details stays null, and the caller gets
                // the waiting value.
                if (_connection != null)
                {
                    _connection.Resolve(symbol);

                    var apiget = _connection.AsFacet<TimeZonesFacet>();
                    details = new PublisherSubscriptionDetails(symbol, apiget.GetExchangeTimeZone(symbol));
                    details.Add(topicID, utcTime);
                    _subscriptions[symbol] = details;
                    _subscriptionIds[topicID] = details;
                    details.PropertyChanged += OnDetailsPropertyChanged;
                }
            }
            else
            {
                details = _subscriptions[symbol];
                details.Add(topicID, utcTime);
                _subscriptionIds[topicID] = details;
            }

            // A lookup that is still pending returns the waiting value now; the real value arrives
            // later through OnDetailsPropertyChanged.
            if (details != null && details.Status == SynchronizationStatus.Synchronized)
            {
                return GetValue(utcTime, details.Result.ExchangeTimeZone);
            }
            else
            {
                return UpdateValues.WaitingForData;
            }
        }

        public bool Unsubscribe(RequestID reqId)
        {
            if (!_subscriptionIds.ContainsKey(reqId))
            {
                return false;
            }

            PublisherSubscriptionDetails details = _subscriptionIds[reqId];
            _subscriptionIds.Remove(reqId);
            details.Remove(reqId);
            // The last request on a symbol tears down its entry, so a later Subscribe for that
            // symbol resolves it again.
            if (!details.HasSubscriptions)
            {
                _subscriptions.Remove(details.Symbol);
                details.PropertyChanged -= OnDetailsPropertyChanged;
                details.Dispose();
            }

            return true;
        }

        private void OnDetailsPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender is PublisherSubscriptionDetails details)
            {
                // Any property change re-sends values to all requests while synchronized; statuses
                // other than synchronized or failed send nothing.
                if (details.Status == SynchronizationStatus.Synchronized)
                {
                    foreach (KeyValuePair<RequestID, DateTime> keyValuePair in details.Subscribed)
                    {
                        OnNewUpdate(keyValuePair.Key, GetValue(keyValuePair.Value, details.Result.ExchangeTimeZone));
                    }
                }
                else if(details.Status == SynchronizationStatus.Failed)
                {
                    foreach (KeyValuePair<RequestID, DateTime> keyValuePair in details.Subscribed)
                    {
                        OnNewUpdate(keyValuePair.Key, UpdateValues.Error);
                    }
                }
            }
        }

        private UpdateValue GetValue(DateTime dateTime, TimeZoneInfo timeZone)
        {
            if (timeZone != null)
            {
                // Example: 12:00 UTC in a zone at UTC+02:00 gives 14:00. The input's Kind must not
                // be Local, because ConvertTimeFromUtc rejects local times.
                return new UpdateValue(TimeZoneInfo.ConvertTimeFromUtc(dateTime, timeZone));
            }

            // Without a known exchange zone, the machine's local zone is used instead.
            return new UpdateValue(TimeZoneInfo.ConvertTimeFromUtc(dateTime, TimeZoneInfo.Local));
        }

        public void Dispose()
        {
            if (_subscriptions != null)
            {
                foreach (PublisherSubscriptionDetails details in _subscriptions.Values)
                {
                    details.PropertyChanged -= OnDetailsPropertyChanged;
                    details.Dispose();
                }

                _subscriptionIds.Clear();
                _subscriptions = null;
            }
        }
    }
}
