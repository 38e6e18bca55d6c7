/*
 * Shares one forward-curve subscription among all topics whose parameters form an equal
 * ForwardCurveSubscriptionInfo key, and turns its rows into per-topic values for real-time cells.
 * Subscribe, SubscribeToDate and SubscribeToEffectiveDate build that key, reuse or create the
 * subscription through GetOrCreate, register the topic on it, and answer at once from what it
 * already holds. Later changes arrive through OnSubscriptionPropertyChanged, which pushes new
 * values to registered topics through NewUpdate. The unsubscribe methods drop the topic id and
 * dispose a shared subscription once nothing is left on it, keeping both dictionaries in step.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;
using Ellevo.Data;
using Ellevo.Data.TorriRix;
using Storm.DataSource;
using Storm.Layout;

namespace Storm.NewRtd;

internal class ForwardCurveSubscriptionManager : IDisposable, ICanBeProbed
{
    private const string __logCategory = nameof(ForwardCurveSubscriptionManager);
    private readonly ILogger _logger;
    private readonly ConnectionSet _connections;
    
    /// <summary>
    /// Maps each topic id to the shared subscription serving it, so unsubscribing needs only the id
    /// and never rebuilds the key.
    /// </summary>
    private readonly Dictionary<RequestID, ForwardCurveSubscription> _subscriptionIds;
    /// <summary>
    /// One shared subscription per distinct key; GetOrCreate is the only place entries are added,
    /// and DisposeIfEmpty the only place they are removed.
    /// </summary>
    private readonly Dictionary<ForwardCurveSubscriptionInfo, AdviseForwardCurveSubscription> _subscriptions;

    public ForwardCurveSubscriptionManager(ConnectionSet connectionSet, ILogger logger)
    {
        ExceptionHelpers.ThrowIfNull(connectionSet, nameof(connectionSet));
        _logger = logger;

        _connections = connectionSet;
        _subscriptionIds = new Dictionary<RequestID, ForwardCurveSubscription>();
        _subscriptions = new Dictionary<ForwardCurveSubscriptionInfo, AdviseForwardCurveSubscription>();
        
        // Registers this manager under the "forwardcurve" probe name as soon as it is built.
        Register();
    }

    /// <summary>
    /// Day, month and four-digit year, with two-digit day and month, used for the date text sent to
    /// date topics.
    /// </summary>
    public const string DefaultCurveDateFormat = "dd/MM/yyyy";

    /// <summary>
    /// Raised both for the first value in Subscribe and for every later push from the
    /// property-changed handler.
    /// </summary>
    public event RequestUpdateHandler NewUpdate;

    public UpdateValue Subscribe(RequestID topicID, string symbol, string fieldName, int type, string forDate, CurveVersionLabel curveVersion,
        Date date, Conversions conversions, TimeZoneDisplay timeZone, bool alwaysShowSettle, EmptyTenorsFilter? filter)
    {
        var subscriptionInfo = new ForwardCurveSubscriptionInfo(symbol, type, forDate, curveVersion, conversions, timeZone, alwaysShowSettle, filter);
        var subscription = GetOrCreate(subscriptionInfo);
        
        subscription.EnableFields(fieldName);
        subscription.Add(topicID, fieldName, date);

        _subscriptionIds[topicID] = (ForwardCurveSubscription)subscription;

        UpdateValue updateValue;
        // Status picks the answer: a loaded row for the date with a known field gives its value,
        // an unknown field gives error text, a missing row gives Empty, a failed download gives
        // Error, and any other status gives WaitingForData.
        if (subscription.Status == DownloadStatus.Loaded)
        {
            if (subscription.TryGetRow(date, out FieldValues fieldValues))
            {
                if (subscription.TryGetFieldValue(fieldValues, fieldName, out object v))
                {
                    updateValue = new UpdateValue(v);
                }
                else
                {
                    updateValue = UnknownFieldValue(fieldName);
                }
            }
            else
            {
                updateValue = UpdateValues.Empty;
            }
        }
        else if (subscription.Status == DownloadStatus.Failed)
        {
            updateValue = UpdateValues.Error;
        }
        else
        {
            updateValue = UpdateValues.WaitingForData;
        }

        // The same value is raised and returned, so listeners of NewUpdate see the first value as
        // well as the caller.
        NewUpdate?.Invoke(topicID, in updateValue);
        return updateValue;
    }

    public UpdateValue SubscribeToDate(RequestID topicId, string symbol, int type, string forDate, CurveVersionLabel curveVersion,
        Conversions conversions, TimeZoneDisplay timeZone,
        bool alwaysShowSettle, string field, EmptyTenorsFilter? includeEmptyTenors)
    {
        var subscriptionInfo =
            new ForwardCurveSubscriptionInfo(symbol, type, forDate, curveVersion, conversions, timeZone, alwaysShowSettle, includeEmptyTenors);
        var subscription = GetOrCreate(subscriptionInfo);
        subscription.AddDateSubscription(topicId, field);
        subscription.EnableFields(field);

        _subscriptionIds[topicId] = (ForwardCurveSubscription)subscription;

        // Until the curve is loaded with an effective date, the requested forDate text is echoed
        // back, or Empty when forDate is null or empty; no NewUpdate is raised here.
        if (subscription.Status != DownloadStatus.Loaded || !subscription.EffectiveDate.HasValue)
        {
            if (!string.IsNullOrEmpty(forDate))
            {
                return new UpdateValue(forDate);
            }

            return UpdateValues.Empty;
        }

        return new UpdateValue(subscription.EffectiveDate.Value.ToString(DefaultCurveDateFormat));
    }

    public UpdateValue SubscribeToEffectiveDate(RequestID topicId, string symbol, int type, string forDate, CurveVersionLabel curveVersion,
        Conversions conversions, TimeZoneDisplay timeZone,
        bool alwaysShowSettle, string field, EmptyTenorsFilter? includeEmptyTenors)
    {
        var subscriptionInfo =
            new ForwardCurveSubscriptionInfo(symbol, type, forDate, curveVersion, conversions, timeZone, alwaysShowSettle, includeEmptyTenors);
        var subscription = GetOrCreate(subscriptionInfo);
        subscription.AddEffectiveDateSubscription(topicId, field);
        subscription.EnableFields(field);

        _subscriptionIds[topicId] = (ForwardCurveSubscription)subscription;

        // Before data arrives this answers with an empty string value rather than
        // UpdateValues.Empty, and once loaded it answers with the Date itself rather than
        // formatted text.
        if (subscription.Status != DownloadStatus.Loaded || !subscription.EffectiveDate.HasValue)
        {
            return new UpdateValue(string.Empty);
        }

        return new UpdateValue(subscription.EffectiveDate.Value);
    }

    /// <summary>
    /// The PropertyChanged handler is attached only when a subscription is created, so a reused
    /// subscription does not get it twice and each change reaches the handler once.
    /// </summary>
    private AdviseForwardCurveSubscription GetOrCreate(ForwardCurveSubscriptionInfo info)
    {
        if (!_subscriptions.TryGetValue(info, out AdviseForwardCurveSubscription subscription))
        {
            subscription = new AdviseForwardCurveSubscription(_connections, info, _logger);
            subscription.PropertyChanged += OnSubscriptionPropertyChanged;
            _subscriptions[info] = subscription;
        }
        return subscription;
    }

    /// <summary>
    /// Runs for every property change of any shared subscription; events from other sender types
    /// are ignored.
    /// </summary>
    private void OnSubscriptionPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (sender is not AdviseForwardCurveSubscription subscription)
        {
            return;
        }

        if (subscription.Status == DownloadStatus.Loaded)
        {
            // Builds a date-to-row lookup from the result; rows whose Time is not a DateTime are
            // skipped, and when several rows share a date only the first is kept.
            Dictionary<Date, FieldValues> tenorDateRows = new Dictionary<Date, FieldValues>();
            foreach (FieldValues fieldValues in subscription.Result)
            {
                if (fieldValues.Time is DateTime time && !tenorDateRows.ContainsKey((Date)time))
                {
                    tenorDateRows.Add((Date)time, fieldValues);
                }
            }

            // Every field topic gets a value on each change while loaded, whichever property
            // changed.
            foreach (var add in subscription.Subscribed)
            {
                (RequestID requestId, FieldDate fieldDate) = add;
                UpdateValue updateValue;

                if (tenorDateRows.TryGetValue(fieldDate.Date, out FieldValues fieldValues))
                {
                    updateValue = subscription.TryGetFieldValue(fieldValues, fieldDate.Field, out object v)
                        ? new UpdateValue(v)
                        : UnknownFieldValue(fieldDate.Field);
                }
                else
                {
                    updateValue = UpdateValues.Empty;
                }

                NewUpdate?.Invoke(requestId, in updateValue);
            }

            // Date and effective-date topics are only notified when the EffectiveDate property
            // itself changes.
            if (e.PropertyName == nameof(subscription.EffectiveDate))
            {
                UpdateValue effectiveDateValue = subscription.EffectiveDate.HasValue ? new UpdateValue(subscription.EffectiveDate.Value) : UpdateValues.Empty;
                NotifyAll(subscription.EffectiveDateSubscriptions, in effectiveDateValue);

                // With no effective date the requested ForDate is shown instead, and Empty is sent
                // when both are missing.
                string effectiveDateString = subscription?.EffectiveDate?.ToString(DefaultCurveDateFormat) ?? subscription.Info.ForDate;
                var dateValue = string.IsNullOrEmpty(effectiveDateString) ? UpdateValues.Empty : new UpdateValue(effectiveDateString);
                NotifyAll(subscription.DateSubscriptions, in dateValue);
            }
        }
        else if (subscription.Status == DownloadStatus.Failed)
        {
            // A failed download sends the same error, with its message or "Unknown error", to all
            // three kinds of topic.
            UpdateValue errorValue = new UpdateValue(subscription.ErrorMessage ?? "Unknown error", ReturnCode.Error);
            NotifyAll(subscription.Subscribed, in errorValue);
            NotifyAll(subscription.DateSubscriptions, in errorValue);
            NotifyAll(subscription.EffectiveDateSubscriptions, in errorValue);
        }
    }

    private static UpdateValue UnknownFieldValue(string fieldName) =>
        new UpdateValue($"Unknown field \"{fieldName ?? string.Empty}\".", ReturnCode.Error);

    /// <summary>
    /// Generic over the value type so the three subscriber collections, keyed by RequestID but
    /// holding different values, can share one loop.
    /// </summary>
    private void NotifyAll<T>(IEnumerable<KeyValuePair<RequestID, T>> subscribers, in UpdateValue updateValue)
    {
        foreach (KeyValuePair<RequestID, T> subscriber in subscribers)
        {
            NewUpdate?.Invoke(subscriber.Key, in updateValue);
        }
    }

    /// <summary>
    /// Each refresh reports back through OnSubscriptionPropertyChanged rather than returning values
    /// here.
    /// </summary>
    public void RefreshData()
    {
        foreach (var subscription in _subscriptions.Values)
        {
            subscription.Refresh();
        }
    }

    /// <summary>
    /// Returns false for an unknown id, including one already removed; all three unsubscribe
    /// methods search the same map, so the caller picks which list on the subscription the id is
    /// removed from.
    /// </summary>
    public bool Unsubscribe(RequestID requestID)
    {
        if (_subscriptionIds.TryGetValue(requestID, out ForwardCurveSubscription subscription))
        {
            _subscriptionIds.Remove(requestID);
            subscription.RemoveSubscriber(requestID);
            DisposeIfEmpty(subscription);
            return true;
        }

        return false;
    }

    public bool UnsubscribeDate(RequestID requestId)
    {
        if (_subscriptionIds.TryGetValue(requestId, out ForwardCurveSubscription subscription))
        {
            _subscriptionIds.Remove(requestId);
            subscription.RemoveDateSubscriber(requestId);
            DisposeIfEmpty(subscription);
            return true;
        }

        return false;
    }

    public bool UnsubscribeEffectiveDate(RequestID requestId)
    {
        if (_subscriptionIds.TryGetValue(requestId, out ForwardCurveSubscription subscription))
        {
            _subscriptionIds.Remove(requestId);
            subscription.RemoveEffectiveDateSubscriber(requestId);
            DisposeIfEmpty(subscription);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Removing the key before disposing means a later subscribe with the same parameters creates a
    /// fresh subscription instead of reusing a disposed one.
    /// </summary>
    private void DisposeIfEmpty(ForwardCurveSubscription subscription)
    {
        if (!subscription.HasSubscriptions)
        {
            _subscriptions.Remove(subscription.Info);
            subscription.Dispose();
        }
    }

    #region probe
    public string ProbeName => "forwardcurve";

    /// <summary>
    /// Returns one fixed line and ignores the parameter.
    /// </summary>
    public IEnumerable<string> Probe(string param)
    {
        yield return "forward curve";
    }

    public void Register()
    {
        DebugProbe.Instance.Register(ProbeName, this);
    }
    #endregion

    /// <summary>
    /// Disposes each shared subscription and clears the topic map, so later unsubscribe calls
    /// return false.
    /// </summary>
    public void Dispose()
    {
        foreach (var subscription in _subscriptions.Values)
        {
            subscription.Dispose();
        }
        _subscriptionIds.Clear();
    }
}
