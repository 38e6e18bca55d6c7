/*
 * A read-only string-to-object dictionary holding the properties of one symbol, fetched as a JSON
 * object from the connection's SymbolPropertiesFacet. ResetWith stores the symbol and connection
 * and starts a refresh timer that runs Refresh and ForceRefresh. Each successful load replaces the
 * whole inner map and moves Status through Working to Idle. Failures set ErrorMessage and Status
 * Error. Client-side failures (4xx codes, login, credential and internal errors) are not retried;
 * other failures start a retry timer. Status and Description changes are announced through
 * PropertyChanged.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;
using Ellevo.Data;
using AvalancheClient = Ellevo.Connectivity.AvalancheClient;
using IpcClient = Ellevo.Connectivity.IpcClient;

namespace Ellevo.Windows.Controls.Data
{
    public class SymbolProperties : IReadOnlyDictionary<string, object>, WithSynchronizationStatus, INotifyPropertyChanged
    {
        private string _userDefinedLable;
        private bool _isRefreshing;
        private SynchronizationStatus _status;
        private SymbolEntity _symbol;
        private ActionRefreshTimer _refreshTimer;
        private ActionRefreshTimer _errorRefreshTimer;
        private readonly Regex _errorCodeExtractor = new Regex(@"\bcode\s*(\d+)\b:\s*");
        /// <summary>
        /// The product is 7,200,000; it is the period of the main refresh timer.
        /// </summary>
        private readonly int _defaultRefreshTime = 2 * 60 * 60 * 1000;
        /// <summary>
        /// The product is 60,000; it is the period of the error-retry timer, which is created with
        /// a count of 5.
        /// </summary>
        private readonly int _defaultErrorRefreshTime = 60 * 1000;

        /// <summary>
        /// Inner data maintained in transparent datacontainer...
        /// </summary>
        private ReadOnlyMap<string, object> _real = new ReadOnlyMap<string, object>(EmptyEnumerable<KeyValuePair<string, object>>.Instance);

        public SymbolProperties(SymbolEntity symbol, string userDefinedLabel = null)
        {
            Symbol = symbol;
            // Assigning Symbol may already have set the label from the symbol's UserComment; an
            // explicit label overrides it, and null keeps it.
            _userDefinedLable = userDefinedLabel ?? _userDefinedLable;
        }

        public SymbolProperties(SymbolEntity symbol, MarketConnection connection, string userComment)
            : this(symbol, userComment)
        {
            Connection = connection;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public MarketConnection Connection { get; private set; }

        public SynchronizationStatus Status
        {
            get => _status;
            private set
            {
                if (_status != value)
                {
                    _status = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Status)));
                }
            }
        }

        public SymbolEntity Symbol
        {
            get => _symbol;
            private set
            {
                // A new symbol discards the old label. A ParametrizedSymbolEntity carrying a
                // UserComment supplies the new label, so Description is re-announced.
                if (_symbol != value)
                {
                    _symbol = value;
                    _userDefinedLable = null;
                    if (_symbol is ParametrizedSymbolEntity parametrizedSymbol &&
                        parametrizedSymbol.TryGet<UserComment>(out var comment))
                    {
                        _userDefinedLable = comment?.Value;
                    }
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Description)));
                }
            }
        }

        protected ActionRefreshTimer RefreshTimer
        {
            get => _refreshTimer; 
            private set
            {
                // The previous timer is disposed whenever a new one, or null, is assigned.
                _refreshTimer?.Dispose();
                _refreshTimer = value;
            }
        }

        protected ActionRefreshTimer ErrorRefreshTimer
        {
            get => _errorRefreshTimer; 
            private set
            {
                _errorRefreshTimer?.Dispose();
                _errorRefreshTimer = value;
            }
        }

        public string Description => _userDefinedLable ?? Symbol?.Expression;
        public string ErrorMessage { get; private set; }

        public IEnumerable<string> Keys => _real.Keys;
        public IEnumerable<object> Values => _real.Values;
        public int Count => _real.Count;
        /// <summary>
        /// A missing key gives null instead of throwing, which suits grid column bindings for rows
        /// that lack a column's key.
        /// </summary>
        public object this[string key] => Keys.Contains(key) ? _real[key] : default;

        private async void Refresh()
        {
            var propertiesFacet = Connection.AsFacet<SymbolPropertiesFacet>();
            var symbol = Symbol;
            // A symbol whose string conversion is empty fails at once, without a request and
            // without scheduling a retry.
            if (string.IsNullOrEmpty((string)symbol))
            {
                ErrorMessage = "Invalid symbol";
                Status = SynchronizationStatus.Error;
            }
            else
            {
                await SendRequest(propertiesFacet, symbol);
            }
        }

        private async Task SendRequest(SymbolPropertiesFacet propertiesFacet, SymbolEntity symbol)
        {
            try
            {
                // The map is swapped, never mutated, so readers see either the old or the new
                // properties set entirely.
                Status = SynchronizationStatus.Working;

                var jsonResult = await propertiesFacet.GetSymbolInformation(symbol, forceRefresh: false);
                var result = Parse(jsonResult);
                ErrorRefreshTimer = null;
                _real = new ReadOnlyMap<string, object>(result);
                Status = SynchronizationStatus.Idle;
            }
            catch (AvalancheClient.AvalancheException exc)
            {
                switch (exc.ErrorMessage)
                {
                    case IpcClient.InternalErrorMessage _:
                    case IpcClient.LoginFailedErrorMessage _:
                    case IpcClient.InvalidCredentialsErrorMessage _:
                    // This guarded case must precede the unguarded ServerErrorMessage case. A 404
                    // ends here with no retry, while a 503 falls to the case below and is retried.
                    case IpcClient.ServerErrorMessage err when err.ErrorCode >= 400 && err.ErrorCode < 500:
                        SetError(exc.ErrorMessage.ToString());
                        break;
                    case IpcClient.ServerErrorMessage _:
                    case IpcClient.QueryErrorMessage _:
                        SetError(exc.ErrorMessage.ToString(), true);
                        break;
                    default:
                        SetError(exc.ErrorMessage.ToString());
                        break;
                }
            }
            catch (Exception exc)
            {
                // Example: "request failed with code 404: not found" yields 404, so the error is
                // not retried. A message without a code, or with a code of 500, schedules a retry.
                if (TryParseErrorCodeFromException(exc, out var errorCode) && errorCode.HasValue && errorCode >= 400 && errorCode < 500)
                {
                    SetError(exc.Message);
                }
                else
                {
                    SetError(exc.Message, true);
                }
            }
        }

        private IEnumerable<KeyValuePair<string, object>> Parse(JsonElement jsonResult)
        {
            var jsonProperties = jsonResult
                                .EnumerateObject()
                                .Select(prop => new SymbolProperty(prop.Name, prop.Value));
            
            // A result arriving means any pending error retry is disposed.
            ErrorRefreshTimer = null;

            if (jsonProperties.IsEmpty())
            {
                return EmptyEnumerable<KeyValuePair<string, object>>.Instance;
            }

            var result =
                jsonProperties.Select(sp => new KeyValuePair<string, object>(sp.Key, sp.Value));
            return result;
        }

        private bool TryParseErrorCodeFromException(Exception exc, out int? errorCode)
        {
            // The pattern needs the word "code", optional spaces, digits, a word boundary and then
            // a colon. Digits too large for an int fail TryParse, which returns false.
            var match = _errorCodeExtractor.Match(exc.Message);
            if (match.Success)
            {
                if (match.Groups?.Count > 0)
                {
                    if (int.TryParse(match.Groups[1]?.Value, out var code))
                    {
                        errorCode = code;
                        return true;
                    }
                }
            }

            errorCode = null;
            return false;
        }

        private void SetError(string errorMessage, bool shouldScheduleRefresh = false)
        {
            ErrorMessage = errorMessage;
            Status = SynchronizationStatus.Error;
            // An existing retry timer is kept rather than restarted, so repeated failures during
            // retries do not reset its count.
            if (shouldScheduleRefresh && ErrorRefreshTimer == null)
            {
                ErrorRefreshTimer = new ActionRefreshTimer(_defaultErrorRefreshTime, 5);
                ErrorRefreshTimer.ExecuteLater(Refresh);
                // Once the timer reports its end, it is cleared (and disposed), allowing a later
                // failure to start a new one.
                ErrorRefreshTimer.EndOfExecutionReached += OnErrorRefreshTimerExpired;
            }
        }

        private void OnErrorRefreshTimerExpired(object sender, EventArgs e)
        {
            ErrorRefreshTimer = null;
        }

        public void ResetWith(SymbolEntity entity, MarketConnection connection)
        {
            // Nothing changes when both the symbol and the connection equal the current ones.
            if (entity != Symbol || connection != Connection)
            {
                // The new timer replaces and disposes the old one before the symbol and connection
                // change.
                RefreshTimer = new ActionRefreshTimer(_defaultRefreshTime);
                Symbol = entity;
                Connection = connection;
                RefreshTimer.ExecuteFollowedBy(Refresh, ForceRefresh);
            }
        }

        private async void ForceRefresh()
        {
            try
            {
                _isRefreshing = true;
                var propertiesFacet = Connection.AsFacet<SymbolPropertiesFacet>();
                var symbol = Symbol;
                if (string.IsNullOrEmpty((string)symbol))
                {
                    ErrorMessage = "Invalid symbol";
                    Status = SynchronizationStatus.Error;
                }
                else
                {
                    Status = SynchronizationStatus.Working;

                    // Unlike SendRequest, this requests forceRefresh true and turns every failure
                    // into one generic message with a scheduled retry. That retry runs Refresh,
                    // not ForceRefresh.
                    var jsonResult = await propertiesFacet.GetSymbolInformation(symbol, forceRefresh: true);
                    var result = Parse(jsonResult);
                    ErrorRefreshTimer = null;
                    _real = new ReadOnlyMap<string, object>(result);
                    Status = SynchronizationStatus.Idle;
                }
            }
            catch (Exception exc)
            {
                TraceExt.TraceError($"[SYMBOL PROPERTIES]: Error refreshing properties: {exc.Message}");
                SetError("There has been an error refreshing properties. Please try again.", true);
            }
            finally
            {
                _isRefreshing = false;
            }
        }

        public void TryRefresh()
        {
            // This does nothing until ResetWith has created the timer.
            RefreshTimer?.Execute(ForceRefresh);
        }

        public bool ContainsKey(string key)
        {
            return Keys.Contains(key);
        }

        public bool TryGetValue(string key, out object value)
        {
            if (ContainsKey(key))
            {
                value = _real[key];
                return true;
            }

            value = default;
            return false;
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
        {
            // Enumeration uses the map current at the call; a later refresh installs a new map
            // without affecting a running enumerator.
            return _real.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _real.GetEnumerator();
        }
    }
}
