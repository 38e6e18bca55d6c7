using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Ellevo.Connectivity.IpcClient;
using Ellevo.Data;
using Microsoft.Office.Interop.Excel;
using QuadeRex;
using Storm.DataSource;
using Storm.Layout;
using Storm.NewRtd;

namespace Storm.Rtd
{
	/// <summary>
	/// The spreadsheet's real-time data server ("storm.rtd"): each topic is the argument list of one RTD call, its first
	/// string names the kind of data; the topic is handed to the subscription manager of that kind and the values the
	/// managers send back are kept until the spreadsheet asks for them in <see cref="RefreshData"/>.
	/// </summary>
	[ComVisible(true), ProgId("storm.rtd"), Guid("5B1C7E51-6F3A-4E0B-9A0E-6E2D0C4B7A11"), ClassInterface(ClassInterfaceType.None)]
	public sealed class RTD : IRtdServer
	{
		public enum RequestType
		{
			Daily,
			Weekly,
			Monthly,
			Quarterly,
			Yearly,
		}

		private const int LogCapacity = 1000;

		/// <summary>
		/// The servers that the spreadsheet has started; lock it to go through them.
		/// </summary>
		public static List<RTD> Instances { get; } = new List<RTD>();

		/// <summary>
		/// When the user last asked for a refresh (UTC ticks); tables older than it are refreshed.
		/// </summary>
		public static long RefreshCallTimestamp { get; set; }

		private readonly object _lock = new object();
		private readonly Dictionary<int, string[]> _topics = new Dictionary<int, string[]>();
		private readonly Dictionary<int, UpdateValue> _updates = new Dictionary<int, UpdateValue>();
		private readonly LogBuffer _log = new LogBuffer(LogCapacity, "RTD");
		private IRTDUpdateEvent _callback;
		private SynchronizationContext _context;
		private bool _managersReady;
		private bool _notified;

		#region IRtdServer

		public int ServerStart(IRTDUpdateEvent callbackObject)
		{
			_callback = callbackObject;
			_context = SharedProperties.SynchronizationContext;
			lock (Instances)
				Instances.Add(this);
			_log.Register();
			DataSourceManager.Instance.ConnectionCreated += OnConnectionCreated;
			if (DataSourceManager.Instance.TryGetConnection(out ConnectionSet connections))
				InitManagers(connections);
			return 1;
		}

		public object ConnectData(int topicId, ref Array strings, ref bool getNewValues)
		{
			string[] args = ToArgs(strings);
			if (TraceSwitches.RtdIn.TraceVerbose)
				Trace.WriteLine($"RTD ConnectData {topicId}: {string.Join(",", args)}");
			bool ready;
			lock (_lock)
			{
				_topics[topicId] = args;
				ready = _managersReady;
			}

			getNewValues = true;
			return CellValue(ready ? Subscribe(topicId, args) : UpdateValues.WaitingForData);
		}

		public Array RefreshData(ref int topicCount)
		{
			KeyValuePair<int, UpdateValue>[] updates;
			lock (_lock)
			{
				updates = _updates.ToArray();
				_updates.Clear();
				_notified = false;
			}

			var result = new object[2, updates.Length];
			for (int i = 0; i < updates.Length; i++)
			{
				result[0, i] = updates[i].Key;
				result[1, i] = CellValue(updates[i].Value);
				if (TraceSwitches.RtdUpdates.TraceVerbose)
					Trace.WriteLine($"RTD update {updates[i].Key}: {updates[i].Value}");
			}

			topicCount = updates.Length;
			return result;
		}

		public void DisconnectData(int topicId)
		{
			lock (_lock)
			{
				if (!_topics.Remove(topicId, out string[] args))
					return;
				_updates.Remove(topicId);
				if (_managersReady)
					Unsubscribe(RequestID.Make(topicId), args[0]);
			}
		}

		public int Heartbeat() => 1;

		public void ServerTerminate()
		{
			DataSourceManager.Instance.ConnectionCreated -= OnConnectionCreated;
			SubscriptionManagerHolder.RemoveUpdatesCallback(OnNewUpdate, OnNewUpdates, OnMultipleUpdates);
			lock (Instances)
				Instances.Remove(this);
			lock (_lock)
			{
				_topics.Clear();
				_updates.Clear();
				_managersReady = false;
			}

			if (Instances.Count == 0)
				SubscriptionManagerHolder.DisposeManagers();
			_callback = null;
		}

