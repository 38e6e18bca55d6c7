/*
 * Works out a symbol's price precision and exchange time zone by asking a data server in up to
 * three stages. The constructor asks for the symbol's field set. Once that resolves, the quote,
 * daily and curve request fields are chosen and the object registers as a connection listener, and
 * each connect sends a quote request. A quote response with no usable price code leads to a daily
 * request, and that in turn to a forward-curve request. The first usable code becomes the price
 * format, while an error response or an empty last stage falls back to a fixed default. Dispose
 * detaches the listener and nulls the connection, which makes every later callback return early.
 */
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Diagnostics;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;

namespace Ellevo.Data.TorriRix
{
  internal sealed class ServerSymbolMetadata : LivePriceFormat, IDisposable, LiveExchangeTimeZone, AsyncServerConnectionListener
  {
    /// <summary>
    /// Request fields used when the field set is the default one, or when it offers no numeric
    /// field for that query type.
    /// </summary>
    private const string __defaultQuoteField = "mrv";
    private const string __defaultDailyField = "close";
    private const string __defaultCurveField = "close";

    /// <summary>
    /// Format applied when a request fails or the last stage yields no usable price code; its
    /// NumDecimals also appears in the trace message.
    /// </summary>
    private static readonly PriceFormat __fallbackPriceFormat = PriceFormatUtils.BaseTenThousandths;

    /// <summary>
    /// Shared counter that numbers instances from 1 in creation order, so each instance gets its
    /// own hash code whatever its format.
    /// </summary>
    private static int __instanceCounter;
    private readonly int _hashCode;
    private readonly string _symbol;
    /// <summary>
    /// Invoked with the symbol and this instance each time a format is signalled, including the
    /// fallback.
    /// </summary>
    private readonly Action<string, ServerSymbolMetadata> _callOnObtained;

    private readonly Func<string, FieldSet> _fieldSetGetter;
    private readonly TimeZones _timeZones;

    /// <summary>
    /// Set to null by Dispose; every callback checks it first and does nothing once it is null.
    /// </summary>
    private AsyncServerConnection _connection;
    /// <summary>
    /// Captured on connect and reused to send the daily and curve follow-up requests.
    /// </summary>
    private AsyncServerConnectionInstance _connectionInstance;

    private SynchronizationStatus _status;
    private string _errorMessage;
    /// <summary>
    /// Stays at the default formatting until the first response, so Format and the precision
    /// properties work before any server data arrives.
    /// </summary>
    private PriceFormat _format = PriceFormatUtils.DefaultFormatting;
    private StatusResolver<FieldSet> _fieldSetResolver;
    /// <summary>
    /// Replaced with fields chosen from the symbol's field set in OnFieldSetResolved, before any
    /// request is sent.
    /// </summary>
    private string _quoteRequestField = __defaultQuoteField;
    private string _dailyRequestField = __defaultDailyField;
    private string _curveRequestField = __defaultCurveField;

    public ServerSymbolMetadata(AsyncServerConnection connection, string symbol, TimeZones timeZones, Func<string, FieldSet> fieldSetGetter, Action<string, ServerSymbolMetadata> callOnObtained)
    {
      ExceptionHelpers.ThrowIfNull(connection, "connection");

      _hashCode = ++__instanceCounter;
      _connection = connection;
      _symbol = symbol;
      _timeZones = timeZones;
      _callOnObtained = callOnObtained;

      _fieldSetGetter = fieldSetGetter;
      // The resolver is kept so it can be disposed once the field set has been handled; the server
      // is not contacted until then.
      _fieldSetResolver = _fieldSetGetter(_symbol).OnResolved(OnFieldSetResolved);
    }

    public SynchronizationStatus Status => _status;

    public string ErrorMessage => _errorMessage;

    public bool IsDecimal => _format.IsDecimal;

    public long ToLongMultiplier => _format.ToLongMultiplier;

    public int NumDecimals => _format.NumDecimals;

    public int PrimaryDenominator => _format.PrimaryDenominator;

    public int SecondaryDenominator => _format.SecondaryDenominator;

    public TimeZoneInfo ExchangeTimeZone { get; private set; }

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Delegates to whichever format is current, so the output changes once the server answers.
    /// </summary>
    public string Format(double price, PriceFormatType formatType, string overrideFormat = null, bool separateThousands = false) => ((IPriceFormattable)_format).Format(price, formatType, overrideFormat, separateThousands);

    /// <summary>
    /// Compares by price format through PriceFormatUtils; an argument that is not a PriceFormat is
    /// passed on as null.
    /// </summary>
    public override bool Equals(object obj) => PriceFormatUtils.Equals(this, obj as PriceFormat);

    public bool Equals(PriceFormat other) => PriceFormatUtils.Equals(this, other);

    public override int GetHashCode() => _hashCode;

