/*
 * Shares forward-curve downloads among many request IDs. Requests with the same symbol, date,
 * type, conversions, time zone and settle flag share one AdviseForwardCurveSubscriptionDetails,
 * stored under a key built from those values. A second map links each request ID to the details it
 * joined, so unsubscribing can detach the ID and dispose the details once nothing uses them. When
 * a details object raises PropertyChanged, the manager finds each subscriber's row by display date
 * and raises NewUpdate with the field's value or an error. GetValue is the single place where a
 * row and a field name become an UpdateValue.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using QuadeRex.Collections;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using Ellevo.Data;
using Storm.Layout;

namespace Storm
{
    class ForwardCurveSubscriptionManager : IDisposable, ICanBeProbed
    {
        private AsyncServerConnection _connection;
        /// <summary>
        /// Maps the combined key to its shared download; each entry is created once and then reused
        /// by every matching request.
        /// </summary>
        private Dictionary<string, AdviseForwardCurveSubscriptionDetails> _subscriptions;
        /// <summary>
        /// Maps each request ID to the details it is attached to, so many IDs can point at the same
        /// details object.
        /// </summary>
        private Dictionary<RequestID, ForwardCurveSubscriptionDetails> _subscriptionIds;
        private ILogger _log;

        public ForwardCurveSubscriptionManager(AsyncServerConnection conn, ILogger log)
        {
            _connection = conn;
            _log = log;
            _subscriptions = new Dictionary<string, AdviseForwardCurveSubscriptionDetails>();
            _subscriptionIds = new Dictionary<RequestID, ForwardCurveSubscriptionDetails>();
            Register();
        }

        public event Action<RequestID, UpdateValue> NewUpdate;

        /// <summary>
        /// The handler is copied to a local first, so a listener removed between the null check and
        /// the call cannot cause a null reference.
        /// </summary>
        public void OnNewUpdate(RequestID requestId, UpdateValue val)
        {
            var handler = NewUpdate;
            if (handler != null)
                handler(requestId, val);
        }

        /// <summary>
        /// Returns false for an unknown ID. Otherwise it detaches the ID from both the map and the
        /// details. Only when the details report no remaining subscriptions is the shared entry
        /// dropped and disposed.
        /// </summary>
        public bool Unsubscribe(RequestID reqId)
        {
            if (!_subscriptionIds.ContainsKey(reqId))
                return false;

            var subscription = _subscriptionIds[reqId];
            _subscriptionIds.Remove(reqId);
            subscription.Remove(reqId);

            if (!subscription.HasSubscriptions)
            {
                _subscriptions.Remove(subscription.Key);
                subscription.Dispose();
            }

            return true;

        }

        /// <summary>
        /// Registers the topic for the curve's effective date rather than a row field. It answers
        /// at once with the date if the download has already succeeded and the date is set, and
        /// with an empty string otherwise; later changes arrive through OnPropertyChanged.
        /// </summary>
        public UpdateValue SubscribeToDate(RequestID topicId, string symbol, int type, string forDate, Conversions conversions,
                                           TimeZoneDisplay timeZone, bool alwaysShowSettle, string field)
        {
            var subscription = SubscribeIfNeeded(symbol, type, forDate, conversions, timeZone, alwaysShowSettle);
            subscription.AddDateSub(topicId, field);
            _subscriptionIds[topicId] = subscription;
            return subscription.Status == DownloadStatus.Success && subscription.EffectiveDate != null ? new UpdateValue(subscription.EffectiveDate) : new UpdateValue("");
        }

        private AdviseForwardCurveSubscriptionDetails SubscribeIfNeeded(string symbol, int type, string forDate, Conversions conversions, TimeZoneDisplay timeZone, bool alwaysShowSettle)
        {
            // Every parameter goes into the key, so two requests share a download only when all
            // six values match.
            string key = symbol + forDate + type + conversions + (int)timeZone + alwaysShowSettle;
            if (!_subscriptions.ContainsKey(key))
                SubscribeForForwardCurve(symbol, forDate, type, key, conversions, timeZone, alwaysShowSettle);
            var subscription = _subscriptions[key];
            return subscription;
        }

        public UpdateValue Subscribe(RequestID topicID, string symbol, string fieldName, int type, string forDate, Date date,
                                     Conversions conversions, TimeZoneDisplay timeZone, bool alwaysShowSettle)
        {
            var subscription = SubscribeIfNeeded(symbol, type, forDate, conversions, timeZone, alwaysShowSettle);

            var retVal = UpdateExisting(ref topicID, fieldName, date, subscription);
            // A pending download is shown as a single space rather than the waiting marker, and
            // the value is pushed through NewUpdate as well as returned.
            if (retVal.Equals(UpdateValues.WaitingForData))
                retVal = new UpdateValue(" ");

            OnNewUpdate(topicID, retVal);
            return retVal;
        }

        /// <summary>
        /// Attaches the topic with its field and date and records the mapping, then answers from
        /// the current status. On success it uses the first row whose DisplayDate equals the
        /// requested date; a missing row yields Empty through GetValue. On error it returns Error,
        /// and in every other state WaitingForData.
        /// </summary>
        private UpdateValue UpdateExisting(ref RequestID topicID, string fieldName, Date date, ForwardCurveSubscriptionDetails details)
        {
            details.Add(topicID, fieldName, date);
            _subscriptionIds[topicID] = details;

            if (details.Status == DownloadStatus.Success)
            {
                var advise = details as AdviseForwardCurveSubscriptionDetails;
                return GetValue(details.Result.Where(x => x.DisplayDate.HasValue && x.DisplayDate.Equals(date)).FirstOrDefault(), fieldName,
                                advise != null && advise.AlwaysShowSettle);
            }
            else if (details.Status == DownloadStatus.Error)
            {
                return UpdateValues.Error;
            }
            return UpdateValues.WaitingForData;
        }

        /// <summary>
        /// Reacts to any property change on a shared download. On success it indexes rows by date,
        /// keeping the first row for each date, then pushes a value to every field subscriber. Date
        /// subscribers are notified only when the changed property is EffectiveDate. On error, only
        /// field subscribers receive Error.
        /// </summary>
        void OnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            var subscription = sender as AdviseForwardCurveSubscriptionDetails;

            if (subscription != null && subscription.Status == DownloadStatus.Success)
            {
                var valuesByDate = new Dictionary<Date?, ForwardCurveRow>();

                foreach (var curve in subscription.Query)
                {
                    var date = curve.DisplayDate;

                    if ( date.HasValue && !valuesByDate.ContainsKey(curve.DisplayDate))
                            valuesByDate.Add(curve.DisplayDate, curve);
                }

                foreach (var subscribed in subscription.Subscribed)
                {
                    ForwardCurveRow row;
                    // If no row has the subscribed date, row stays null and GetValue turns it into
                    // Empty.
                    valuesByDate.TryGetValue(subscribed.Value.Item2, out row);
                    OnNewUpdate(subscribed.Key, GetValue(row, subscribed.Value.Item1, subscription.AlwaysShowSettle));
                }

                var d = sender as AdviseForwardCurveSubscriptionDetails;
                if (d != null && e.PropertyName == "EffectiveDate")
                    foreach (var tra in subscription.DateSubscriptions)
                        OnNewUpdate(tra.Key, new UpdateValue(d.EffectiveDate));
            }
            else if (subscription != null && subscription.Status == DownloadStatus.Error)
            {
                foreach (var subscribed in subscription.Subscribed)
                {
                    OnNewUpdate(subscribed.Key, UpdateValues.Error);
                }
            }
        }

        private void SubscribeForForwardCurve(string symbol, string date, int type, string key, Conversions conversions,
                                              TimeZoneDisplay timeZone, bool alwaysShowSettle)
        {
            var subscription = new AdviseForwardCurveSubscriptionDetails(this._connection, symbol, date, type, key, conversions, timeZone, alwaysShowSettle);
            _subscriptions[key] = subscription;
            // After this point every status or data change for the key reaches subscribers only
            // through OnPropertyChanged.
            subscription.PropertyChanged += OnPropertyChanged;
        }

        /// <summary>
        /// Uses the current culture's short date pattern, and returns "#N/A" when there is no date.
        /// </summary>
        private static UpdateValue FormatDescription(DateTime? date)
        {
            if (date.HasValue)
            {
                string tityFormat = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern;
                return new UpdateValue(date.Value.ToString(tityFormat));
            }

            return new UpdateValue("#N/A");
        }

        /// <summary>
        /// The field name is matched after lowercasing, and any unrecognised name falls through to
        /// Open. A null row gives Empty.
        /// </summary>
        public static UpdateValue GetValue(ForwardCurveRow curve, string field, bool alwaysShowSettle = false)
        {
            field = field.ToLower();

            if (curve != null)
            {
                if (field == "low")
                    return curve.Low.HasValue ? new UpdateValue(curve.Low) : UpdateValues.Empty;
                else if (field == "open interest")
                    return curve.OpenInterest.HasValue ? new UpdateValue(curve.OpenInterest) : UpdateValues.Empty;
                else if (field == "volume")
                    return curve.Volume.HasValue ? new UpdateValue(curve.Volume) : UpdateValues.Empty;
                else if (field == "high")
                    return curve.High.HasValue ? new UpdateValue(curve.High) : UpdateValues.Empty;
                else if (field == "close")
                    return curve.Close.HasValue ? new UpdateValue(curve.Close) : UpdateValues.Empty;
                else if (field == "last")
                    return curve.Last.HasValue ? new UpdateValue(curve.Last) : UpdateValues.Empty;
                else if (field == "settle")
                {
                    // With the flag set, a missing Settle falls back to Close. For example, with
                    // Settle null and Close 101.5 the result is 101.5; without the flag it is
                    // Empty.
                    if(alwaysShowSettle)
                        return curve.Settle.HasValue ? new UpdateValue(curve.Settle) : GetValue(curve, "close");
                    else
                        return curve.Settle.HasValue ? new UpdateValue(curve.Settle) : UpdateValues.Empty;
                }
                else return curve.Open.HasValue ? new UpdateValue(curve.Open) : UpdateValues.Empty;
            }

            return UpdateValues.Empty;
        }

        #region ICanBeProbed Members
        public string ProbeName { get { return "forwardcurve"; } }

        /// <summary>
        /// Called from the constructor; registers this manager with the debug probe under
        /// "forwardcurve".
        /// </summary>
        public void Register()
        {
            DebugProbe.Instance.Register(ProbeName, this);
        }

        public IEnumerable<string> Probe(string param)
        {
            // Ignores the parameter and always returns one fixed line.
            return Enumerable.Repeat("forward curve", 1);
        }
        #endregion

        /// <summary>
        /// Disposes each shared download, clears the ID map and nulls the key map, so a second call
        /// does nothing because of the null check.
        /// </summary>
        public void Dispose()
        {
            if (_subscriptions != null)
            {
                foreach(AdviseForwardCurveSubscriptionDetails detail in _subscriptions.Values)
                {
                    detail.Dispose();
                }
                _subscriptionIds.Clear();
                _subscriptions = null;
            }
        }

        public void RefreshData()
        {
            // Asks every shared download to refresh; the new data comes back to subscribers
            // through PropertyChanged.
            _subscriptions.Iter(x => x.Value.Refresh());
        }
    }
}