		#endregion

		#region Called by the add-in

		/// <summary>
		/// Drops the subscriptions of every server: the connection they use is going away.
		/// </summary>
		public static void Logout()
		{
			foreach (RTD rtd in Snapshot())
				rtd.DropManagers();
			SubscriptionManagerHolder.DisposeManagers();
		}

		/// <summary>
		/// Subscribes every topic again once the data source has a new connection.
		/// </summary>
		public static void OnDataSourceChanged()
		{
			foreach (RTD rtd in Snapshot())
			{
				if (DataSourceManager.Instance.TryGetConnection(out ConnectionSet connections))
					rtd.InitManagers(connections);
			}
		}

		/// <summary>
		/// The live stream of <paramref name="symbol"/> was lost: its history topics are fetched again.
		/// </summary>
		public static void AdviseStreamDisconnected(string symbol)
		{
			foreach (RTD rtd in Snapshot())
				rtd.RefreshTopics(args => IsHistoryTopic(args[0]) && args.Length > 1 && string.Equals(args[1], symbol, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>
		/// Fetches the forward curves again.
		/// </summary>
		public void RefreshCurveData()
		{
			SubscriptionManagerHolder.ForwardCurveManager?.RefreshData();
		}

		#endregion

		/// <summary>
		/// Turns a value of a subscription into what a cell can hold: dates become serial numbers (or text when
		/// <paramref name="formatAsString"/>), a missing value an empty string, an error its message.
		/// </summary>
		public static UpdateValue FormatValue(in UpdateValue value, bool formatAsString)
		{
			object result = value.Value;
			switch (value.RetCode)
			{
				case ReturnCode.Error:
					result = value.Value?.ToString() ?? "ERROR";
					break;
				default:
					result = result switch
					{
						null => string.Empty,
						DateTime dt => formatAsString ? dt.ToString(CultureInfo.CurrentCulture) : (object)dt.ToOADate(),
						Date d => formatAsString ? d.ToString() : (object)((DateTime)d).ToOADate(),
						Enum e => e.ToString(),
						_ => result,
					};
					break;
			}

			return new UpdateValue(result, value.RetCode);
		}

		private static object CellValue(in UpdateValue value) => FormatValue(value, false).Value;

		private static RTD[] Snapshot()
		{
			lock (Instances)
				return Instances.ToArray();
		}

		private void InitManagers(ConnectionSet connections)
		{
			lock (_lock)
			{
				if (_managersReady)
					return;
			}

			SubscriptionManagerHolder.InitManagers(connections, _context, _log,
				OnNewUpdate, OnNewUpdates, OnMultipleUpdates);
			KeyValuePair<int, string[]>[] topics;
			lock (_lock)
			{
				_managersReady = true;
				topics = _topics.ToArray();
			}

			foreach (var topic in topics)
				OnNewUpdate(RequestID.Make(topic.Key), Subscribe(topic.Key, topic.Value));
		}

		private void DropManagers()
		{
			SubscriptionManagerHolder.RemoveUpdatesCallback(OnNewUpdate, OnNewUpdates, OnMultipleUpdates);
			lock (_lock)
				_managersReady = false;
		}

		private void OnConnectionCreated(ConnectionSet connections)
		{
			_context?.Post(_ => InitManagers(connections), null);
		}

		private void RefreshTopics(Func<string[], bool> predicate)
		{
			KeyValuePair<int, string[]>[] topics;
			lock (_lock)
			{
				if (!_managersReady)
					return;
				topics = _topics.Where(t => predicate(t.Value)).ToArray();
			}

			foreach (var topic in topics)
			{
				Unsubscribe(RequestID.Make(topic.Key), topic.Value[0]);
				OnNewUpdate(RequestID.Make(topic.Key), Subscribe(topic.Key, topic.Value));
			}
		}

		#region Updates from the managers

		private void OnNewUpdate(RequestID id, in UpdateValue value)
		{
			// A topic's own values come on the Out channel; the others are the managers' inner subscriptions (a combined dates'
			// bars), whose numbers are no topic's.
			if (id.Channel != (byte)RequestID.KnownChannels.Out)
				return;
			lock (_lock)
			{
				if (!_topics.ContainsKey(id.ID))
					return;
				_updates[id.ID] = value;
			}

			Notify();
		}

		private void OnNewUpdates(IEnumerable<RequestID> ids, in UpdateValue value)
		{
			foreach (RequestID id in ids)
				OnNewUpdate(id, value);
		}

		private void OnMultipleUpdates(IReadOnlyList<SubscriberUpdate> updates)
		{
			foreach (SubscriberUpdate update in updates)
				OnNewUpdate(update.Id, update.Value);
		}

		private void Notify()
		{
			lock (_lock)
			{
				if (_notified)
					return;
				_notified = true;
			}

			var callback = _callback;
			if (callback == null)
				return;
			_context.Post(_ => callback.UpdateNotify(), null);
		}

		#endregion

		#region Topics

		private static string[] ToArgs(Array strings)
		{
			var args = new string[Math.Max(strings?.Length ?? 0, 1)];
			int i = 0;
			if (strings != null)
				foreach (object s in strings)
					args[i++] = s as string ?? Convert.ToString(s, CultureInfo.InvariantCulture);
			args[0] = args[0]?.Trim().ToLowerInvariant() ?? string.Empty;
			return args;
		}

		private static bool IsHistoryTopic(string type) => TryGetRequestType(type, out _) || type == "intraday";

		private static bool TryGetRequestType(string type, out RequestType requestType)
		{
			switch (type)
			{
				case "daily": requestType = RequestType.Daily; return true;
				case "weekly": requestType = RequestType.Weekly; return true;
				case "monthly": requestType = RequestType.Monthly; return true;
				case "quarterly": requestType = RequestType.Quarterly; return true;
				case "yearly": requestType = RequestType.Yearly; return true;
				default: requestType = default; return false;
			}
		}

		/// <summary>
		/// A period of combined dates is known by its first letter: d(ay), w(eek), m(onth), q(uarter), y(ear).
		/// </summary>
		private static bool TryGetPeriod(string period, out RequestType requestType)
		{
			switch (char.ToLowerInvariant(period.Trim().FirstOrDefault()))
			{
				case 'd': requestType = RequestType.Daily; return true;
				case 'w': requestType = RequestType.Weekly; return true;
				case 'm': requestType = RequestType.Monthly; return true;
				case 'q': requestType = RequestType.Quarterly; return true;
				case 'y': requestType = RequestType.Yearly; return true;
				default: requestType = default; return false;
			}
		}

		private UpdateValue Subscribe(int topicId, string[] args)
		{
			var id = RequestID.Make(topicId);
			try
			{
				return SubscribeTopic(id, args);
			}
			catch (Exception ex)
			{
				_log.Log($"{topicId} {string.Join(",", args)}: {ex.Message}");
				return UpdateValue.MakeError(ex.Message);
			}
		}

		private static UpdateValue SubscribeTopic(RequestID id, string[] args)
		{
			string type = args.Length > 0 ? args[0] : string.Empty;
			if (TryGetRequestType(type, out RequestType requestType))
			{
				HistoryFormula formula = FormulaParser.ParseHistory(args, SymbolPrecision.Hundredths);
				return SubscriptionManagerHolder.HistoryManager.Subscribe(requestType, id, formula.SymbolData, formula.Field, formula.BarDate);
			}

			switch (type)
			{
				case "intraday":
				{
					HistoryFormula formula = FormulaParser.ParseIntraday(args);
					return SubscriptionManagerHolder.IntradayManager.Subscribe(id, formula.SymbolData, formula.Field, formula.Compression.Value, formula.BarDate);
				}
				case "combinedates":
				{
					CombinedDatesFormula formula = FormulaParser.ParseCombinedDates(args);
					if (!TryGetPeriod(formula.Period, out RequestType period))
						return UpdateValue.MakeError("ERROR: invalid period");
					return SubscriptionManagerHolder.HistoryManager.SubscribeToCombinedDates(period, id, formula.Symbols, formula.BarDate, formula.Index);
				}
				case "combinedatesintraday":
				{
					CombinedDatesIntradayFormula formula = FormulaParser.ParseCombinedDatesIntraday(args);
					return SubscriptionManagerHolder.IntradayManager.SubscribeToCombinedDates(formula.Compression, id, formula.Symbols, formula.BarDate, formula.Index);
				}
				case "quote":
				{
					QuoteSymbolData symbol = FormulaParser.ParseQuoteSymbolData(args[1], SymbolPrecision.Hundredths, args.Skip(3).ToArray());
					return SubscriptionManagerHolder.QuoteManager.Subscribe(id, symbol, args[2]);
				}
				case "updatablequote":
					SubscriptionManagerHolder.UpdatableQuoteManager.Subscribe(id, args[1], args[2], ParseInt(args[3]), ParseInt(args[4]), args[5]);
					return new UpdateValue(string.Empty);
				case "publisher":
					return SubscriptionManagerHolder.PublisherManager.Subscribe(id, args[1], RtdParams.ParseDate(args[2]) ?? DateTime.UtcNow);
				case "optionchain":
					return SubscriptionManagerHolder.OptionChainManager.Subscribe(id, FormulaParser.ParseOptionChain(args));
				case "moneyness":
					return SubscriptionManagerHolder.MoneynessManager.Subscribe(id, args[1], double.Parse(args[2], CultureInfo.InvariantCulture), args.ElementAtOrDefault(3));
				case "forwardcurve":
				{
					// symbol, field, value type, curve date, curve version, contract month, currency, unit, precision, "", time zone, always show settle
					ParseCurveOptions(args, 7, out Conversions conversions, out TimeZoneDisplay timeZone, out bool alwaysShowSettle, skip: 1);
					DateTime? month = RtdParams.ParseDate(args.ElementAtOrDefault(6));
					return SubscriptionManagerHolder.ForwardCurveManager.Subscribe(id, args[1], args[2], ParseIntOrZero(args[3]), CurveDate(args[4]),
						RtdParams.ParseCurveVersion(args.ElementAtOrDefault(5)), month.HasValue ? new Date(month.Value) : default, conversions, timeZone, alwaysShowSettle, null);
				}
				case "curvedate":
				{
					// symbol, curve date, currency, unit, precision, time zone, always show settle, field, ..., value type (last)
					string[] settings = args[..^1];
					ParseCurveOptions(settings, 3, out Conversions conversions, out TimeZoneDisplay timeZone, out bool alwaysShowSettle);
					return SubscriptionManagerHolder.ForwardCurveManager.SubscribeToDate(id, args[1], ParseIntOrZero(args[args.Length - 1]), CurveDate(args[2]),
						RtdParams.DefaultCurveVersion, conversions, timeZone, alwaysShowSettle, settings.ElementAtOrDefault(8), null);
				}
				case "curveeffectivedate":
				{
					// symbol, curve date, curve version, currency, unit, precision, time zone, always show settle, field, ..., value type (last)
					string[] settings = args[..^1];
					ParseCurveOptions(settings, 4, out Conversions conversions, out TimeZoneDisplay timeZone, out bool alwaysShowSettle);
					return SubscriptionManagerHolder.ForwardCurveManager.SubscribeToEffectiveDate(id, args[1], ParseIntOrZero(args[args.Length - 1]), CurveDate(args[2]),
						RtdParams.ParseCurveVersion(args.ElementAtOrDefault(3)), conversions, timeZone, alwaysShowSettle, settings.ElementAtOrDefault(9), null);
				}
				case "curveserieslastupdatetime":
				{
					// symbol, curve date, start date, value type, time zone, ...
					Enum.TryParse(args.ElementAtOrDefault(5), true, out TimeZoneDisplay timeZone);
					return SubscriptionManagerHolder.CurveSeriesManager.SubscribeToUpdateTime(id, args[1], CurveDate(args[2]), RtdParams.DefaultCurveVersion,
						ParseIntOrZero(args.ElementAtOrDefault(4)), timeZone);
				}
				case "tableinfo":
					SubscriptionManagerHolder.TableManager.AddTable(id, args[1], args[2],
						Enum.TryParse(args[3], out TableSubscriptionManager.TableType tableType) ? tableType : TableSubscriptionManager.TableType.History);
					return new UpdateValue(string.Empty);
				case "tableindex":
				case "mv_tableindex":
				{
					bool withVersion = type == "mv_tableindex";
					int i = 1;
					string symbol = args[i++];
					string indexColumn = args[i++];
					string key = args[i++];
					string field = args[i++];
					DateTime? date = RtdParams.ParseDate(args.ElementAtOrDefault(i++));
					CurveVersionLabel version = withVersion ? RtdParams.ParseCurveVersion(args.ElementAtOrDefault(i++)) : RtdParams.DefaultCurveVersion;
					EmptyTenorsFilter? filter = ForwardCurveFormula.TryParseEmptyTenorsFilter(args.ElementAtOrDefault(i), out var f) ? f : null;
					return SubscriptionManagerHolder.CurveTableManager.Subscribe(id, symbol, date, version, indexColumn, key, field, filter);
				}
				case "tablemetadata":
				{
					string symbol = args[1];
					string field = args[2];
					RtdParams.TryParseCurveDateAndVersion(args.ElementAtOrDefault(3), out DateTime? date, out CurveVersionLabel version);
					bool formatAsString = bool.TryParse(args.ElementAtOrDefault(4), out bool asString) && asString;
					EmptyTenorsFilter? filter = ForwardCurveFormula.TryParseEmptyTenorsFilter(args.ElementAtOrDefault(5), out var f) ? f : null;
					return SubscriptionManagerHolder.CurveTableManager.SubscribeMetadata(id, symbol, date, version, field, formatAsString, filter);
				}
				default:
					return UpdateValue.MakeError($"ERROR: unknown request type \"{type}\"");
			}
		}

		private static void Unsubscribe(RequestID id, string type)
		{
			if (TryGetRequestType(type, out _) || type == "combinedates")
			{
				SubscriptionManagerHolder.HistoryManager?.Unsubscribe(id);
				return;
			}

			switch (type)
			{
				case "intraday":
				case "combinedatesintraday":
					SubscriptionManagerHolder.IntradayManager?.Unsubscribe(id);
					break;
				case "quote":
					SubscriptionManagerHolder.QuoteManager?.Unsubscribe(id);
					break;
				case "updatablequote":
					SubscriptionManagerHolder.UpdatableQuoteManager?.Unsubscribe(id);
					break;
				case "publisher":
					SubscriptionManagerHolder.PublisherManager?.Unsubscribe(id);
					break;
				case "optionchain":
					SubscriptionManagerHolder.OptionChainManager?.Unsubscribe(id);
					break;
				case "moneyness":
					SubscriptionManagerHolder.MoneynessManager?.Unsubscribe(id);
					break;
				case "forwardcurve":
					SubscriptionManagerHolder.ForwardCurveManager?.Unsubscribe(id);
					break;
				case "curvedate":
					SubscriptionManagerHolder.ForwardCurveManager?.UnsubscribeDate(id);
					break;
				case "curveeffectivedate":
					SubscriptionManagerHolder.ForwardCurveManager?.UnsubscribeEffectiveDate(id);
					break;
				case "curveserieslastupdatetime":
					SubscriptionManagerHolder.CurveSeriesManager?.UnsubscribeUpdateTime(id);
					break;
				case "tableinfo":
					SubscriptionManagerHolder.TableManager?.Unsubscribe(id);
					break;
				case "tableindex":
				case "mv_tableindex":
				case "tablemetadata":
					SubscriptionManagerHolder.CurveTableManager?.Unsubscribe(id);
					break;
			}
		}

		private static int ParseInt(string s) => (int)double.Parse(s, NumberStyles.Any, CultureInfo.InvariantCulture);

		private static int ParseIntOrZero(string s) =>
			double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out double d) ? (int)d : 0;

		/// <summary>
		/// A curve date from a date cell comes as its serial number (ExcelMacros sends the cell's date so); the curve managers read
		/// dates as text, so it is handed on as one. Curve date specs ("0d", "latest", ...) and text dates stay as they are.
		/// </summary>
		private static string CurveDate(string s) =>
			double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) && d > 0 && RtdParams.ParseDate(s) is DateTime date
				? date.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture) : s;

		/// <summary>
		/// Reads the options a curve topic carries from <paramref name="index"/> on: currency and source, unit and conversion,
		/// precision, <paramref name="skip"/> unused arguments, time zone, always show the last settle.
		/// </summary>
		private static void ParseCurveOptions(string[] args, int index, out Conversions conversions, out TimeZoneDisplay timeZone,
			out bool alwaysShowSettle, int skip = 0)
		{
			conversions = FormulaParser.GetConversions(args.ElementAtOrDefault(index), args.ElementAtOrDefault(index + 1), args.ElementAtOrDefault(index + 2));
			index += 3 + skip;
			Enum.TryParse(args.ElementAtOrDefault(index), true, out timeZone);
			alwaysShowSettle = bool.TryParse(args.ElementAtOrDefault(index + 1), out bool settle) && settle;
		}

		#endregion
	}
}
