using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Office.Interop.Excel;
using QuadeRex;
using QuadeRex.Collections;
using Ellevo.CrashReporting;
using Storm.DataSource;
using Storm.Layout;
using Storm.Ui;

namespace Storm
{
	/// <summary>
	/// The worksheet-function add-in: its state, the quote function, the refresh of tables and the actions run on the
	/// Excel thread through <c>OnTime</c>.
	/// </summary>
	[ComVisible(true), ProgId("Storm.ExcelMacros"), ClassInterface(ClassInterfaceType.AutoDual)]
	public partial class ExcelMacros : Extensibility.IDTExtensibility2
	{
		private const string __rtdSrvName = "storm.rtd";

		private static readonly TimeSpan __refreshInterval = TimeSpan.FromMinutes(5);
		private static readonly TimeSpan __intradayRefreshInterval = TimeSpan.FromMinutes(1);
		private static readonly Regex __stormFormula = new Regex(@"\b(Gv|Mv)\w+\(", RegexOptions.IgnoreCase | RegexOptions.Compiled);

		private static readonly Queue<WorkbookRefreshRequest> __workbooks = new Queue<WorkbookRefreshRequest>();
		private static readonly Queue<WorksheetRefreshRequest> _worksheets = new Queue<WorksheetRefreshRequest>();
		private static readonly Queue<Action> __actions = new Queue<Action>();

		private static Application __application;
		private static DateFormatInfo __localFormatInfo;
		private static CrashReporter __crashReporter;
		private static SynchronizationContext __excelContext;
		private static RetryQueue __retryQueue;
		private static TradedDaysWatcher __tradedDaysWatcher;

		private readonly object[] _rtdArg = new object[28];
		private readonly Dictionary<int, int> _exceptionsTrownMap = new Dictionary<int, int>();

		// The machine of the RTD server: none, it runs in Excel's process.
		private readonly string _server = null;

		private WorksheetFunction _worksheetFunction;
		private Timer _applicationRefreshTimer;
		private DateTime _nextRefreshTime;
		private DateTime _nextIntradayRefreshTime;
		private bool _isMonthFirst;

		/// <summary>True while Excel holds the add-in connected.</summary>
		public static bool Loaded { get; private set; }

		/// <summary>While set (after a log out), the table marker functions only answer "*" and subscribe nothing.</summary>
		public static bool IgnoreTableFormulas { get; set; }

		[StormRtdFormula]
		public object GvQuote(object symbol, object field, params object[] optional)
		{
			return InvokeNonHistoryRtd(_server, new object[] { "quote", symbol, field }.AppendItems(optional).ToArray());
		}

		/// <summary>Runs the actions that <see cref="ScheduleAction"/> queued, once Excel has finished calculating.</summary>
		public string GvRunScheduledActions()
		{
			if (!CheckQueue(__actions, "Queue of scheduled actions was empty."))
				return null;

			var action = __actions.Dequeue();
			try
			{
				action();
			}
			catch (Exception ex)
			{
				Trace.TraceError("Error running a scheduled action.");
				Report(ex);
			}

			return null;
		}

		/// <summary>
		/// Queues an action for the Excel thread: a worksheet function can't write cells while Excel calculates, so the
		/// action runs from the <c>OnTime</c> macro <see cref="GvRunScheduledActions"/>.
		/// </summary>
		internal static void ScheduleAction(Application application, Action action)
		{
			__retryQueue.Execute(() =>
			{
				((_Application)application).OnTime(DateTime.Now, "GvRunScheduledActions", Type.Missing, Type.Missing);
				__actions.Enqueue(action);
			});
		}

		/// <summary>Watches the symbols of an inserted history table for new daily bars.</summary>
		internal static void Subscribe(IHistoryOptions options)
		{
			if (__tradedDaysWatcher == null || options?.Symbols == null)
				return;

			foreach (var symbol in options.Symbols.Select(s => s.Symbol).Where(s => !string.IsNullOrEmpty(s)).Distinct())
				__tradedDaysWatcher.Subscribe(symbol);
		}

		/// <summary>Drops what was cached for the connection that is going away (the watched symbols).</summary>
		internal static void InvalidateCaches()
		{
			__tradedDaysWatcher?.InvalidateCache();
		}

		/// <summary>
		/// Calculates the add-in's formulas of a workbook again: the table markers compare their tables with
		/// <c>RTD.RefreshCallTimestamp</c> and schedule the refresh of those that are older.
		/// </summary>
		internal static void RefreshRTD(Workbook workbook)
		{
			foreach (var worksheet in workbook.WorksheetsEx())
				RefreshRTD(worksheet);
		}

