/*
 * Works out the display price format for one symbol from a live server connection. The constructor
 * asks for the symbol's field set. When that resolves, the quote, daily and curve field keys are
 * chosen and the instance registers as a connection listener. Each connect sends a quote request;
 * a response with no usable first value leads to a daily request, and then to a forward-curve
 * request. The first recognised price code wins, and any error response, or an empty final answer,
 * switches to the fallback format. Each outcome updates _format, Status and ErrorMessage and fires
 * PropertyChanged once for the current subscribers.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Diagnostics;

namespace Ellevo.Data.TorriRix
{
    /// <summary>
    /// Implements the listener interface so the connection can call OnConnected. The listener is
    /// added only after the field set resolves, and is removed after the forward-curve step or on
    /// Dispose.
    /// </summary>
    internal sealed class LivePriceFormatImpl : LivePriceFormat,
            AsyncServerConnectionListener
    {
        /// <summary>
        /// Format used whenever a request returns an error or the forward-curve step yields no
        /// recognisable code; the trace message in RequestSucceeded reports its NumDecimals.
        /// </summary>
        private static readonly PriceFormat __fallbackPriceFormat = PriceFormatUtils.BaseTenThousandths;
        /// <summary>
        /// Shared counter that gives each instance its hash code; it is incremented once per
        /// constructor call, including calls made from Clone.
        /// </summary>
        private static int __instanceCounter;

        /// <summary>
        /// Request field keys used when the field set is the default one, and the last resort when
        /// a custom field set has no suitable numeric field.
        /// </summary>
        private const string __defaultQuoteField = "mrv";
        private const string __defaultDailyField = "close";
        private const string __defaultCurveField = "close";

        private readonly int _hashCode;
        private readonly string _symbol;
        private readonly Action<string, PriceFormat> _callOnObtained;
        private readonly Func<string, FieldSet> _fieldSetGetter;
        private AsyncServerConnection _connection;
        private AsyncServerConnectionInstance _connectionInstance;
        private SynchronizationStatus _status;
        private string _errorMessage;
        /// <summary>
        /// Formatting reported by the properties and by Format until a lookup finishes; only
        /// SignalOk replaces it.
        /// </summary>
        private PriceFormat _format = PriceFormatUtils.DefaultFormatting;
        /// <summary>
        /// Reassigned by OnGetFieldSetToCheckIfDecimal before the listener is added, so the first
        /// OnConnected already sees the chosen keys.
        /// </summary>
        private string _quoteRequestField = __defaultQuoteField;
        private string _dailyRequestField = __defaultDailyField;
        private string _curveRequestField = __defaultCurveField;

        /// <summary>
        /// Handle on the pending field-set lookup; the callback disposes and clears it.
        /// </summary>
        private StatusResolver<FieldSet> _fieldSetResolver;

        public LivePriceFormatImpl(
                AsyncServerConnection connection,
                string symbol,
                Func<string, FieldSet> fieldSetGetter,
                Action<string, PriceFormat> callOnObtained)
        {
            ExceptionHelpers.ThrowIfNull(connection, nameof(connection));

            _hashCode = ++__instanceCounter;
            _connection = connection;
            _symbol = symbol;
            _callOnObtained = callOnObtained;
            _fieldSetGetter = fieldSetGetter;
            // The lookup starts here, so the listener registration, and with it every request,
            // waits until this callback has run.
            _fieldSetResolver = fieldSetGetter(_symbol).OnResolved(OnGetFieldSetToCheckIfDecimal);
        }

        public SynchronizationStatus Status
        {
            get { return _status; }
        }

        public string ErrorMessage
        {
            get { return _errorMessage; }
        }

        /// <summary>
        /// These members read whatever _format holds at the moment, so their values change once a
        /// lookup completes.
        /// </summary>
        public bool IsDecimal => _format.IsDecimal;

        public long ToLongMultiplier => _format.ToLongMultiplier;

        public int NumDecimals => _format.NumDecimals;

        public int PrimaryDenominator => _format.PrimaryDenominator;

        public int SecondaryDenominator => _format.SecondaryDenominator;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Format(
            double price,
            PriceFormatType formatType,
            string overrideFormat = null,
            bool separateThousands = false)
        {
            return ((IPriceFormattable)_format).Format(price, formatType, overrideFormat, separateThousands);
        }

        public override bool Equals(object obj)
        {
            return PriceFormatUtils.Equals(this, obj as PriceFormat);
        }

        public bool Equals(PriceFormat other)
        {
            return PriceFormatUtils.Equals(this, other);
        }
        
        /// <summary>
        /// The hash code is fixed at construction, so it stays the same when _format is replaced
        /// later.
        /// </summary>
        public override int GetHashCode()
        {
            return _hashCode;
        }
        
        void AsyncServerConnectionListener.OnConnected(AsyncServerConnectionInstance connectionInstance, ReconnectReason reason)
        {
            // A null connection means Dispose has run, so no request is sent.
            if (_connection == null) return;

            // The symbol is copied into a local so the expression captures a plain variable rather
            // than a member of this instance.
            var symbol = _symbol;
            var eqSrt = QueryUtilities.ExpressionToConditionString<KnownFields>(
                row => row.PriceSymbol == symbol);

            // Stored because the daily and forward-curve requests are sent from the response
            // callbacks over this same instance.
            _connectionInstance = connectionInstance;
            _connectionInstance.Send(
                        IdGenerator.Generate(),
                        KnownRequests.GetQuotes.Service,
                        KnownRequests.GetQuotes.Request,
                        _quoteRequestField,
                        eqSrt,
                        OnGetQuoteResponse);  // Executing on background thread
        }

        /// <summary>
        /// Login failures and disconnects leave the current format and status unchanged. If
        /// OnConnected is called again, the chain restarts from the quote request.
        /// </summary>
        void AsyncServerConnectionListener.OnLoginFailed(int errorCode, string errorMessage, bool credentialsNeededBeforeContinuing)
        {
        }

        void AsyncServerConnectionListener.OnDisconnected(ReconnectReason reason)
        {
        }

        private void OnGetQuoteResponse(in ResponseMessage msg)
        {
            if (_connection == null) return;

            // On an error response, RequestSucceeded has already applied the fallback format, so
            // nothing more is done here.
            if (RequestSucceeded(msg, "quote", _quoteRequestField))
            {
                var payload = msg.AsBinary().Data;
                TracePayload(
                    msg.StreamId,
                    KnownRequests.GetQuotes,
                    _quoteRequestField,
                    payload);

                // Only the first returned value decides the price code. An empty payload, or a
                // field type that ToPriceCode cannot map, falls through to the daily request.
                if (payload.Length > 0)
                {
                    var nullablePriceCode = ToPriceCode(payload[0]);
                    if (nullablePriceCode is PriceBaseCode code1)
                    {
                        SignalOk(code1);
                        return;
                    }
                }

                // DaysBack == 1 asks for a single day of history for the symbol.
                var symbol = _symbol;
                var eqSrt = QueryUtilities.ExpressionToConditionString<KnownFields>(row =>
                    row.PriceSymbol == symbol
                    &&
                    row.DaysBack == 1);

                _connectionInstance.Send(
                        IdGenerator.Generate(),
                        KnownRequests.GetDaily.Service,
                        KnownRequests.GetDaily.Request,
                        _dailyRequestField,
                        eqSrt,
                        OnGetDailyResponse);  // Executing on background thread
            }
        }

        private void OnGetDailyResponse(in ResponseMessage msg)
        {
            if (_connection == null) return;

            if (RequestSucceeded(msg, "daily", _dailyRequestField))
            {
                var payload = msg.AsBinary().Data;
                TracePayload(
                    msg.StreamId,
                    KnownRequests.GetDaily,
                    _dailyRequestField,
                    payload);

                if (payload.Length > 0)
                {
                    var nullablePriceCode = ToPriceCode(payload[0]);
                    if (nullablePriceCode is PriceBaseCode code)
                    {
                        SignalOk(code);
                        return;
                    }
                }

                var symbol = _symbol;
                // Asks for a single point of the latest curve whose root is the symbol.
                var eqSrt = QueryUtilities.ExpressionToConditionString<KnownFields>(row =>
                    row.CurveRoot == symbol
                    &&
                    row.CurveDate == "latest"
                    &&
                    row.CurveSize == 1
                );

                _connectionInstance.Send(
                        IdGenerator.Generate(),
                        KnownRequests.GetForwardCurve.Service,
                        KnownRequests.GetForwardCurve.Request,
                        _curveRequestField,
                        eqSrt,
                        OnGetForwardCurveResponse);  // Executing on background thread
            }
        }

        private void OnGetForwardCurveResponse(in ResponseMessage msg)
        {
            // The connection is read once, so RemoveListener below still has a reference if
            // Dispose clears the field while this runs.
            var connection = _connection;
            if (connection == null) return;

            if (RequestSucceeded(msg, "curve", _curveRequestField))
            {
                var payload = msg.AsBinary().Data;
                TracePayload(
                    msg.StreamId,
                    KnownRequests.GetForwardCurve,
                    _curveRequestField,
                    payload);

                // This is the last step. With no recognisable code here, OnFail applies the
                // fallback format instead of sending another request.
                var nullablePriceCode = payload.Length > 0 ? ToPriceCode(payload[0]) : null;
                if (nullablePriceCode is PriceBaseCode code)
                {
                    SignalOk(code);
                }
                else
                {
                    OnFail();
                }
            }

            // The forward curve is the last lookup step, so the listener is no longer needed.
            connection.RemoveListener(this);
        }

        /// <summary>
        /// Maps the type of a returned value to a base code. Price-typed values carry their own
        /// code, double types give Ten and the listed integer types give One. Any other type yields
        /// null, which callers treat as no answer.
        /// </summary>
        private static PriceBaseCode? ToPriceCode(in FieldValue fieldValue)
        {
            switch (fieldValue.Type)
            {
                case FieldType.PriceRaw:
                case FieldType.PriceBaseCode:
                    return fieldValue.ToPriceCode();
                case FieldType.NonNullableDouble:
                case FieldType.Double:
                    return PriceBaseCode.Ten;
                case FieldType.Int32:
                case FieldType.Int16:
                case FieldType.SByte:
                case FieldType.UInt8:
                    return PriceBaseCode.One;
                case FieldType.NonNullableInt64:
                case FieldType.NonNullableUInt32:
                case FieldType.NonNullableInt32:
                case FieldType.UInt64:
                    return PriceBaseCode.One;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Returns false and applies the fallback format on any error code. It traces either the
        /// parsing error text or the numeric code in decimal and hex; for example, code 255 is
        /// traced as Error 255 [0xFF].
        /// </summary>
        private bool RequestSucceeded(in ResponseMessage msg, string query, string field)
        {
            var code = msg.ResponseCode;
            if (code.IsError)
            {
                if (code.IsInternalParsingError)
                {
                    Trace.TraceError(
                        $"Received response for stream {msg.StreamId}: Error parsing query response "
                        + msg.ErrorMessage);
                }
                else
                {
                    Trace.TraceError(
                        $"Received response for stream {msg.StreamId}: Error {code.ErrorCode} [0x{code.ErrorCode:X}]: "
                        + msg.ErrorMessage);
                }

                Trace.TraceInformation(
                    $"Unable to get the {field} from {query} for {_symbol}... falling back "
                    + $"to the default precision - {__fallbackPriceFormat.NumDecimals} decimals.");
                
                OnFail();
                return false;
            }
            
            return true;
        }

        /// <summary>
        /// A failed lookup ends in the Stable status with the fallback format, not in the Error
        /// status.
        /// </summary>
        private void OnFail()
        {
            SignalOk(__fallbackPriceFormat);
        }

        private static void TracePayload(
            int streamId,
            StaticQueryDefinition queryDefinition,
            string field,
            FieldValue[] payload)
        {
            // The message is built only when the decoded-responses switch enables information
            // tracing. For a three-record payload it reads "<first value> from 3 records
            // received".
            if (TraceSwitches.DecodedResponses.TraceInfo)
            {
                var partialMsg = (payload.Length > 0)
                        ? $"{payload[0].ToStringValue()} from "
                        : string.Empty;

                partialMsg += $"{payload.Length} records received";
                Trace.TraceInformation(
                    $"Received response for stream {streamId}: {queryDefinition.Service}/{queryDefinition.Request}/"
                    + field + "\n > Response contents: " + partialMsg);
            }
        }

        /// <summary>
        /// Null arrives here when PriceFormatUtils.Make returns null for a code, and it becomes the
        /// Error status. Otherwise the obtained callback receives this instance, _format is
        /// replaced and the status becomes Stable.
        /// </summary>
        private void SignalOk(PriceFormat priceFormat)
        {
            if (priceFormat is null)
            {
                SignalError("Internal error: Unrecognized price code.");
                return;
            }

            _callOnObtained(_symbol, this);
            _format = priceFormat;
            SignalStable();
        }

        private void SignalOk(PriceBaseCode code)
        {
            SignalOk(PriceFormatUtils.Make(code));
        }

        private void SignalStable()
        {
            _errorMessage = null;
            _status = SynchronizationStatus.Stable;

            RaisePropertyChanged();
        }

        private void SignalError(string msg)
        {
            _errorMessage = msg;
            _status = SynchronizationStatus.Error;

            RaisePropertyChanged();
        }

        private void RaisePropertyChanged()
        {
            // Subscribers are detached before the call, so each handler hears only the next change
            // and must subscribe again to hear later ones. A null property name marks every
            // property as changed.
            var propertyChanged = PropertyChanged;
            if (propertyChanged != null)
            {
                PropertyChanged = null;
                propertyChanged(this, new PropertyChangedEventArgs(null));
            }
        }

        /// <summary>
        /// Runs when the field-set lookup resolves. The finally block disposes the field set and
        /// any stored resolver, whether the method returns early, signals an error or succeeds.
        /// </summary>
        private void OnGetFieldSetToCheckIfDecimal(FieldSet fieldSet)
        {
            try
            {
                if (_connection == null) return;

                var status = fieldSet.Status;

                if (status == SynchronizationStatus.Error)
                {
                    SignalError(fieldSet.ErrorMessage);
                    return;
                }

                // For a custom field set the keys are rebuilt from scratch; the default field set
                // keeps the constant keys.
                if (!(fieldSet.Id is DefaultFieldSetId))
                {
                    string firstKeyOfAnyDouble = null;
                    string firstKeyOfResult = null;

                    string firstKeyOfAnyNumeric = null;
                    string firstKeyOfNumericValue = null;

                    string firstKeyOfAnyForwardCurveInput = null;
                    string firstKeyOfForwardCurveInputValue = null;

                    _quoteRequestField = null;
                    _dailyRequestField = null;
                    _curveRequestField = null;

                    // Only numeric fields are considered. For each query type, the loop records
                    // the first supported key and the first key with a role other than None.
                    // Quotes also take the first field with the Mark role or that is primary for
                    // prices; daily and curve take the first primary field.
                    foreach (var field in fieldSet.Fields)
                    {
                        if (!field.IsNumeric()) continue;

                        if (field.IsSupportedFor(FieldQueryTypeSupport.Quotes))
                        {
                            firstKeyOfAnyDouble ??= field.Key;
                            if (field.Role != FieldRole.None) firstKeyOfResult ??= field.Key;

                            // When the condition is false, this assigns the current value, which
                            // is still null, so the key stays open for a later field.
                            _quoteRequestField ??= (field.Role == FieldRole.Mark || field.IsPrimaryFor(FieldPrimaryStatus.Prices))
                                    ? field.Key
                                    : _quoteRequestField;
                        }

                        if (field.IsSupportedFor(FieldQueryTypeSupport.Daily))
                        {
                            firstKeyOfAnyNumeric ??= field.Key;
                            if (field.Role != FieldRole.None) firstKeyOfNumericValue ??= field.Key;

                            if (_dailyRequestField == null && field.IsPrimaryFor(FieldPrimaryStatus.Prices)) _dailyRequestField = field.Key;
                        }

                        if (field.IsSupportedFor(FieldQueryTypeSupport.ForwardCurve))
                        {
                            firstKeyOfAnyForwardCurveInput ??= field.Key;
                            if (field.Role != FieldRole.None) firstKeyOfForwardCurveInputValue ??= field.Key;

                            if (_curveRequestField == null && field.IsPrimaryFor(FieldPrimaryStatus.ForwardCurve)) _curveRequestField = field.Key;
                        }
                    }

                    // Fallback order is the explicitly chosen key, then the first key with a role,
                    // then the first supported key, then the constant. For example, quote fields A
                    // (role None) and B (another role), neither Mark nor primary, give B; if
                    // neither has a role, they give A.
                    _quoteRequestField ??= firstKeyOfResult ?? firstKeyOfAnyDouble ?? __defaultQuoteField;
                    _dailyRequestField ??= firstKeyOfNumericValue ?? firstKeyOfAnyNumeric ?? __defaultDailyField;
                    _curveRequestField ??= firstKeyOfForwardCurveInputValue ?? firstKeyOfAnyForwardCurveInput ?? __defaultCurveField;
                }

                // The listener is added only after the keys are settled, so every request uses
                // them.
                _connection.AddListener(this, SynchronizationContext.Current);
            }
            finally
            {
                // The null check covers the case where this runs before the constructor has stored
                // the resolver.
                _fieldSetResolver?.Dispose();
                _fieldSetResolver = null;

                fieldSet.Dispose();
            }
        }

        public LivePriceFormat Clone()
        {
            // The copy starts its own field-set lookup and listener, gets a new hash code and
            // reports default formatting until that lookup finishes.
            return new LivePriceFormatImpl(_connection, _symbol, _fieldSetGetter, _callOnObtained);
        }

        public void Dispose()
        {
            // Clearing _connection makes pending callbacks return early, since each one checks it
            // first.
            if (_connection != null)
            {
                _connection.RemoveListener(this);
                _connection = null;
            }

            PropertyChanged = null;
        }
    }
}
