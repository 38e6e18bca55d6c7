/*
 * Drives Excel-side refreshes and RTD calls for the add-in. OnConnection captures the Excel
 * Application and arms a one-shot 10-second timer. Each tick is posted to the Excel
 * synchronization context, uses Application.OnTime to run GvRefreshApplication and
 * GvRefreshIntraday when their due times have passed, then re-arms the timer. Those macros and
 * several Schedule* methods call OnTime to run a Gv* macro later and push a request onto the
 * static _worksheets or __workbooks queue, which that macro dequeues on Excel's thread.
 * OnDisconnection clears the shared references and disposes the watcher, retry queue and timer.
 */
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Office.Interop.Excel;
using Ellevo.Connectivity.AvalancheClient;
using QuadeRex;
using QuadeRex.Authentication;
using QuadeRex.Collections;
using QuadeRex.Reflection;
using Ellevo.CrashReporting;
using Storm.DataSource;
using Storm.Rtd;
using Storm.Ui;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;

namespace Storm
{
  public partial class ExcelMacros : Extensibility.IDTExtensibility2
  {
    /// <summary>
    /// Calls Excel's WorksheetFunction.RTD with the four resolved arguments followed by the 24
    /// slots _rtdArg[4] to _rtdArg[27]. Extra parameters fill those slots in order from index 4,
    /// and every unused slot up to _rtdArg.Length gets Type.Missing, so values from an earlier call
    /// don't carry over. For example, two parameters leave argCount at 6, with slot 6 onward set to
    /// Missing.
    /// </summary>
    private object InvokeRtd(string server, object arg0, object arg1, object arg2, object arg3, object[] parameters)
    {
      int argCount = 4;
      
      arg0 = Resolve(arg0);
      arg1 = Resolve(arg1);
      arg2 = Resolve(arg2);
      arg3 = Resolve(arg3);
      // The fourth argument is passed in its string form when present; null stays null.
      if (arg3 != null)
        arg3 = arg3.ToString();

      if (parameters != null)
        foreach (object p in parameters)
          _rtdArg[argCount++] = Resolve(p);

      while (argCount < _rtdArg.Length)
        _rtdArg[argCount++] = Type.Missing;

      
      try
      {
        return ((dynamic)_worksheetFunction).RTD(__rtdSrvName, server, arg0, arg1, arg2, arg3, _rtdArg[4], _rtdArg[5], _rtdArg[6], _rtdArg[7], _rtdArg[8], _rtdArg[9], _rtdArg[10], _rtdArg[11], _rtdArg[12], _rtdArg[13], _rtdArg[14], _rtdArg[15], _rtdArg[16], _rtdArg[17], _rtdArg[18], _rtdArg[19], _rtdArg[20], _rtdArg[21], _rtdArg[22], _rtdArg[23], _rtdArg[24], _rtdArg[25], _rtdArg[26], _rtdArg[27]);
      }
      catch (ArgumentException e)
      {
        // An ArgumentException from the RTD call is counted and yields an empty string in place of
        // a result.
        TraceWorksheetRTDException(e, argCount);
        return string.Empty;
      }
      catch (COMException e)
      {
        // A COMException leads to one retry after WorksheetFunction is read again from the
        // application. If the retry also fails, the first exception is the one traced and an empty
        // string is returned.
        try
        {
          _worksheetFunction = __application.WorksheetFunction;
          return ((dynamic)_worksheetFunction).RTD(__rtdSrvName, null, arg0, arg1, arg2, arg3, _rtdArg[4], _rtdArg[5], _rtdArg[6], _rtdArg[7], _rtdArg[8], _rtdArg[9], _rtdArg[10], _rtdArg[11], _rtdArg[12], _rtdArg[13], _rtdArg[14], _rtdArg[15], _rtdArg[16], _rtdArg[17], _rtdArg[18], _rtdArg[19], _rtdArg[20], _rtdArg[21], _rtdArg[22], _rtdArg[23], _rtdArg[24], _rtdArg[25], _rtdArg[26], _rtdArg[27]);
        }
        catch
        {
          TraceWorksheetRTDException(e, argCount);
          return string.Empty;
        }
      }
    }