		internal static void RefreshRTD(Worksheet worksheet)
		{
			RefreshRTD(worksheet.UsedRange);
		}

		internal static void RefreshRTD(Range range)
		{
			foreach (var cell in range.GetNonBlankCells().ToList())
			{
				if (!cell.HasFormula)
					continue;

				string formula = cell.Formula;
				if (__stormFormula.IsMatch(formula))
					cell.Formula = formula;
			}
		}

		private static void Refresh(Workbook workbook, RefreshOptions options)
		{
			bool any = false;
			foreach (var worksheet in workbook.WorksheetsEx())
				any |= RefreshSheet(worksheet, workbook, options, finishGroup: false);

			if (!any)
				options.Group?.NothingToRefresh();
		}

		private static bool RefreshSheet(Worksheet worksheet, Workbook workbook, RefreshOptions options)
		{
			return RefreshSheet(worksheet, workbook, options, finishGroup: true);
		}

		private static bool RefreshSheet(Worksheet worksheet, Workbook workbook, RefreshOptions options, bool finishGroup)
		{
			var tables = worksheet.UsedRange.GetNonBlankCells()
				.Where(cell => TableFinder.TryGetFormula(cell, out GvTableFormula _, out string _))
				.ToList();

			if (tables.Count == 0)
				return false;

			// The group finishes once every table has reported: it must know them all before the first refresh ends.
			tables.Iter(cell => options.Group?.AddTableToRefresh(cell));
			tables.Iter(cell => Refresh(cell, options));
			Trace.TraceInformation($"{tables.Count} tables of {workbook.Name}!{worksheet.Name} refreshed.");
			return true;
		}

		private static void Refresh(Range cell, RefreshOptions options)
		{
			if (!DataSourceManager.Instance.TryGetConnection(out var connections))
			{
				Trace.TraceWarning("Not connected: table at " + cell.Address[false, false, XlReferenceStyle.xlA1, true] + " is not refreshed.");
				options.Group?.Skip(cell);
				return;
			}

			TableRefresher.Refresh(cell, options, connections);
		}

		private void OnBarAdded(string symbol, DateTime date)
		{
			// Raised on the subscription's thread: the tables are looked up on Excel's.
			__excelContext?.Post(_ =>
			{
				if (__application == null)
					return;

				var finder = new RTDTableFinder();
				foreach (var workbook in __application.WorkbooksEx())
				{
					foreach (var table in finder.FindHistory(workbook).Concat(finder.FindCharts(workbook)))
					{
						var options = new RefreshOptions(RefreshType.AfterUpdate) { Symbol = symbol };
						ScheduleAction(__application, () => Refresh(table, options));
					}
				}
			}, null);
		}

		/// <summary>The value a worksheet function's argument stands for: a cell reference gives the cell's value.</summary>
		private static object Resolve(object value)
		{
			if (value is Range range)
				return range.Value2;

			return value;
		}

		/// <summary>The optional argument at <paramref name="index"/>, or null when there are fewer.</summary>
		private static object ElementOrNull(object[] optional, int index)
		{
			return optional != null && index < optional.Length ? optional[index] : null;
		}

		private static IEnumerable<Range> EnumerateCells(Range range)
		{
			return range.Cells.Cast<Range>();
		}

		private static bool CheckQueue<T>(Queue<T> queue, string message)
		{
			if (queue.Count > 0)
				return true;

			Trace.TraceError(message);
			return false;
		}

		private static void Report(Exception ex)
		{
			if (__crashReporter != null)
				__crashReporter.QuickReport(ex);
			else
				Trace.TraceError(ex.ToString());
		}

		private sealed class WorkbookRefreshRequest
		{
			public WorkbookRefreshRequest(string workbookName, RefreshType refreshType, RefreshGroup group)
			{
				WorkbookName = workbookName;
				RefreshType = refreshType;
				Group = group;
			}

			public string WorkbookName { get; }
			public RefreshType RefreshType { get; }
			public RefreshGroup Group { get; }
		}

		private sealed class WorksheetRefreshRequest
		{
			public WorksheetRefreshRequest(string workbookName, string worksheetName, bool showMessage, RefreshGroup group)
			{
				WorkbookName = workbookName;
				WorksheetName = worksheetName;
				ShowMessage = showMessage;
				Group = group;
			}

			public string WorkbookName { get; }
			public string WorksheetName { get; }
			public bool ShowMessage { get; }
			public RefreshGroup Group { get; }
		}
	}
}