    /// <summary>
    /// Runs on every connect, including reconnects, and restarts the lookup at the quote stage.
    /// </summary>
    void AsyncServerConnectionListener.OnConnected(AsyncServerConnectionInstance connectionInstance, ReconnectReason reason)
    {
      if (_connection == null)
        return;

      string quoteQuery = QueryUtilities.ExpressionToConditionString<KnownFields>(row => row.PriceSymbol == _symbol);
      // Stored before sending so the response handlers can issue their follow-up requests on the
      // same connection instance.
      _connectionInstance = connectionInstance;
      _connectionInstance.Send(IdGenerator.Generate(), KnownRequests.GetQuotes.Service, KnownRequests.GetQuotes.Request, WithExchangeTimeZoneField(_quoteRequestField), quoteQuery, OnGetQuoteResponse, null);
    }

    /// <summary>
    /// Appends the time zone as a second requested field, so payload[1] of a quote or daily
    /// response holds its name; for example "close" becomes "close,exchangetimezone". The curve
    /// request does not use it and reads only payload[0].
    /// </summary>
    private static string WithExchangeTimeZoneField(string field) => field + ",exchangetimezone";

    /// <summary>
    /// Login failures and disconnects are ignored; the lookup only reacts to OnConnected.
    /// </summary>
    void AsyncServerConnectionListener.OnLoginFailed(int errorCode, string errorMessage, bool credentialsNeededBeforeContinuing)
    {
    }

    void AsyncServerConnectionListener.OnDisconnected(ReconnectReason reason)
    {
    }

    private void OnGetQuoteResponse(in ResponseMessage msg)
    {
      if (_connection == null)
        return; 

      ResponseCode responseCode = msg.ResponseCode;

      string fieldsStr = WithExchangeTimeZoneField(_quoteRequestField);

      // On an error response RequestSucceeded has already applied the fallback format, so nothing
      // more is sent.
      if (RequestSucceeded(msg, "quote", fieldsStr))
      {
        FieldValue[] payload = msg.AsBinary().Data;

        TracePayload(msg.StreamId, KnownRequests.GetQuotes, fieldsStr, payload);

        // The time zone is read before the price code, so it is kept even when this stage falls
        // through to the daily request.
        if (payload.Length > 1)
          TrySetExchangeTimeZone(payload[1].ToStringValue());

        if (payload.Length > 0)
        {
          PriceBaseCode? priceBaseCode = ToPriceCode(payload[0]);

          if (priceBaseCode.HasValue)
          {
            SignalOk(priceBaseCode.Value);
            return;
          }
        }

        // No usable price code in the quote, so ask for the daily record one day back, again with
        // the time zone field.
        string dailyQuery = QueryUtilities.ExpressionToConditionString<KnownFields>(row => row.PriceSymbol == _symbol && row.DaysBack == 1);
        _connectionInstance.Send(IdGenerator.Generate(), KnownRequests.GetDaily.Service, KnownRequests.GetDaily.Request, WithExchangeTimeZoneField(_dailyRequestField), dailyQuery, OnGetDailyResponse, null);
      }
    }

    private void TrySetExchangeTimeZone(string timeZoneName)
    {
      // Once set, the time zone is never replaced; a null, empty or whitespace name leaves it null
      // so a later stage can still fill it.
      if (ExchangeTimeZone == null)
      {
        string trimmed = timeZoneName?.Trim();
        ExchangeTimeZone = string.IsNullOrEmpty(trimmed) ? null : _timeZones.GetByName(trimmed);
      }
    }

    private void OnGetDailyResponse(in ResponseMessage msg)
    {
      if (_connection == null)
        return;

      string fieldsStr = WithExchangeTimeZoneField(_dailyRequestField);

      if (RequestSucceeded(msg, "daily", fieldsStr))
      {
        FieldValue[] payload = msg.AsBinary().Data;

        TracePayload(msg.StreamId, KnownRequests.GetDaily, fieldsStr, payload);

        if (payload.Length > 1)
          TrySetExchangeTimeZone(payload[1].ToStringValue());

        if (payload.Length > 0)
        {
          PriceBaseCode? priceBaseCode = ToPriceCode(payload[0]);

          if (priceBaseCode.HasValue)
          {
            SignalOk(priceBaseCode.Value);
            return;
          }
        }

        // Last stage: the latest forward curve with the symbol as root and one entry only,
        // requested without the time zone field.
        string curveCurveQuery = QueryUtilities.ExpressionToConditionString<KnownFields>(row => row.CurveRoot == _symbol && row.CurveDate == "latest" && row.CurveSize == 1);
        _connectionInstance.Send(IdGenerator.Generate(), KnownRequests.GetForwardCurve.Service, KnownRequests.GetForwardCurve.Request, _curveRequestField, curveCurveQuery, OnGetForwardCurveResponse, null);
      }
    }