    /// <summary>
    /// Counts failures per argument count in _exceptionsTrownMap and writes a trace only for the
    /// first failure seen with a given count, so repeated failures of the same shape don't flood
    /// the trace.
    /// </summary>
    private void TraceWorksheetRTDException(Exception ex, int argCount)
    {
      int exceptionCount = 0;
      if (_exceptionsTrownMap.TryGetValue(argCount, out exceptionCount))
        _exceptionsTrownMap[argCount]++;
      else
      {
        _exceptionsTrownMap[argCount] = 1;
        Trace.TraceInformation("Error returned " + ex);
      }
    }
    /// <summary>
    /// Caches the Application, its date format info and WorksheetFunction for use by the macros.
    /// The retry queue and traded-days watcher are created only if they don't exist yet.
    /// </summary>
    public void OnConnection(object application, Extensibility.ext_ConnectMode connectMode, object addInInst, ref Array custom)
    {
      __application = (Application)application;
      __localFormatInfo = ExcelDateFormatting.GetDateFormatInfo(__application);
      _worksheetFunction = __application.WorksheetFunction;

      __crashReporter = SharedProperties.CrashReporter;
      __excelContext = SharedProperties.SynchronizationContext;

      if (__retryQueue == null)
        __retryQueue = new RetryQueue();

      if (__tradedDaysWatcher == null)
        __tradedDaysWatcher = new TradedDaysWatcher();

      // Arms the polling timer; its tick does work only while __excelContext, set above, is
      // non-null.
      ScheduleRefreshApplication();

      __tradedDaysWatcher.BarAdded += OnBarAdded;

      // Lower-casing lets one IndexOf per letter find either case. "MMMM dd" becomes "mmmm dd",
      // where m at 0 comes before d at 5, so month is first; "dd MMMM" gives d at 0, so month is
      // second.
      string monthDayPattern = CultureInfo.CurrentCulture.DateTimeFormat.MonthDayPattern.ToLower();
      _isMonthFirst = monthDayPattern.IndexOf('m') < monthDayPattern.IndexOf('d');
      Loaded = true;

      Trace.WriteLine("ExcelMacros connected");
    }

    /// <summary>
    /// Releases the references taken in OnConnection; nulling __excelContext and __application
    /// makes a pending timer tick return without work. The event handler is removed before the
    /// watcher is disposed.
    /// </summary>
    public void OnDisconnection(Extensibility.ext_DisconnectMode removeMode, ref Array custom)
    {
      __application = null;
      _worksheetFunction = null;

      __crashReporter = null;
      __excelContext = null;

      if (__tradedDaysWatcher != null)
      {
        __tradedDaysWatcher.BarAdded -= OnBarAdded;
        __tradedDaysWatcher.Dispose();
        __tradedDaysWatcher = null;
      }

      if (__retryQueue != null)
      {
        __retryQueue.Dispose();
        __retryQueue = null;
      }

      if (_applicationRefreshTimer != null)
      {
        _applicationRefreshTimer.Dispose();
        _applicationRefreshTimer = null;
      }

      Loaded = false;

      Trace.WriteLine("ExcelMacros disconnected");
    }
    public void OnAddInsUpdate(ref Array custom) { }
    public void OnStartupComplete(ref Array custom) { }
    public void OnBeginShutdown(ref Array custom) { }

    /// <summary>
    /// Queues a workbook refresh with RefreshType.None for each open workbook whose custom
    /// properties contain GvWorkbookVersion, then resets both due times and the timer.
    /// </summary>
    public string GvRefreshApplication()
    {
      __application.WorkbooksEx()
        .Where(wb => CustomDocumentProperties.GetCustomProperties(wb).Contains("GvWorkbookVersion"))
        .Iter(workbook => ScheduleRefreshWorkbook(__application, workbook.Name, RefreshType.None));

      ScheduleRefreshApplication();
      return null;
    }

    public string GvRefreshIntraday()
    {
      // The delay is shared across all workbooks, so the first intraday sheet is scheduled at 500
      // ms, the second at 5500 ms and the third at 10500 ms, spacing the refreshes five seconds
      // apart.
      int delay = 500;

      __application.WorkbooksEx()
        .Where(wb => CustomDocumentProperties.GetCustomProperties(wb).Contains("GvWorkbookVersion"))
        .Iter(workbook =>
          workbook.WorksheetsEx()
            .Where(s => CustomDocumentProperties.GetCustomProperties(s).Contains("GvHasIntradayRange"))
            .Iter(s =>
            {
              ScheduleRefreshWorksheet(__application, workbook.Name, s.Name, delay);
              delay += 5000;
            }));

      ScheduleRefreshApplication();
      return null;
    }

    /// <summary>
    /// Replaces any running timer and recomputes both due times from the current time, using Ceil
    /// with the two intervals, before arming a new one-shot timer.
    /// </summary>
    private void ScheduleRefreshApplication()
    {
      if (_applicationRefreshTimer != null)
        _applicationRefreshTimer.Dispose();

      _nextRefreshTime = DateTime.Now.Ceil(__refreshInterval);
      _nextIntradayRefreshTime = DateTime.Now.Ceil(__intradayRefreshInterval);
      SetupTimer();
    }

