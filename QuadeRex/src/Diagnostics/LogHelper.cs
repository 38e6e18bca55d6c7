using QuadeRex.Diagnostics;

using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace QuadeRex.Diagnostics;

public static class LogHelper
{
	public static string LogFileExtension
	{
		get => ".log";
	}
	public static string LogFileDateFormat
	{
		get => "yyyyMMdd";
	}

	public static int LogDaysToRetain
	{
		get => 15;
	}

	public static string EnsureUniqueLogFileName(string folderPath, string fileName)
	{
		int maxRetry = 20;
		var filePath = Path.Combine(folderPath, fileName + LogFileExtension);
		int retryCounter = 1;
		while (File.Exists(filePath))
		{
			// if we can't be unique then give up
			if (retryCounter > maxRetry)
				return null;

			filePath = Path.Combine(folderPath, fileName + "_"
				+ retryCounter
				+ LogFileExtension);
			retryCounter++;
		}
		return filePath;
	}

	public static string GetLogFileName(string prefix)
	{
		var now = DateTimeOffset.Now;
		string format = prefix + "{0:" + LogFileDateFormat + "-HHmmss-fff}_UTC" + (now.Offset < TimeSpan.Zero ? "(-{1:hhmm})" : "({1:hhmm})");
		return string.Format(format, now, now.Offset);
	}

	public static void CleanOutdatedLogs(string logsDir, string prefix)
	{
		try
		{
			if (!Directory.Exists(logsDir))
				return;

			// Collect date-stamped logs only
			string[] logFiles = Directory.GetFiles(logsDir
				, prefix + "*" + LogFileExtension, SearchOption.TopDirectoryOnly);

			if (logFiles.Length == 0)
				return;

			// Find out the file's date associated with this log file
			// and look for removal
			var retainDate = DateTime.Today - TimeSpan.FromDays(LogDaysToRetain);

			for (int i = 0; i < logFiles.Length; i ++)
			{
				var fileName = Path.GetFileName(logFiles[i]);
				if (fileName == null || fileName.Length < prefix.Length + LogFileDateFormat.Length)
					continue;

				var dateString = fileName.Substring(prefix.Length, LogFileDateFormat.Length);
				if (DateTime.TryParseExact(
					dateString, LogFileDateFormat
					, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime fileDate)
				)
				{
					if (fileDate < retainDate)
					{
						// Found an outdated log file; remove it
						try
						{
							File.Delete(logFiles[i]);
						}
						catch(DirectoryNotFoundException)
						{
							// This can happen if the log folder was removed while
							// the loop was iterating over its files.
							return;
						}
						catch
						{
							// Ignore errors, like File is in use by OS: try with next file
						}
					}
				}
			}
		}
		catch
		{
			// Ignore errors here if folder doesn't exit, etc.
		}
	}

	/// <summary>
	/// Sets up the log file to collect the application's traces for bug reports and other support needs.
	/// <para>
	/// Make sure to call TraceExt.TraceShutdown at closing time.
	/// </para>
	/// </summary>
	/// <param name="prefix">Prefix of the log file name</param>
	/// <param name="traceAction">When defined the <see cref="TimedTextWriterTraceListener"/> 
	/// instance is passed into this action for further setup, eg: add log header info</param>
	/// <param name="stopOnFailureListener">A listener to add to Trace.Listeners when the debugger is attached</param>
	/// <returns>The listener writing to the log file, or null when none could be set up.</returns>
	public static TimedTextWriterTraceListener SetupLogFileTracing(String prefix, Action<TimedTextWriterTraceListener> traceAction, TraceListener stopOnFailureListener)
	{
		// Make sure we have the stopOnFailureListener first in the list of listeners, then the default logger will follow.
		if (Debugger.IsAttached && stopOnFailureListener != null)
			Trace.Listeners.Add(stopOnFailureListener);

		var logsDir = MvEnvironment.GetUserFolderPath("Logs", true);
		try
		{
			CleanOutdatedLogs( logsDir, prefix );

			if (!Directory.Exists(logsDir))
				Directory.CreateDirectory(logsDir);

			string logFile = EnsureUniqueLogFileName(logsDir, GetLogFileName(prefix));
			if (null != logFile)
			{
				var textWriterTraceListener = new TimedTextWriterTraceListener(logFile)
				{
					HeaderOptions = TraceHeaderOptions.Source | TraceHeaderOptions.EventType
				};

				if (traceAction != null)
					traceAction(textWriterTraceListener);  // i.e. add "H E A D E R" and footer

				// keep only the relevant opts
				textWriterTraceListener.TraceOutputOptions &=
					  TraceOptions.Timestamp
					| TraceOptions.ProcessId
					| TraceOptions.ThreadId;

				Trace.AutoFlush = true;

				Trace.Listeners.Add(textWriterTraceListener); // gets flushed AND closed via TraceExt.TraceShutdown();
				return textWriterTraceListener;
			}
		}
		catch
		{
			// nop
		}
		return null;
	}
}