    private void OnGetForwardCurveResponse(in ResponseMessage msg)
    {
      if (_connection == null)
        return;

      if (RequestSucceeded(msg, "curve", _curveRequestField))
      {
        FieldValue[] payload = msg.AsBinary().Data;

        TracePayload(msg.StreamId, KnownRequests.GetForwardCurve, _curveRequestField, payload);

        bool obtained = false;

        if (payload.Length > 0)
        {
          PriceBaseCode? priceBaseCode = ToPriceCode(payload[0]);

          if (priceBaseCode.HasValue)
          {
            SignalOk(priceBaseCode.Value);
            obtained = true;
          }
        }

        // A successful curve response with no usable code also ends in the fallback format.
        if (!obtained)
          OnFail();
      }

      // Reached after the curve stage whatever the outcome, so later reconnects no longer restart
      // the lookup.
      _connection.RemoveListener(this);
    }

    /// <summary>
    /// Maps the field's value type to a price base code. Numeric values carry their own code, date
    /// and time types count as fractional, and the listed string formats count as base 2. Any other
    /// type returns null, which sends the caller on to its next stage or, at the curve stage, to
    /// the fallback.
    /// </summary>
    private static PriceBaseCode? ToPriceCode(in FieldValue fieldValue)
    {
      switch (fieldValue.Type)
      {
        case FieldType.Decimal or FieldType.Integer:
          return fieldValue.ToPriceCode();

        case FieldType.PresentationDate or FieldType.MilitaryTime:
          return PriceBaseCode.Fractional;

        case FieldType.DecimalStringNoNegativeZero or FieldType.DecimalStringNegativeZero or FieldType.DecimalStringFloorNegativeZero or FieldType.DecimalStringSeconds:
        case FieldType.IntegerStringNoNegativeZero or FieldType.IntegerStringNegativeZero or FieldType.IntegerStringFloorNegativeZero or FieldType.IntegerStringSeconds:
          return PriceBaseCode.Base2;
      }

      return null;
    }

    /// <summary>
    /// Returns true for any non-error response. On an error it logs the code, so error 26 shows as
    /// "Error 26 [0x1A]". It then applies the fallback format and returns false, which ends the
    /// chain of stages.
    /// </summary>
    private bool RequestSucceeded(in ResponseMessage msg, string query, string field)
    {
      ResponseCode responseCode = msg.ResponseCode;

      if (!responseCode.IsError)
        return true;

      if (responseCode.IsInternalParsingError)
        Trace.TraceError($"Received response for stream {msg.StreamId}: Error parsing query response {msg.ErrorMessage}");
      else
        Trace.TraceError($"Received response for stream {msg.StreamId}: Error {responseCode.ErrorCode} [0x{responseCode.ErrorCode:X}]: {msg.ErrorMessage}");

      Trace.TraceInformation($"Unable to get the {field} from {query} for {_symbol}... falling back to the default precision - {__fallbackPriceFormat.NumDecimals} decimals.");

      OnFail();
      return false;
    }

    private void OnFail() => SignalOk(__fallbackPriceFormat);

    /// <summary>
    /// Builds its text only when decoded-response tracing is on. A two-value payload reads "a, b
    /// from 2 records received", and an empty one "&lt;null&gt; from 0 records received". A single
    /// value with empty text leaves out " from " and gives just "1 records received".
    /// </summary>
    private static void TracePayload(int streamId, StaticQueryDefinition queryDefinition, string field, FieldValue[] payload)
    {
      if (TraceSwitches.DecodedResponses.TraceInfo)
      {
        string str = payload.Length > 0 ? (payload[0].ToStringValue() ?? "<null>") : "<null>";

        if (payload.Length > 1)
          str = str + ", " + (payload[1].ToStringValue() ?? "<null>");

        if (str.Length > 0)
          str += " from ";

        str += $"{payload.Length} records received";

        Trace.TraceInformation($"Received response for stream {streamId}: {queryDefinition.Service}/{queryDefinition.Request}/{field}\n > Response contents: {str}");
      }
    }

    /// <summary>
    /// A null format sets the error status instead of changing the format. Otherwise the obtained
    /// callback runs first, then the format is replaced and the status becomes stable with the
    /// error message cleared.
    /// </summary>
    private void SignalOk(PriceFormat priceFormat)
    {
      if (priceFormat == null)
      {
        SignalError("Internal error: Unrecognized price code.");
        return;
      }

      _callOnObtained(_symbol, this);

      _format = priceFormat;
      SignalStable();
    }

    private void SignalOk(PriceBaseCode code) => SignalOk(PriceFormatUtils.Make(code));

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