    /// <summary>
    /// Runs on a thread-pool thread from the Timer. Posting to __excelContext moves the work to
    /// Excel's thread, and a null context means the add-in is disconnected. Exceptions from Post
    /// are swallowed.
    /// </summary>
    private void OnApplicationRefreshTimerTick(object state)
    {
      if (__excelContext == null)
        return;

      // Ticks on wrong thread
      try
      {
        // GvRefreshApplication must be executed from Excel thread.
        __excelContext.Post(OnApplicationRefreshTimerTickImpl, null);
      }
      catch { }
    }

    /// <summary>
    /// If the add-in has disconnected, this returns without re-arming the timer, which ends the
    /// polling.
    /// </summary>
    private void OnApplicationRefreshTimerTickImpl(object state)
    {
      // dispose timer first, it will get reused in GvRefreshApplication
      if (_applicationRefreshTimer != null)
      {
        _applicationRefreshTimer.Dispose();
        _applicationRefreshTimer = null;
      }

      if (__application == null || __retryQueue == null)
        return;

      __retryQueue.Execute(() => {
        DateTime now = DateTime.Now;

        // A due time that has passed is handed to OnTime as is, so Excel runs the macro as soon as
        // it can, and the next due time is then taken from now. While Excel is not Ready, the time
        // stays due and is checked again on the next tick.
        if (_nextRefreshTime <= now && __application.Ready)
        {
          ((_Application)(__application)).OnTime(_nextRefreshTime, "GvRefreshApplication", Type.Missing, Type.Missing);
          _nextRefreshTime = now.Ceil(__refreshInterval);
        }

        if (_nextIntradayRefreshTime <= now && __application.Ready)
        {
          ((_Application)(__application)).OnTime(_nextIntradayRefreshTime, "GvRefreshIntraday", Type.Missing, Type.Missing);
          _nextIntradayRefreshTime = now.Ceil(__intradayRefreshInterval);
        }

        // Re-arming at the end of each tick turns the one-shot timer into a 10-second poll.
        SetupTimer();
      });
    }

    private void SetupTimer()
    {
      // A due time of 10,000 ms with period Timeout.Infinite makes the timer fire once.
      _applicationRefreshTimer = new Timer(OnApplicationRefreshTimerTick, null, 10 * 1000, Timeout.Infinite);
    }

    public string GvRefreshStaticDataWorksheet()
    {
      return RefreshWorksheet(RefreshType.RefreshStaticData);
    }

    public string GvRefreshWorksheet()
    {
      return RefreshWorksheet(RefreshType.RefreshIntraday);
    }

    /// <summary>
    /// Each Gv*Worksheet macro call consumes one request, matching the one OnTime call made when it
    /// was enqueued. Both macros share _worksheets, so the oldest request is taken, and the refresh
    /// type comes from the macro that ran, not from the request.
    /// </summary>
    private string RefreshWorksheet(RefreshType refreshType)
    {
      if (!CheckQueue(_worksheets, "Queue of worksheets scheduled for refresh was empty."))
        return null;

      var task = _worksheets.Dequeue();
      string workbookName = task.WorkbookName;
      string worksheetName = task.WorksheetName;
      var refreshOptions = new RefreshOptions(refreshType) { Group = task.Group };
      try
      {
        // The first open workbook with the requested name is used; if none is open, the request is
        // logged and dropped.
        var workbook = __application.WorkbooksEx().FirstOrDefault(wb => wb.Name == workbookName);
        if (workbook == null)
        {
          Trace.TraceError("Error refreshing worksheet at " + workbookName + ", workbook probably closed.");
          return null;
        }

        
        foreach (Worksheet worksheet in workbook.Worksheets)
        {
          if (worksheet.Name == worksheetName)
          {
            // When RefreshSheet reports false, the request's group, if any, is told there was
            // nothing to refresh.
            if (!RefreshSheet(worksheet, workbook, refreshOptions))
              task.Group?.NothingToRefresh();
            break;
          }
        }
      }
      catch (Exception ex)
      {
        Trace.TraceError("Error refreshing worksheet at workbook " + workbookName + ".");
        Report(ex);
      }

      return null;
    }

