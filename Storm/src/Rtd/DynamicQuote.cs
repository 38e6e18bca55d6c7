/*
 * Exposes one market quote as per-field subscriptions: callers add subscriptions by field name,
 * and every quote change is pushed through Changed as one UpdateValue per request id. The
 * constructor hooks the quote's change, fields-changed and property-changed events, then runs the
 * fields handler once. That handler builds a case-insensitive name-to-field map and, when the
 * quote carries a field set id, awaits a table of transforms shared per field set that rename
 * fields or convert their values. Requests that arrive before fields exist, or while the quote is
 * pending, wait in _pendingRequests and move into _perFieldSubscriptions once fields are ready or
 * the status changes. Dispose unhooks everything and disposes the quote.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;
using QuadeRex.Functional;
using QuadeRex.Text;
using Ellevo.Data;
using Ellevo.Data.TorriRix;

namespace Storm.Rtd
{
	using Quote = Ellevo.Data.Quote;

	/// <summary>
	/// Uses the provided quote object to provide dynamic updates regardless of its fields.
	/// </summary>
	public sealed partial class DynamicQuote : IQuoteSubscription, IDisposable
	{
		#region Trace Category

		/// <summary>
		/// Category under which the transform-loading code writes its warnings.
		/// </summary>
		private static readonly string __traceCategory = @"RTD:DynamicQuote";

		#endregion

		#region Additional Fields

		/// <summary>
		/// Subscriptions whose name already resolved to a concrete field, indexed both by field and
		/// by request id.
		/// </summary>
		private readonly FieldSubscriptions _perFieldSubscriptions = new FieldSubscriptions();
		/// <summary>
		/// Scratch buffer reused by every NormalizeString call instead of allocating a new builder
		/// per name.
		/// </summary>
		private readonly StringBuilder _stringBuilder = new StringBuilder();

		/// <summary>
		/// Requests whose field could not be resolved yet, keyed by request id with the normalized
		/// name; set back to null whenever it empties, so null means nothing is waiting.
		/// </summary>
		private Dictionary<RequestID, string> _pendingRequests;
		
		/// <summary>
		/// Case-insensitive lookup from field name to the quote's Field, rebuilt on every fields
		/// change; null while the quote has no fields, which GetFieldValue and AddSubscription
		/// treat as not ready.
		/// </summary>
		private StringMap<Field, StringMap.CaseInsensitiveComparer> _byName;

		/// <summary>
		/// Transforms shared by every quote with the same field set id; stays null until a load
		/// succeeds, and is not cleared when the fields change.
		/// </summary>
		private FieldTransforms _transforms;

		#endregion

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="symbol">
		/// The symbol of the quote to be used.
		/// </param>
		/// <param name="facet">
		/// The facet from the <see cref="MarketConnection"/> instance from which to request and obtain the quote.
		/// </param>
		public DynamicQuote(SymbolEntity symbol, DynamicQuoteFacet facet)
		{
			symbol.ThrowIfNull(nameof(symbol));
			facet.ThrowIfNull(nameof(facet));

			// A null result only means transforms are never loaded, because OnQuoteFieldsChanged
			// checks for it.
			_fieldSetFacet = facet.AsFacet<FieldSetFacet>();

			// The clone, not the caller's instance, is what the quote is requested with and what
			// this object keeps.
			_symbol = symbol.Clone();
			_quote = facet.GetQuote(_symbol);

			_quote.Changed += OnQuoteChanged;
			_quote.FieldsChanged += OnQuoteFieldsChanged;

			_quote.PropertyChanged += OnQuotePropertyChanged;

			// Runs the fields handler by hand so a quote that already has fields gets its name map
			// now rather than at the next FieldsChanged. The handler is async void, so the
			// constructor can return before transforms are loaded and _fieldsReady is set.
			OnQuoteFieldsChanged(_quote);
		}

		/// <summary>
		/// True if this quote has any subscribers.
		/// </summary>
		public Boolean HasSubscribers => _perFieldSubscriptions.Count > 0 || _pendingRequests?.Count > 0;

		/// <summary>
		/// Event raised when a subscription has an update.
		/// </summary>
		public event RequestUpdateHandler Changed;

		/// <inheritdoc />
		public UpdateValue GetFieldValue(String name)
		{
			// After Dispose every read returns Empty, whatever state the quote is in.
			if (_isDisposed)
				return UpdateValues.Empty;

			// A quote that failed before it had fields (such as an unknown symbol) has its error.
			if (_byName == null)
				return _quote.Status == SynchronizationStatus.Error ? UpdateValues.Error : UpdateValues.WaitingForData;

			// Only a Ready quote is actually read; any status other than the three handled throws.
			switch (_quote.Status)
			{
				case SynchronizationStatus.Ready:
					return ReadFieldValue(name);

				case SynchronizationStatus.Pending:
					return UpdateValues.WaitingForData;

				case SynchronizationStatus.Error:
					return UpdateValues.Error;

				default:
					throw new NotSupportedException(@"Unknown status.");
			}

			// Normalizes the requested name and resolves it to a field plus optional transform; a
			// name that resolves to nothing gives NotAvailable rather than an error. For example "
			// Bid   Price" is looked up as "Bid Price".
			UpdateValue ReadFieldValue(String requestedName)
			{
				var fieldName = NormalizeString(requestedName);
				
				// The property pattern matches only a non-null result, so an unresolved name falls
				// to the else branch.
				if (TryResolveField(fieldName) is { } resolved)
				{
					var (field, transform) = resolved;

					// An empty transform (null TargetName) means the field is read and converted
					// with the default rules.
					if (!transform.IsEmpty)
						return ReadTransformed(field, in transform);
					else
						return ReadDirect(field);
				}
				else
					return UpdateValues.NotAvailable;
			}
		}

		/// <inheritdoc />
		public void AddSubscription(RequestID id, String fieldName)
		{
			// A null name throws here, while GetFieldValue simply returns NotAvailable for names
			// it cannot resolve.
			fieldName.ThrowIfNull(nameof(fieldName));

			var normalizedFieldName = NormalizeString(fieldName);

			// While the quote is pending or has no name map, the request is parked under its
			// normalized name and answered at once with WaitingForData, or Error if the quote has
			// already failed. Adding the same id again replaces the parked name.
			if (_quote.Status == SynchronizationStatus.Pending || _byName == null)
			{
				_pendingRequests             ??= new Dictionary<RequestID, string>();
				_pendingRequests[id]         =   normalizedFieldName;

				// Queue an update.
				Changed?.Invoke(id, _quote.Status == SynchronizationStatus.Error ? UpdateValues.Error : UpdateValues.WaitingForData);
				return;
			}

			// From then on we search the name (otherwise we may end up adding stale subscriptions.)

			if (TryResolveField(normalizedFieldName) is { } resolved)
			{
				// Once fields are known, a name that does not resolve is dropped: it is neither
				// parked nor answered. A resolved name gets its subscription and an immediate
				// value, so the caller is not left blank until the next quote change.
				var (field, transform) = resolved;

				_perFieldSubscriptions.Add(field, id, transform);
				
				// Queue an update.
				Changed?.Invoke(id, ReadFieldValue(field, transform));
			}
		}

		/// <summary>
		/// Null passes through untouched; otherwise the characters from TrimAndNormalize are
		/// collected in the shared builder and returned as a new string.
		/// </summary>
		private String NormalizeString(String str)
		{
			if (str == null)
				return str;

			_stringBuilder.Clear();

			foreach (var ch in TrimAndNormalize(str))
				_stringBuilder.Append(ch);

			return _stringBuilder.ToString();
		}

		/// <summary>
		/// Yields the string with leading whitespace dropped, trailing spaces dropped and each
		/// inner run of whitespace collapsed to one space. For "  Last \t Trade  " the trailing
		/// loop stops at the final 'e', the leading spaces are skipped, and " \t " yields one
		/// space, giving "Last Trade". Only ' ' is trimmed from the end, so a trailing tab becomes
		/// a single trailing space.
		/// </summary>
		private static IEnumerable<Char> TrimAndNormalize(String str)
		{
			// QuickSpec frequently surrounds fields and fid names
			// with useless amounts of whitespace.

			// So before we subscribe to anything, let's do a bit of cleanup here.

			var lastNonEmptyIndex = str.Length - 1;

			// For an empty or all-space string this ends at -1 and nothing is yielded.
			while (lastNonEmptyIndex >= 0 && (str[lastNonEmptyIndex] == ' '))
				lastNonEmptyIndex--;

			// True only right after a non-whitespace character, so the first whitespace after a
			// word yields one space and the rest are skipped; starting false is what drops leading
			// whitespace.
			var passWhiteSpaces = false;

			for (var i = 0; i <= lastNonEmptyIndex; i++)
			{
				var ch = str[i];

				if (Char.IsWhiteSpace(ch))
				{
					if (passWhiteSpaces)
					{
						passWhiteSpaces = false;
						yield return ' ';
					}
				}
				else
				{
					passWhiteSpaces = true;
					yield return ch;
				}
			}
		}

		/// <summary>
		/// Same choice as the local function in GetFieldValue, for callers that already hold the
		/// resolved field and transform.
		/// </summary>
		private UpdateValue ReadFieldValue(Field field, Transform transform)
		{
			if (!transform.IsEmpty)
				return ReadTransformed(field, in transform);
			else
				return ReadDirect(field);
		}

		/// <inheritdoc />
		public void RemoveSubscription(RequestID id, String field)
		{
			// The id may sit in either store, so both are cleared; an unknown id leaves both
			// unchanged. The pending dictionary is reset to null when it empties, as elsewhere.
			if (_pendingRequests != null && _pendingRequests.ContainsKey(id))
			{
				var removed = _pendingRequests.Remove(id);

				if (removed && _pendingRequests.Count <= 0)
					_pendingRequests = null;
			}

			_perFieldSubscriptions.Remove(id);
		}

		/// <summary>
		/// Picks one value per request from the quote status. On Error every resolved and parked
		/// request gets Error. While pending or while fields are not ready, resolved requests get
		/// WaitingForData and parked ones are not told again. Otherwise each subscribed field is
		/// re-read: all of them when no field is given, or just that field's subscribers.
		/// </summary>
		private void OnQuoteChanged(Quote quote, Field field = null)
		{
			// Capture locally to avoid race if all subscribers fall off
			// exactly between the check and the event.
			var changed = Changed;

			if (_isDisposed || changed == null)
				return;

			if (_quote.Status == SynchronizationStatus.Error)
			{
				var errValue = UpdateValues.Error;

				foreach (var requests in _perFieldSubscriptions.AllSubscriptions)
					UpdateAllRequestIds(requests.Keys, in errValue);

				// A quote that fails before it has fields (such as an unknown symbol) still holds its requests as pending.
				if (_pendingRequests != null)
					UpdateAllRequestIds(_pendingRequests.Keys, in errValue);
			}
			else if (_quote.Status == SynchronizationStatus.Pending || !_fieldsReady)
			{
				// Parked requests are skipped here; they already received WaitingForData when they
				// were added.
				var waitingValue =  UpdateValues.WaitingForData;

				foreach (var requests in _perFieldSubscriptions.AllSubscriptions)
					UpdateAllRequestIds(requests.Keys, in waitingValue);
			}
			else
			{
				// A null field is the whole-quote case, which is also how the fields and status
				// handlers call this, so every subscribed field is re-read.
				if (field == null)
				{
					foreach (var (fld, requests) in _perFieldSubscriptions)
						UpdateAllRequests(fld, requests);
				}
				else	// Field of interest passed, see if there are any active subscriptions for it.
				{
					if (_perFieldSubscriptions.TryGetSubscriptions(field, out var subscriberSubset))
						UpdateAllRequests(field, subscriberSubset);
				}
			}

			// Uses the captured handler, so every id in the loop goes to the same snapshot of
			// Changed.
			void UpdateAllRequestIds(IEnumerable<RequestID> requests, in UpdateValue val)
			{
				foreach (var requestId in requests)
					changed(requestId, in val);
			}

			// Each request is read through its own transform, so two requests on one field can
			// receive different values.
			void UpdateAllRequests(Field fld, IEnumerable<KeyValuePair<RequestID, Transform>> requests)
			{
				foreach (var (requestId, transform) in requests)
					changed(requestId, ReadFieldValue(fld, transform));
			}
		}

		/// <summary>
		/// Any exception from loading is swallowed and _transforms keeps its previous value. A
		/// throttled load returns null, which is stored as is. A result that arrives after Dispose
		/// is dropped.
		/// </summary>
		private async Task LoadTransforms(FieldSetId fieldSetId, FieldSetFacet fieldSetFacet, IReadOnlyMap<String, Field> quoteFieldsMap)
		{
			FieldTransforms transforms;

			try
			{
				transforms = await FieldTransforms.EnsureTransforms(fieldSetId, fieldSetFacet, quoteFieldsMap);
			}
			catch
			{
				/* NOP */

				return;
			}
			
			if (!_isDisposed)
				_transforms = transforms;
		}

		// ReSharper disable once AsyncVoidMethod
		private async void OnQuoteFieldsChanged(Quote quote)
		{
			_byName = null;
			_fieldsReady = false;

			// A null Fields collection is treated as an empty one.
			using (var fields = (_quote.Fields ?? EmptyEnumerable<Field>.Instance).GetEnumerator())
			{
				if (fields.MoveNext())
				{
					var byNameBuilder = new MapBuilder<String, Field>();

					// The first field is added outside the loop because MoveNext already consumed
					// it to test for emptiness.
					byNameBuilder.Add(fields.Current.Name, fields.Current);

					while (fields.MoveNext())
						byNameBuilder.Add(fields.Current.Name, fields.Current);

					// Case-insensitive, so "bid" and "Bid" reach the same field.
					_byName = StringMap.CaseInsensitive(byNameBuilder);

					// Transforms are loaded only when a field set facet exists and the quote
					// exposes a field set id; otherwise _transforms is left as it was.
					if (_fieldSetFacet != null &&
					    quote is WithFieldSetId withFieldSetId &&
					    withFieldSetId.Id is FieldSetId quoteFieldSetId)
					{
						// Because this is awaited before _fieldsReady is set, subscribers keep
						// seeing WaitingForData instead of reading names that a transform would
						// redirect.
						await LoadTransforms(quoteFieldSetId, _fieldSetFacet, _byName);
					}

					_fieldsReady = true;

					// Must follow setting _fieldsReady, since ServePendingRequests returns early
					// while fields are not ready.
					ServePendingRequests();
				}

				// Runs even when there are no fields, so an Error status still reaches resolved
				// and parked requests.
				OnQuoteChanged(_quote);
			}
		}

		/// <summary>
		/// Moves each parked request whose name now resolves into _perFieldSubscriptions;
		/// unresolved names stay parked for the next fields or status change. It raises nothing
		/// itself: both callers follow it with OnQuoteChanged, which delivers the values.
		/// </summary>
		private void ServePendingRequests()
		{
			if (_isDisposed || _byName == null || _pendingRequests.IsEmpty() || !_fieldsReady)
				return;

			// Ids are collected and removed after the loop because a Dictionary cannot be modified
			// while it is being enumerated.
			var toRemove = new List<RequestID>();

			// There is no need to check if subscribers has changed because we either access when
			// initializing or it's meant to be thread-safe after initialization.

			foreach (var (requestId, fieldName) in _pendingRequests)
			{
				if (TryResolveField(fieldName) is { } resolved)
				{
					var (field, transform) = resolved;

					_perFieldSubscriptions.Add(field, requestId, transform);
					toRemove.Add(requestId);
				}
			}

			foreach (var requestId in toRemove)
				_pendingRequests.Remove(requestId);

			if (_pendingRequests.Count <= 0)
				_pendingRequests = null;
		}

		/// <summary>
		/// Only the status property matters: parked requests are served, then every subscriber is
		/// pushed the current value.
		/// </summary>
		private void OnQuotePropertyChanged(Object sender, PropertyChangedEventArgs args)
		{
			if (NotifyPropertyChangedHelpers.MatchesWith(WithSynchronizationStatusHelpers.StatusPropertyArgs, args, true))
			{
				ServePendingRequests();

				// This property is notified by DefaultMarket from the TorriRix.Data library.
				// DefaultMarket caches the instance so if there are other temporarily unused
				// subscribers to the quote, it will simply return the existing instance without
				// creating a new one and triggering update - it performs no means of synchronization
				// whatsoever on it's side, requiring one to be provided by the other parties.

				// To ensure we don't miss any updates, we notify Changed here even if
				// value of the selected field did not change exactly.

				// Time has shown that in such a case, the dependent code could spin.
				OnQuoteChanged(_quote);
			}
		}

		/// <summary>
		/// Reads the raw field value and applies the default conversion.
		/// </summary>
		private UpdateValue ReadDirect(Field field)
		{
			return MakeDefaultUpdateValue(_quote.GetSlow(field));
		}

		/// <summary>
		/// The field passed in is the one the transform targets, and the transform only chooses how
		/// its raw value is converted.
		/// </summary>
		private UpdateValue ReadTransformed(Field field, in Transform transform)
		{
			var value = _quote.GetSlow(field);

			return transform.Read(value);
		}

		/// <summary>
		/// Maps security type abbreviations to display names; an unknown code, and null, is
		/// returned unchanged.
		/// </summary>
		internal static String FormatSecurityType(String securityType)
		{
			switch (securityType)
			{
				case @"A":
					return @"Alias";
				case @"C":
					return @"Continuous";
				case @"ET":
					return @"ET";
				case @"F":
					return @"Future";
				case @"FO":
					return @"Future Option";
				case @"FX":
					return @"Forex";
				case @"ID":
					return @"Index";
				case @"IS":
					return @"ISO";
				case @"O":
					return @"Future Option";
				case @"S":
					return @"Stock";
				case @"SF":
					return @"Spot Forward";
				case @"SP":
					return @"Spot";
				case @"ST":
					return @"Spread";
				case @"SY":
					return @"Synthetics";
				default:
					return securityType;
			}
		}

		/// <summary>
		/// Sends the same value to every id through the handler passed in.
		/// </summary>
		private static void UpdateAllRequestIds(List<RequestID> requestIds, in UpdateValue value, RequestUpdateHandler changed)
		{
			foreach (var requestId in requestIds)
				changed(requestId, in value);
		}

		/// <summary>
		/// Null becomes Empty, FixedPoint becomes a double via AsDouble, and any other object is
		/// wrapped as it is.
		/// </summary>
		private static UpdateValue MakeDefaultUpdateValue(Object value)
		{
			if (value == null)
				return UpdateValues.Empty;

			// For financial values, truncate and pass value as double instead of the fixed point type to make it easier for xll to deal with it.
			if (value is FixedPoint fp)
				return new UpdateValue(fp.AsDouble());
			else
				return new UpdateValue(value);
		}

		#region Transform mapping

		/// <summary>
		/// Names the quote field to read and an optional converter for its value. Both constructors
		/// reject a null target, so only the default value, which Empty is, reports IsEmpty.
		/// </summary>
		private readonly struct Transform
		{
			public static Transform Empty { get; }

			public readonly String TargetName;
			public readonly Func<Object, UpdateValue> Converter;

			public Transform(String targetName)
			{
				TargetName = targetName ?? throw new ArgumentNullException(nameof(targetName));
				Converter = null;
			}

			public Transform(String targetName, Func<Object, UpdateValue> converter)
			{
				TargetName = targetName ?? throw new ArgumentNullException(nameof(targetName));
				Converter  = converter  ?? throw new ArgumentNullException(nameof(converter));
			}

			public Boolean IsEmpty => TargetName == null;

			/// <summary>
			/// A converter, when present, replaces the default conversion entirely.
			/// </summary>
			public UpdateValue Read(Object value)
			{
				if (Converter != null)
					return Converter(value);
				else
					return MakeDefaultUpdateValue(value);
			}

			/// <summary>
			/// This overload keys the pair by the target name itself, so the target field's own
			/// value goes through the converter.
			/// </summary>
			public static KeyValuePair<String, Transform> Make(String targetName, Func<Object, UpdateValue> converter)
			{
				return new KeyValuePair<String, Transform>(targetName, new Transform(targetName: targetName, converter: converter));
			}

			public static KeyValuePair<String, Transform> Make(String readName, String targetName)
			{
				return new KeyValuePair<String, Transform>(readName, new Transform(targetName: targetName));
			}

			public static KeyValuePair<String, Transform> Make(String readName, String targetName, Func<Object, UpdateValue> converter)
			{
				return new KeyValuePair<String, Transform>(readName, new Transform(targetName: targetName, converter: converter));
			}
		}

		private sealed partial class FieldTransforms
		{
			/// <summary>
			/// Formats a security type string through FormatSecurityType; null gives Empty and any
			/// non-string gives an error value.
			/// </summary>
			private static readonly Func<Object, UpdateValue> __formatSecurityTypeDelegate = value =>
			{
				switch (value)
				{
					case null:
						return UpdateValues.Empty;

					case String st:
						return new UpdateValue(FormatSecurityType(st));

					default:
						return UpdateValue.MakeError("ERROR: Invalid value type.");
				}
			};

			/// <summary>
			/// A DateTime is reduced to its time of day, an existing TimeOfDay passes through, null
			/// gives Empty and anything else gives an error value.
			/// </summary>
			private static readonly Func<Object, UpdateValue> __readTimeConverterDelegate = value =>
			{
				switch (value)
				{
					case null:
						return UpdateValues.Empty;

					case DateTime dt:
						return new UpdateValue(TimeOfDay.From(dt));

					case TimeOfDay _:
						return new UpdateValue(value);

					default:
						return UpdateValue.MakeError("ERROR: Not a time value.");
				}
			};

			/// <summary>
			/// DateTime.ToLocalTime converts a UTC or unspecified value to local time, so the Date
			/// is the local calendar day of that instant and can differ from the UTC date near
			/// midnight.
			/// </summary>
			private static readonly Func<Object, UpdateValue> __readDateConverterDelegate = value =>
			{
				switch (value)
				{
					case null:
						return UpdateValues.Empty;

					case DateTime dt:
						// Assume UTC because the returned value is defined as such.
						return new UpdateValue(new Date(dt.ToLocalTime()));
						
					case Date _:
						return new UpdateValue(value);
					
					default:
						return UpdateValue.MakeError("ERROR: Not a date value.");
				}
			};

			/// <summary>
			/// Each entry pairs the name a caller may ask for with a definition. A FidRemap target
			/// is the name of a KnownFields member, which ProcessCustom turns into a FID and then
			/// into this field set's field name. A NameRemap target is a quote field name used
			/// directly. A NameRemap can only reuse a transform already in the map when it is
			/// processed.
			/// </summary>
			private static readonly ReadOnlyArray<(String targetFieldName, TransformDefinition transformDef)> __customTransforms = new(String targetFieldName, TransformDefinition transformDef)[]
			{
				FidRemap(                          "Close",                               "HistoricClose"),
				FidRemap(                          "Settle",                              "Close"),
				FidRemap(FieldAliasHelper.CustomFields.TradeTime,                         "TradeDateTimeUtc", __readTimeConverterDelegate),
				FidRemap(FieldAliasHelper.CustomFields.TradeDate,                         "TradeDateTimeUtc", __readDateConverterDelegate),
				FidRemap(                          "Trade Date/Time UTC",                 "TradeDateTimeUtc"),
				FidRemap(                          "Trade Date Time UTC",                 "TradeDateTimeUtc"),
		
				FidRemap(FieldAliasHelper.CustomFields.AskTime,                           "AskDateTimeUtc", __readTimeConverterDelegate),
				FidRemap(FieldAliasHelper.CustomFields.AskDate,                           "AskDateTimeUtc", __readDateConverterDelegate),
				FidRemap(                          "Ask Date/Time UTC",                   "AskDateTimeUtc"),
				FidRemap(                          "Ask Date Time UTC",                   "AskDateTimeUtc"),
		
				FidRemap(FieldAliasHelper.CustomFields.BidTime,                           "BidDateTimeUtc", __readTimeConverterDelegate),
				FidRemap(FieldAliasHelper.CustomFields.BidDate,                           "BidDateTimeUtc", __readDateConverterDelegate),
				FidRemap(                          "Bid Date/Time UTC",                   "BidDateTimeUtc"),
				FidRemap(                          "Bid Date Time UTC",                   "BidDateTimeUtc"),
		
				FidRemap("MRV Date",                           "MostRecentValueDate"),
				FidRemap("LotUnit",                            "LotUnit"),
				FidRemap("LotSize",                            "LotSize"),
				FidRemap("Historic Volume",                  "HistoricVolume"),
		
				FidRemap("Start Time",                          "TradeStartTimeUtc"),
				FidRemap("End Time",                           "TradeStopTimeUtc"),
				FidRemap("StartTime",                       "TradeStartTimeUtc"),
				FidRemap("EndTime",                         "TradeStopTimeUtc"),
		
				FidRemap("Daily Aggregate Value",            "DailyAggregate"),
				FidRemap("Daily Peak Aggregate Value",          "PeakDailyAggregate"),
				FidRemap("Daily Off-Peak Aggregate Value",      "OffPeakDailyAggregate"),
		
				FidRemap("Exchange Time Zone",      "ExchangeTimeZone"),
		
				NameRemap("SecurityTypeAbbreviation",       "Security Type"),
				NameRemap("Security Type Abbreviation", "Security Type"),
				NameRemap("Security Type",              __formatSecurityTypeDelegate),
		
				NameRemap("Symbol Name",                "Symbol"),
				NameRemap("SymbolName",                 "Symbol"),
		
				NameRemap("Symbol Description",      "Description"),
				NameRemap("SymbolDescription",          "Description"),
		
				NameRemap("SecurityType",        "Security Type"),
				NameRemap("PublisherTimeZone",   "Publisher Time Zone"),
			};

			// ----------------------------------------------------

			private static (String fieldName, TransformDefinition transformDef) FidRemap(String name, String fid)
				=> (name, new TransformDefinition(TransformType.FidRemap, fid,      null));
			
			/// <summary>
			/// Leaves the name null, so ProcessCustom registers the converter under the resolved
			/// feed field name itself.
			/// </summary>
			private static (String fieldName, TransformDefinition transformDef) FidRemap(String fid, Func<Object, UpdateValue> conversion)
				=> ((String)null, new TransformDefinition(TransformType.FidRemap, fid, conversion));
		
			private static (String fieldName, TransformDefinition transformDef) FidRemap(String name, String fid, Func<Object, UpdateValue> conversion)
				=> (name, new TransformDefinition(TransformType.FidRemap, fid, conversion));

			// ----------------------------------------------------

			private static (String fieldName, TransformDefinition transformDef) NameRemap(String name, String fieldName)
				=> (name, new TransformDefinition(TransformType.NameRemap, fieldName, null));
			
			/// <summary>
			/// Name and target are the same, so the field keeps its name but its value goes through
			/// the converter, as with "Security Type".
			/// </summary>
			private static (String fieldName, TransformDefinition transformDef) NameRemap(String fieldName, Func<Object, UpdateValue> conversion)
				=> (fieldName, new TransformDefinition(TransformType.NameRemap, fieldName, conversion));
			
			private static (String fieldName, TransformDefinition transformDef) NameRemap(String name, String fieldName, Func<Object, UpdateValue> conversion)
				=> (name, new TransformDefinition(TransformType.NameRemap, fieldName, conversion));

			// ----------------------------------------------------

			private static readonly Object __syncRoot = new Object();
			/// <summary>
			/// Finished transforms per field set id, kept in this static dictionary; __syncRoot
			/// guards it and __sharedTasks.
			/// </summary>
			private static readonly Dictionary<FieldSetId, FieldTransforms> __instances = new Dictionary<FieldSetId, FieldTransforms>();
			/// <summary>
			/// Loads in flight; the weak reference lets a completion source be collected once
			/// nothing awaits it, after which a new load may start, but at most one per minute per
			/// id.
			/// </summary>
			private static readonly Dictionary<FieldSetId, (DateTime startTimeUtc, WeakRef<TaskCompletionSource<FieldTransforms>> weakTask)> __sharedTasks = new();

			/// <summary>
			/// The reverse mapping is built once here, so later lookups do not walk the forward
			/// map.
			/// </summary>
			private FieldTransforms(ReadOnlyMap<String, Transform> mapping)
			{
				Mapping = mapping;
				ReverseMapping = GenerateReverseMapping(Mapping);
			}

			public ReadOnlyMap<String, Transform> Mapping { get; }
			public ReadOnlyMap<String, ReadOnlyArray<(String fieldName, Transform transform)>> ReverseMapping { get; }

			/// <summary>
			/// A cached instance returns completed; a live in-flight load is shared. Otherwise a
			/// load started under a minute ago is refused with a null result. With no entry,
			/// startTimeUtc is DateTime.MinValue, so the check passes. For example, a load started
			/// at 12:00:00 whose source was collected by 12:00:40 is refused then, but restarted at
			/// 12:01:05.
			/// </summary>
			public static ValueTask<FieldTransforms> EnsureTransforms(FieldSetId fieldSetId, FieldSetFacet fieldSetFacet, IReadOnlyMap<String, Field> quoteFieldsMap)
			{
				lock (__syncRoot)
				{
					if (__instances.TryGetValue(fieldSetId, out var instance))
						return new ValueTask<FieldTransforms>(instance);

					var now = DateTime.UtcNow;
					
					if (__sharedTasks.TryGetValue(fieldSetId, out var sharedTask) &&
					    sharedTask.weakTask?.Target is TaskCompletionSource<FieldTransforms> tcs)
					{
						return new ValueTask<FieldTransforms>(tcs.Task);
					}
					else
					{
						if (now - sharedTask.startTimeUtc < TimeSpan.FromMinutes(1))
						{
							TraceExt.TraceWarningWithDebugAssert(__traceCategory, @"Refusing request to attempt loading default field set more than once a minute.");
							return new ValueTask<FieldTransforms>(result: default);
						}
					}
					
					var sharedTaskInstance = new TaskCompletionSource<FieldTransforms>();
					var weakTask           = new WeakRef<TaskCompletionSource<FieldTransforms>>(sharedTaskInstance);
					
					__sharedTasks[fieldSetId] = (startTimeUtc: now, weakTask: weakTask);

					// LoadFromFieldSet runs on the thread pool, and the returned task completes
					// only when it completes the shared source.
					Task.Run( () =>
						LoadFromFieldSet(fieldSetId, fieldSetFacet, quoteFieldsMap, sharedTaskInstance)
					);

					return new ValueTask<FieldTransforms>(sharedTaskInstance.Task);
				}
			}

			/// <summary>
			/// Adds one custom entry to transformsMap. A target that cannot be resolved, or that
			/// the quote does not carry, registers nothing. Without a conversion, an entry is
			/// registered only under a name that differs case-insensitively from its target. With a
			/// conversion, it is registered under the name, or under the target when the name is
			/// null.
			/// </summary>
			private static void ProcessCustom(String fieldName, in TransformDefinition transformDef, ReadOnlyMap<String, String, FidEqualityComparer> fidsToNames, IReadOnlyMap<String, Field> quoteFieldsMap, Dictionary<String, Transform> transformsMap)
			{
				switch (transformDef.Type)
				{
					case TransformType.FidRemap:
						// The var pattern only assigns the lookup result so it can be tested for
						// null in the same condition.
						if (FieldMap<KnownFields>.GetFieldName(transformDef.TargetName) is var knownFieldFid && knownFieldFid == null)
						{
							TraceExt.TraceWarningWithDebugAssert(__traceCategory,
								@"Unable to determine FID from KnownFields member: " +
								(transformDef.TargetName ?? @"*null*"));

							return;
						}

						// A FID the field set has no name for is skipped without a warning.
						if (fidsToNames.TryGetValue(knownFieldFid, out var targetFieldName))
						{
							// If we cannot provide the target field, do not add the transform.

							if (!quoteFieldsMap.ContainsKey(targetFieldName))
								return;

							if (transformDef.Conversion == null)
							{
								// If the caller asks for straight pass through, do not register this.

								if (fieldName == null || fieldName.Equals(targetFieldName, StringComparison.OrdinalIgnoreCase))
									return;

								transformsMap[fieldName] = new Transform(targetFieldName);
							}
							else
							{
								transformsMap[fieldName ?? targetFieldName] = new Transform(targetFieldName, transformDef.Conversion);
							}
						}

						break;

					// Same rules as FidRemap, except TargetName is taken directly as the quote
					// field name and no FID lookup happens.
					case TransformType.NameRemap:
						// A name remap pointing at an already registered transform reuses that transform,
						// so all references eventually point to the feed field.

						if (fieldName != null && transformsMap.TryGetValue(transformDef.TargetName, out var existing))
						{
							transformsMap[fieldName] = existing;
						}
						else
						{
							// If we cannot provide the target field, do not add the transform.

							if (!quoteFieldsMap.ContainsKey(transformDef.TargetName))
								return;

							if (transformDef.Conversion == null)
							{
								// If the caller asks for straight pass through, do not register this.
								if (fieldName == null || fieldName.Equals(transformDef.TargetName, StringComparison.OrdinalIgnoreCase))
									return;

								transformsMap[fieldName] = new Transform(transformDef.TargetName);
							}
							else
								transformsMap[fieldName ?? transformDef.TargetName] = new Transform(transformDef.TargetName, transformDef.Conversion);
						}

						break;

					default:
						// Only reachable with a TransformType value outside the two declared
						// members.
						throw new NotSupportedException($@"Unknown field transform type: {transformDef.Type}");
				}
			}

			/// <summary>
			/// Points fieldName at targetFieldName unless the two match case-insensitively or
			/// fieldName already has a transform; the first registration wins. When the quote
			/// carries the target, the alias reads it directly and borrows only the target's
			/// converter. When it does not, the alias copies the target's whole transform if there
			/// is one, and otherwise nothing is added.
			/// </summary>
			internal static void AddAlias(string fieldName, string targetFieldName, IReadOnlyMap<string, Field> quoteFieldsMap, Dictionary<string, Transform> transformsMap)
			{
				if (targetFieldName.CaseInsensitiveEquals(fieldName))
					return;

				// If we have already added a transform for this, we are not overriding anything.
				if (transformsMap.ContainsKey(fieldName))
					return;

				if (quoteFieldsMap.ContainsKey(targetFieldName))
				{
					// In case the target has a converter, we point to it. If not, we just forward to the target field.

					var transform = transformsMap.TryGetValue(targetFieldName, out var targetTransform) && targetTransform.Converter != null
						? new Transform(targetName: targetFieldName, converter: targetTransform.Converter)
						: new Transform(targetName: targetFieldName);

					transformsMap[fieldName] = transform;
				}
				else
				{
					// If we don't have even the target field in the map, it's still meaningful to add an entry in the map as
					// some other code might refer to it.

					if (transformsMap.TryGetValue(targetFieldName, out var targetTransform))
						transformsMap[fieldName] = targetTransform;
				}
			}

			/// <summary>
			/// Looks up, by feed field name, every requested name whose transform reads from that
			/// field.
			/// </summary>
			public Boolean TryGetReverseMapping(String targetName, out ReadOnlyArray<(String fieldName, Transform transform)> affectedTransforms)
				=> ReverseMapping.TryGetValue(targetName, out affectedTransforms);

			/// <summary>
			/// Groups the forward map by each transform's TargetName. For example, two names that
			/// both target "TradeDateTimeUtc" produce one entry holding both pairs. An empty input
			/// yields the shared empty map.
			/// </summary>
			private static ReadOnlyMap<String, ReadOnlyArray<(String fieldName, Transform transform)>> GenerateReverseMapping(ReadOnlyMap<String, Transform> transforms)
			{
				List<(String fieldName, Transform tf)> TfsFor(String toFieldName, Dictionary<String, List<(String fieldName, Transform tf)>> tfsTo)
				{
					if (!tfsTo.TryGetValue(toFieldName, out var tflist))
						tfsTo[toFieldName] = tflist = new List<(String fieldName, Transform tf)>();

					return tflist;
				}

				void SetTf(String fieldName, Transform transform, Dictionary<String, List<(String fieldName, Transform tf)>> tfsTo)
				{
					var tflist = TfsFor(transform.TargetName, tfsTo);

					// A name already listed under the same target is skipped; the comparison is
					// ordinal and case-sensitive.
					if (tflist.Any(x => x.fieldName.Equals(fieldName)))
						return;

					tflist.Add((fieldName, transform));	// reversed
				}

				var tfsTo = new Dictionary<String, List<(String fieldName, Transform tf)>>();

				foreach (var (fieldName, transform) in transforms)
					SetTf(fieldName, transform, tfsTo);

				return tfsTo.Count > 0
					? new MapBuilder<String, ReadOnlyArray<(String fieldName, Transform tf)>>(tfsTo.Select(kvp => KeyValuePairHelper.From(kvp.Key, kvp.Value.ToReadOnlyArray())))
					: EmptyReadOnlyMap<String, ReadOnlyArray<(String fieldName, Transform tf)>>.Instance;
			}

			/// <summary>
			/// Definition of a custom entry before it is resolved against a field set; the target
			/// is required and the conversion is optional.
			/// </summary>
			private readonly struct TransformDefinition
			{
				public readonly TransformType Type;
				public readonly String TargetName;
				public readonly Func<Object, UpdateValue> Conversion;

				public TransformDefinition(TransformType type, String targetName, Func<Object, UpdateValue> conversion)
				{
					Type       = type;
					TargetName = targetName ?? throw new ArgumentNullException(nameof(targetName));
					Conversion = conversion;
				}

				public void Deconstruct(out TransformType transformType, out String targetName, out Func<Object, UpdateValue> conversion)
				{
					transformType = Type;
					targetName    = TargetName;
					conversion    = Conversion;
				}

				public void Deconstruct(out String targetName, out Func<Object, UpdateValue> conversion)
				{
					targetName = TargetName;
					conversion = Conversion;
				}
			}

			/// <summary>
			/// Selects how ProcessCustom resolves TargetName: through a FID or directly as a field
			/// name.
			/// </summary>
			private enum TransformType
			{
				FidRemap,
				NameRemap
			}
		}

		#endregion

		#region Additional Fields

		/// <summary>
		/// Copy of the constructor's symbol.
		/// </summary>
		private readonly SymbolEntity _symbol;
		/// <summary>
		/// Obtained from the facet in the constructor and disposed by this object's Dispose.
		/// </summary>
		private readonly Quote _quote;
		/// <summary>
		/// May be null, in which case transforms are never loaded.
		/// </summary>
		private readonly FieldSetFacet _fieldSetFacet;

		/// <summary>
		/// False from the start of each fields rebuild until the name map and transforms are done;
		/// it stops OnQuoteChanged from reading values and ServePendingRequests from resolving
		/// names in the meantime.
		/// </summary>
		private Boolean _fieldsReady;
		
		/// <summary>
		/// Checked by the handlers and by LoadTransforms, so late events or a loader finishing
		/// after Dispose change nothing.
		/// </summary>
		private Boolean _isDisposed;

		#region Field Subscriptions
		
		/// <summary>
		/// Keeps two indexes in step: field to requests with their transforms, and request to
		/// field. Count is the number of request ids.
		/// </summary>
		private sealed class FieldSubscriptions : IEnumerable<KeyValuePair<Field, Dictionary<RequestID, Transform>>>
		{
			private readonly Dictionary<Field, Dictionary<RequestID, Transform>> _perFieldSubscriptions = new Dictionary<Field, Dictionary<RequestID, Transform>>();
			private readonly Dictionary<RequestID, Field> _requestToField = new Dictionary<RequestID, Field>();

			public Int32 Count => _requestToField.Count;
			public Dictionary<Field, Dictionary<RequestID, Transform>>.ValueCollection AllSubscriptions => _perFieldSubscriptions.Values;
			
			/// <summary>
			/// The per-field dictionary is created with its first request; adding the same id to
			/// the same field again only replaces its transform.
			/// </summary>
			public void Add(Field field, RequestID requestId, Transform transform)
			{
				if (!_perFieldSubscriptions.TryGetValue(field, out var perIdSubscriptions))
				{
					perIdSubscriptions = new Dictionary<RequestID, Transform>();
					_perFieldSubscriptions.Add(field, perIdSubscriptions);
				}

				perIdSubscriptions[requestId] = transform;
				_requestToField[requestId] = field;
			}

			public Boolean TryGetSubscriptions(Field field, out Dictionary<RequestID, Transform> requests)
				=> _perFieldSubscriptions.TryGetValue(field, out requests);

			/// <summary>
			/// Drops a field's dictionary when its last request leaves, so OnQuoteChanged only
			/// visits fields that still have subscribers; an unknown id returns false.
			/// </summary>
			public Boolean Remove(RequestID requestId)
			{
				if (_requestToField.TryGetValue(requestId, out var field))
				{
					var requestsPerField = _perFieldSubscriptions[field];

					requestsPerField.Remove(requestId);

					if (requestsPerField.Count <= 0)
						_perFieldSubscriptions.Remove(field);

					_requestToField.Remove(requestId);

					return true;
				}
				else
					return false;
			}
			
			/// <summary>
			/// The public struct enumerator lets foreach over this class avoid allocating an
			/// interface enumerator.
			/// </summary>
			public Dictionary<Field, Dictionary<RequestID, Transform>>.Enumerator GetEnumerator() => _perFieldSubscriptions.GetEnumerator();
			IEnumerator<KeyValuePair<Field, Dictionary<RequestID, Transform>>> IEnumerable<KeyValuePair<Field, Dictionary<RequestID, Transform>>>.GetEnumerator() => _perFieldSubscriptions.GetEnumerator();
			IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
		}
		#endregion

		#endregion

		/// <summary>
		/// Unregisters the event handlers and disposes the internally held references.
		/// </summary>
		public void Dispose()
		{
			// Repeated calls do nothing. The handlers come off before the quote is disposed, and
			// _isDisposed is set last, which stops any late async continuation from updating
			// state.
			if (!_isDisposed)
			{
				// Subscription notifications.

				_quote.Changed -= OnQuoteChanged;
				_quote.FieldsChanged -= OnQuoteFieldsChanged;

				_quote.PropertyChanged -= OnQuotePropertyChanged;

				_quote.Dispose();

				// ----------------------------------------------------

				_isDisposed = true;
			}
		}
	}
}