    /// <summary>
    /// Notifies once and then drops every subscriber, so a listener must subscribe again to hear
    /// later changes. The null property name signals that all properties may have changed.
    /// </summary>
    private void RaisePropertyChanged()
    {
      PropertyChangedEventHandler handler = PropertyChanged;

      if (handler != null)
      {
        PropertyChanged = null;
        handler(this, new PropertyChangedEventArgs(null));
      }
    }

    /// <summary>
    /// Builds a fresh instance from the same inputs; it resolves its field set and queries the
    /// server again rather than taking over the current format.
    /// </summary>
    public LivePriceFormat Clone() => new ServerSymbolMetadata(_connection, _symbol, _timeZones, _fieldSetGetter, _callOnObtained);

    /// <summary>
    /// A second call finds the connection null and only clears the event again.
    /// </summary>
    public void Dispose()
    {
      if (_connection != null)
      {
        _connection.RemoveListener(this);
        _connection = null;
      }

      PropertyChanged = null;
    }

    /// <summary>
    /// Picks the request fields, then starts the server lookup by registering as a listener.
    /// </summary>
    private void OnFieldSetResolved(FieldSet fieldSet)
    {
      try
      {
        if (_connection == null)
          return;

        SynchronizationStatus fieldSetStatus = fieldSet.Status;

        // A field set error becomes this instance's error, and no request is sent.
        if (fieldSetStatus == SynchronizationStatus.Error)
        {
          SignalError(fieldSet.ErrorMessage);
          return;
        }

        string firstQuote = null;
        string firstPrimaryQuote = null;
        string firstDaily = null;
        string firstPrimaryDaily = null;
        string firstCurve = null;
        string firstPrimaryCurve = null;

        // For a non-default field set each request field is cleared and chosen again from the
        // numeric fields. For quotes, a field with role Last or one primary for intraday and live
        // update wins. For daily, a field primary for intraday and live update wins, and for the
        // curve, a field primary for forward curves.
        if (fieldSet.Id is not DefaultFieldSetId)
        {
          _quoteRequestField = null;
          _dailyRequestField = null;
          _curveRequestField = null;

          foreach (FieldSpec fieldSpec in fieldSet.Fields)
          {
            if (fieldSpec.IsNumeric())
            {
              if (fieldSpec.IsSupportedFor(FieldQueryTypeSupport.Quote))
              {
                if (firstQuote == null)
                  firstQuote = fieldSpec.Key;

                // Set by the first match only, so this holds the first field with a role.
                if (firstPrimaryQuote == null && fieldSpec.Role != FieldRole.None)
                  firstPrimaryQuote = fieldSpec.Key;

                if (_quoteRequestField == null && (fieldSpec.Role == FieldRole.Last || fieldSpec.IsPrimaryFor(FieldPrimaryStatus.IntradayAndLiveUpdate)))
                  _quoteRequestField = fieldSpec.Key;
              }

              if (fieldSpec.IsSupportedFor(FieldQueryTypeSupport.Daily))
              {
                if (firstDaily == null)
                  firstDaily = fieldSpec.Key;

                if (firstPrimaryDaily == null && fieldSpec.Role != FieldRole.None)
                  firstPrimaryDaily = fieldSpec.Key;

                if (_dailyRequestField == null && fieldSpec.IsPrimaryFor(FieldPrimaryStatus.IntradayAndLiveUpdate))
                  _dailyRequestField = fieldSpec.Key;
              }

              if (fieldSpec.IsSupportedFor(FieldQueryTypeSupport.Curve))
              {
                if (firstCurve == null)
                  firstCurve = fieldSpec.Key;

                if (firstPrimaryCurve == null && fieldSpec.Role != FieldRole.None)
                  firstPrimaryCurve = fieldSpec.Key;

                if (_curveRequestField == null && fieldSpec.IsPrimaryFor(FieldPrimaryStatus.ForwardCurve))
                  _curveRequestField = fieldSpec.Key;
              }
            }
          }

          // Fallback order is a field with a role, then the first supported field, then the
          // constant default. For example, with quote fields A (no role) and B (a role other than
          // Last, neither primary), B is requested.
          if (_quoteRequestField == null)
            _quoteRequestField = firstPrimaryQuote ?? firstQuote ?? __defaultQuoteField;

          if (_dailyRequestField == null)
            _dailyRequestField = firstPrimaryDaily ?? firstDaily ?? __defaultDailyField;

          if (_curveRequestField == null)
            _curveRequestField = firstPrimaryCurve ?? firstCurve ?? __defaultCurveField;
        }

        // Registering is what starts the requests through OnConnected; the current synchronization
        // context, which may be null, is passed along.
        _connection.AddListener(this, SynchronizationContext.Current);
      }
      finally
      {
        // Runs on every path, including the early returns, so the resolver and the field set are
        // always released.
        _fieldSetResolver?.Dispose();
        _fieldSetResolver = null;
        fieldSet.Dispose();
      }
    }
  }
}
