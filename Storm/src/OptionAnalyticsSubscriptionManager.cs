/*
 * Serves option analytics subscriptions. Each distinct OptionAnalyticsParameters gets one
 * OptionAnalytics, built from a filtered live query on the IPC connection and shared by every
 * topic that asks for any of its fields. A per-topic record keeps the field and parameters so
 * Unsubscribe can find the shared object, which is disposed and dropped once its last subscriber
 * leaves. Value changes flow from each OptionAnalytics' Changed event through OnNewUpdate to this
 * manager's NewUpdate. The constructor registers the manager with the debug probe.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Ellevo.Connectivity.IpcClient;
using Ellevo.Data;
using Storm.DataSource;

namespace Storm
{
    public sealed class OptionAnalyticsSubscriptionManager : IDisposable, ICanBeProbed
    {
        // The analytics of an option as the server's row carries them (the option chain's rows too).
        internal static readonly Expression<Func<KnownFields, OptionAnalytics>> AnalyticsOfRow = row => new OptionAnalytics
        {
            CallPut = row.CallPut,
            AtmIndex = row.AtmIndex,
            Symbol = row.PriceSymbol,
            Strike = row.Strike,
            ImpVol = row.ImpVol,
            Delta = row.Delta,
            Gamma = row.Gamma,
            Rho = row.Rho,
            Theta = row.Theta,
            Vega = row.Vega,
            TheoVal = row.TheoVal
        };

        private readonly ConnectionSet _connections;
        private readonly ILogger _log;

        /// <summary>
        /// Per-topic details, needed because Unsubscribe receives only the topic ID.
        /// </summary>
        private readonly Dictionary<RequestID, SubscriptionDetails> _subscriptions = new();

        /// <summary>
        /// Keyed by parameters, so equal parameter sets from different topics share one query;
        /// Dispose sets it to null.
        /// </summary>
        private Dictionary<OptionAnalyticsParameters, OptionAnalytics> _analytics = new();

        public OptionAnalyticsSubscriptionManager(ConnectionSet connections, ILogger log)
        {
            _connections = connections;
            _log = log;
            Register();
        }

        public bool Unsubscribe(RequestID topicid)
        {
            // Unknown topics return false and change nothing.
            if (_subscriptions.TryGetValue(topicid, out SubscriptionDetails subscription))
            {
                if (_analytics.TryGetValue(subscription.OptionAnalyticsParameters, out OptionAnalytics analytics))
                {
                    analytics.RemoveSubscription(topicid, subscription.Field);
                    Log($"Unsubscribed from field {subscription.Field} for symbol {subscription.OptionAnalyticsParameters}");

                    // When the last subscriber leaves, the shared analytics is disposed and
                    // removed, so a later Subscribe with the same parameters builds a fresh query.
                    if (!analytics.HasSubscribers)
                    {
                        Log("Unsubscribed from symbol " + subscription.OptionAnalyticsParameters);
                        analytics.Dispose();
                        _analytics.Remove(subscription.OptionAnalyticsParameters);
                    }
                }
                else
                {
                    Log("WARNING: Can't find subscription for topic " + topicid.ToString());
                }

                // The topic record is dropped even when its analytics entry was missing, so the
                // call still reports success.
                _subscriptions.Remove(topicid);
                return true;
            }

            return false;
        }

        public void Dispose()
        {
            // Each analytics object is unhooked from OnNewUpdate before disposal, so no update is
            // forwarded after this point.
            if (_analytics != null)
            {
                foreach (OptionAnalytics analytics in _analytics.Values)
                {
                    analytics.Changed -= OnNewUpdate;
                    analytics.Dispose();
                }
                _analytics = null!;
            }
        }

        public void Register()
        {
            DebugProbe.Instance.Register(ProbeName, this);
        }

        public IEnumerable<string> Probe(string param)
        {
            return Enumerable.Repeat("option analytics", 1);
        }

        public string ProbeName => "optionanalytics";

        public UpdateValue Subscribe(RequestID topicID, OptionAnalyticsParameters parameters, string fieldName)
        {
            // The first request for these parameters builds the query and hooks its Changed event
            // before any subscription is added.
            if (!_analytics.TryGetValue(parameters, out OptionAnalytics analytics))
            {
                Log("New subscription for symbol " + parameters);
                analytics = MakeSubscription(parameters);
                _analytics.Add(parameters, analytics);
                analytics.Changed += OnNewUpdate;
            }

            // AddSubscription returning false marks an unknown field; an analytics object created
            // just for this request then has no subscribers and is torn down again.
            if (!analytics.AddSubscription(topicID, fieldName))
            {
                if (!analytics.HasSubscribers)
                {
                    analytics.Changed -= OnNewUpdate;
                    analytics.Dispose();
                    _analytics.Remove(parameters);
                }
                return new UpdateValue("Unknown field '" + fieldName + ".'", ReturnCode.Error);
            }

            // A topic already recorded keeps its first field and parameters.
            if (!_subscriptions.ContainsKey(topicID))
            {
                _subscriptions.Add(topicID, new SubscriptionDetails { Field = fieldName, OptionAnalyticsParameters = parameters });
            }

            // Returns the value known now; later values arrive through NewUpdate.
            return analytics.GetFieldValue(fieldName);
        }

        private void Log(string line)
        {
            _log?.Log(line);
        }

        private void AnalyticsPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            var analytics = sender as OptionAnalytics;
            var status = analytics.DownloadStatus;
        }

        public void OnNewUpdate(RequestID requestId, in UpdateValue val)
        {
            NewUpdate?.Invoke(requestId, in val);
        }

        public OptionAnalytics MakeSubscription(OptionAnalyticsParameters parameters)
        {
            // Filters the single-option analytics feed on symbol, option model and both price
            // selections; volatility and interest rate add filters only when given.
            LiveQuery<KnownFields> liveQuery = QueryGenerators.AdviseOptionAnalyticsSingle(_connections.IpcConnection)
                .Where(row => row.PriceSymbol == parameters.OptionSymbol
                              && row.OptionModel == parameters.OptionModel
                              && row.UnderlierPriceSelection == Translate(parameters.UnderlierPriceSelection)
                              && row.ContractPriceSelection == Translate(parameters.ContractPriceSelection));

            if (parameters.Volatility.HasValue)
            {
                liveQuery = liveQuery.Where(row => row.Volatility == parameters.Volatility);
            }

            if (parameters.InterestRate.HasValue)
            {
                // The parameter is a percentage and the feed compares fractions, so 5 becomes
                // 0.05.
                double interestRate = parameters.InterestRate.Value / 100d;
                liveQuery = liveQuery.Where(row => row.InterestRate == interestRate);
            }

            // Each row is projected through AnalyticsOfRow into the returned OptionAnalytics.
            return liveQuery.Select(AnalyticsOfRow);
        }

        public event RequestUpdateHandler? NewUpdate;

        /// <summary>
        /// Casts between the two PriceSelection enums by numeric value, so their members must keep
        /// matching numbers; null stays null.
        /// </summary>
        private static Ellevo.Connectivity.IpcClient.PriceSelection? Translate(Ellevo.Data.PriceSelection? priceSelection)
        {
            if (priceSelection.HasValue)
            {
                return (Ellevo.Connectivity.IpcClient.PriceSelection)priceSelection.Value;
            }
            return null;
        }

        /// <summary>
        /// Topic-side record that Unsubscribe uses to reach the shared analytics and the field to
        /// release.
        /// </summary>
        private sealed class SubscriptionDetails
        {
            public OptionAnalyticsParameters OptionAnalyticsParameters { get; init; }
            public string Field { get; init; }
        }
    }
}