    public string GvRefreshWorkbook()
    {
      if (!CheckQueue(__workbooks, "Queue of workbooks scheduled for refresh was empty."))
        return null;

      var task = __workbooks.Dequeue();
      string name = task.WorkbookName;
      try
      {
        var refreshOptions = new RefreshOptions(task.RefreshType) { Group = task.Group };
        Workbook workbook = null;
        // The loop doesn't stop at a match, so when names repeat, the last matching workbook is
        // refreshed.
        foreach (Workbook wb in __application.WorkbooksEx())
        {
          if (wb.Name == name)
          {
            workbook = wb;
          }
        }
        
        if (workbook != null)
        {
          Refresh(workbook, refreshOptions);
        }
        else
        {
          Trace.TraceError("Error refreshing workbook " + name + ", workbook closed.");
        }
      }
      catch (Exception ex)
      {
        Trace.TraceError("Error refreshing workbook " + name + ".");
        Report(ex);
      }

      return null;
    }

    internal static void ScheduleRefreshWorkbook(Application application, string workbookName, RefreshType refreshType,
                                                 RefreshGroup group = null)
    {
      // OnTime schedules GvRefreshWorkbook one second out, and only then is the request enqueued,
      // so an OnTime call that throws leaves no request without a macro call to consume it.
      __retryQueue.Execute(() =>
      {
        ((_Application)application).OnTime(DateTime.Now.AddMilliseconds(1000), "GvRefreshWorkbook", Type.Missing, Type.Missing);
        __workbooks.Enqueue(new WorkbookRefreshRequest(workbookName, refreshType, group));
        Trace.TraceInformation("Workbook {0} is successfully scheduled for refresh.", workbookName);
      });
    }

    internal static void ScheduleStaticDataRefreshSheet(Application app, string workbookName, string worksheetName, bool showMessage = false, RefreshGroup group = null)
    {
      // OnTime with the current time runs GvRefreshStaticDataWorksheet as soon as Excel can;
      // showMessage and group travel with the request.
      __retryQueue.Execute(() =>
      {
        ((_Application)app).OnTime(DateTime.Now, "GvRefreshStaticDataWorksheet", Type.Missing, Type.Missing);
        _worksheets.Enqueue(new WorksheetRefreshRequest(workbookName, worksheetName, showMessage, group));
      });
    }

    /// <summary>
    /// Delay is in milliseconds; these requests carry no group and have showMessage set to false.
    /// </summary>
    public static void ScheduleRefreshWorksheet(Application application, string workbookName, string worksheetName, int delay)
    {
      __retryQueue.Execute(() =>
      {
        ((_Application)application).OnTime(DateTime.Now.AddMilliseconds(delay), "GvRefreshWorksheet", Type.Missing, Type.Missing);
        _worksheets.Enqueue(new WorksheetRefreshRequest(workbookName, worksheetName, false, null));
        Trace.TraceInformation("Worksheet " + workbookName + " " + worksheetName + " is successfully scheduled for refresh.");
      });
    }

    /// <summary>
    /// ScheduleAction receives a closure that refreshes the table at cell with
    /// RefreshType.AfterUpdate when it runs.
    /// </summary>
    public static void ScheduleAfterUpdateRefresh(Range cell)
    {
      ScheduleAction(cell.Application,
        () =>
        {
          Refresh(cell, new RefreshOptions(RefreshType.AfterUpdate));
        });
    }

    /// <summary>
    /// Same as the overload above, with the refresh pinned to date through RefreshOptions.Date.
    /// </summary>
    public static void ScheduleAfterUpdateRefresh(Range cell, DateTime date)
    {
      ScheduleAction(cell.Application,
        () =>
        {
          Refresh(cell, new RefreshOptions(RefreshType.AfterUpdate) { Date = date });
        });
    }

    public static void ScheduleForceRefreshTable(Range cell)
    {
      // The options are built once here and captured, so any run of the closure uses this same
      // RefreshOptions object.
      var options = new RefreshOptions(RefreshType.ForceFullRefresh);
      ScheduleAction(cell.Application,
        () => Refresh(cell, options));
    }

    public static void ScheduleForceRefreshTable(Range cell, DateTime date)
    {
      ScheduleAction(cell.Application,
        () =>
        {
          Refresh(cell, new RefreshOptions(RefreshType.ForceFullRefresh) { Date = date });
        });
    }

    /// <summary>
    /// Uses RefreshType.None, with DynamicDateChanged passed through to the options.
    /// </summary>
    public static void ScheduleRefreshTable(Range cell, bool dynamicDateChanged = false)
    {
      ScheduleAction(cell.Application,
        () =>
        {
          Refresh(cell, new RefreshOptions(RefreshType.None) { DynamicDateChanged = dynamicDateChanged });
        });
    }

    internal static void ScheduleRefreshStaticTable(Range cell, bool showMessage=false, RefreshGroup group = null)
    {
      // Options carrying the group are built once here and captured by the closure.
      var options = new RefreshOptions(RefreshType.RefreshStaticData) { Group = group };
      ScheduleAction(cell.Application,
        () => Refresh(cell, options));
    }
  }
}
