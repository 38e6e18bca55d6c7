/*
 * Text-writer trace listener that starts every output line with a timestamp and " | ", and formats
 * TraceEvent calls as a compact header, the message and an indented footer of the chosen
 * TraceOutputOptions. The _newLine flag is the shared state: ResetNewLine writes the stamp and
 * clears it, and every line-ending path sets it again in a finally block. Direct writes bypass
 * base formatting and count failures in _writeErrorCounter.
 */
using QuadeRex.Diagnostics;

using System;
using System.Collections;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;

namespace QuadeRex.Diagnostics;

public class TimedTextWriterTraceListener : TextWriterTraceListener
{
	/// <summary>
	/// True when the next output begins a new line and so needs a timestamp.
	/// </summary>
	bool _newLine = true;
	string _indentStr = null;
	int _writeErrorCounter = 0;
	/// <summary>
	/// Once the counter exceeds this, i.e. after the 13th failed write or flush, direct writes and
	/// Flush do nothing for the rest of the listener's life.
	/// </summary>
	const long __maxFailCount = 12;

	/// <summary>
	/// The default header shows source, short event type and id; HeaderOptions replaces the whole
	/// set.
	/// </summary>
	TraceHeaderOptions _headerOptions = TraceHeaderOptions.Source | TraceHeaderOptions.EventType | TraceHeaderOptions.Id;

	public TimedTextWriterTraceListener(string fileName)
		: base(fileName)
	{ }

	public TraceHeaderOptions HeaderOptions
	{
		get { return _headerOptions; }
		set { _headerOptions = value; }
	}

	public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string message)
	{
		// With no Filter, every event passes.
		if (Filter == null || Filter.ShouldTrace(eventCache, source, eventType, id, message, null, null, null))
		{
			try
			{
				WriteHeader(source, eventType, id);
				WriteLineDirect(message);
				WriteFooter(eventCache);
			}
			finally
			{
				// Reset even if a write throws, so the next output starts a fresh indented,
				// timestamped line.
				NeedIndent = true;
				_newLine = true;
			}
		}
	}

	public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string format, params object[] args)
	{
		if (Filter == null || Filter.ShouldTrace(eventCache, source, eventType, id, format, args, null, null))
		{
			try
			{
				WriteHeader(source, eventType, id);
				// With null args the format string is written as is, so "{0}" prints literally
				// instead of string.Format throwing.
				if (args != null)
					WriteLineDirect(string.Format(CultureInfo.InvariantCulture, format, args));
				else
					WriteLineDirect(format);
				WriteFooter(eventCache);
			}
			finally
			{
				NeedIndent = true;
				_newLine = true;
			}
		}
	}

	void WriteHeader(string source, TraceEventType eventType, int id)
	{
		bool IsEnabled(TraceHeaderOptions option) => HeaderOptions.HasFlag(option);

		ResetNewLine();

		TryWriteIndent();

		bool wroteHeader = false;
		if (!String.IsNullOrEmpty(source) && IsEnabled(TraceHeaderOptions.Source))
		{
			WriteDirect(source);
			wroteHeader = true;
		}

		if (IsEnabled(TraceHeaderOptions.EventType))
		{
			if (wroteHeader)
				WriteDirect(" ");
			WriteDirect(ShorterEventType(eventType));
			wroteHeader = true;
		}

		// Example: source "App", Warning and id 3 with all three options give "App Warn: 3 : "
		// before the message; with no source it is "Warn: 3 : ".
		if (wroteHeader)
			WriteDirect(": ");

		if (IsEnabled(TraceHeaderOptions.Id))
		{
			WriteDirect(id.ToString(CultureInfo.InvariantCulture) + " : ");
		}
	}

	/// <summary>
	/// <see cref="TraceHeaderOptions.EventType"/> option takes 11 chars to print all possible values
	/// defined by <see cref="TraceEventType"/>. Tracing tens of thousands of logs will use 11 chars
	/// in every trace.
	/// 
	/// This method will return a truthful description, but takes at most 4 chars for the frequent types instead of the whole '11'.
	/// </summary>
	/// <param name="eventType">The type to print.</param>
	/// <returns></returns>
	static string ShorterEventType(TraceEventType eventType)
	{
		string str;
		switch (eventType)
		{
			case TraceEventType.Critical:
				str = "Critical";
				break;
			case TraceEventType.Error:
				str = "Error";
				break;
			case TraceEventType.Warning:
				str = "Warn"; // Instead of TraceEventType.Warning = "Warning",
				break;
			case TraceEventType.Information:
				str = "Info"; // Instead of TraceEventType.Information = "Information",
				break;
			case TraceEventType.Verbose:
				str = "*"; // instead of TraceEventType.Verbose = "Verbose",
				break;
			default:
				str = eventType.ToString();
				break;
		}
		return str;
	}

	void WriteFooter(TraceEventCache eventCache)
	{
		bool IsEnabled(TraceOptions opts) => (opts & TraceOutputOptions) != 0;

		// No event cache means no footer at all.
		if (eventCache == null)
			return;

		try
		{
			// Footer lines sit one indent level deeper than the message; the finally restores the
			// level even on failure.
			IndentLevel++;
			if (IsEnabled(TraceOptions.ProcessId))
			{
				TryWriteIndent();
				WriteLineDirect("ProcessId=" + eventCache.ProcessId.ToString());
			}

			if (IsEnabled(TraceOptions.LogicalOperationStack))
			{
				TryWriteIndent();
				WriteDirect("LogicalOperationStack=");

				Stack operationStack = eventCache.LogicalOperationStack;
				bool firstOperation = true;
				// Items are joined by ", "; the separator goes through Write, which finds _newLine
				// false and NeedIndent already cleared, so it adds no stamp or indent.
				foreach (object o in operationStack)
				{
					if (!firstOperation)
						Write(", ");
					else
						firstOperation = false;

					WriteDirect(o.ToString());
				}
				WriteLineDirect(string.Empty);
			}

			if (IsEnabled(TraceOptions.ThreadId))
			{
				TryWriteIndent();
				WriteLineDirect("ThreadId=" + eventCache.ThreadId);
			}

			if (IsEnabled(TraceOptions.DateTime))
			{
				TryWriteIndent();
				WriteLineDirect("DateTime=" + eventCache.DateTime.ToString("o", CultureInfo.InvariantCulture));
			}

			if (IsEnabled(TraceOptions.Timestamp))
			{
				TryWriteIndent();
				WriteLineDirect("Timestamp=" + eventCache.Timestamp.ToString());
			}

			if (IsEnabled(TraceOptions.Callstack))
			{
				TryWriteIndent();
				WriteLineDirect("Callstack=" + eventCache.Callstack);
			}
		}
		finally
		{
			IndentLevel--;
		}
	}

	/// <summary>
	/// Returns whether a line had been started; a BaseTraceObject supplies its own TraceTime for
	/// the stamp, and anything else uses the current time.
	/// </summary>
	bool ResetNewLine(BaseTraceObject bto = null)
	{
		var prev = _newLine;
		_newLine = false;
		if (prev)
		{
			if (bto != null)
				WriteDirect(bto.TraceTime.ToLoggingString() + " | ");
			else
				WriteDirect(DateTimeOffset.Now.ToLoggingString() + " | ");
		}
		return prev;
	}

	public override void Write(object o)
	{
		ResetNewLine(o as BaseTraceObject);
		base.Write(o);
	}

	public override void Write(object o, string category)
	{
		ResetNewLine(o as BaseTraceObject);

		if (o is BaseTraceObject bto)
		{
			// When the category matches the object's own, the object is written alone because its
			// text already starts with "[category]"; passing the category as well would print it
			// twice.
			if (string.Equals(category, bto.TraceCategory))
				base.Write(bto);
			else
				base.Write(bto, category);
		}
		else
		{
			base.Write(o, category);
		}
	}

	public override void Write(string message, string category)
	{
		ResetNewLine();
		base.Write(message, category);
	}

	public override void WriteLine(object o)
	{
		try
		{
			// Stamping here with the object's time first means the base call's later string write
			// finds _newLine false and adds no second stamp.
			ResetNewLine(o as BaseTraceObject);
			base.WriteLine(o);
		}
		finally
		{
			_newLine = true;
		}
	}

	public override void WriteLine(object o, string category)
	{
		try
		{
			var bto = o as BaseTraceObject;
			ResetNewLine(bto);

			if (bto != null)
			{
				if (string.Equals(category, bto.TraceCategory))
					base.WriteLine(bto);
				else
					base.WriteLine(bto, category);
			}
			else
			{
				base.WriteLine(o, category);
			}
		}
		finally
		{
			_newLine = true;
		}
	}

	/// <summary>
	/// Returns false without writing once the failure limit is passed or when there is no writer; a
	/// throwing write is counted and swallowed.
	/// </summary>
	static bool TryWriteDirectInternal(TextWriter writer, string str, ref int writeErrorCounter)
	{
		if (writeErrorCounter > __maxFailCount)
			return false;

		bool ret;
		if (writer != null)
		{
			try
			{
				writer.Write(str);
				ret = true;
			}
			catch
			{
				Interlocked.Increment(ref writeErrorCounter);
				ret = false;
			}
		}
		else
			return false;

		return ret;
	}

	public void WriteDirect(string str)
	{
		TryWriteDirectInternal(Writer, str, ref _writeErrorCounter);
	}

	static bool TryWriteLineDirectInternal(TextWriter writer, string str, ref int writeErrorCounter)
	{
		if (writeErrorCounter > __maxFailCount)
			return false;

		bool ret;
		if (writer != null)
		{
			try
			{
				writer.WriteLine(str);
				// Flushing after each line puts every completed line in the file at once.
				writer.Flush();
				ret = true;
			}
			catch
			{
				Interlocked.Increment(ref writeErrorCounter);
				ret = false;
			}
		}
		else
			return false;

		return ret;
	}
	public void WriteLineDirect(string str)
	{
		TryWriteLineDirectInternal(Writer, str, ref _writeErrorCounter);
	}

	/// <summary>
	/// Cached run of IndentSize spaces, rebuilt and interned only when IndentSize changes;
	/// IndentSize 4 gives four spaces, written once per IndentLevel.
	/// </summary>
	string GetIndentStr()
	{
		var indentSize = IndentSize;
		if (_indentStr == null || _indentStr.Length != indentSize)
		{
			_indentStr = new string(' ', indentSize);
			_indentStr = string.Intern(_indentStr);
		}
		return _indentStr;
	}

	protected override void WriteIndent()
	{
		// Cleared before writing so a failed indent is not retried on this line; exceptions from a
		// closed stream are swallowed.
		NeedIndent = false;
		var indentLevel = IndentLevel;
		if (indentLevel > 0)
		{
			try
			{
				var writer = Writer;
				if (writer != null)
				{
					var indentStr = GetIndentStr();
					for (int i = 0; i < indentLevel; i++)
					{
						// May throw exception when stream closed
						writer.Write(indentStr);
					}
				}
			}
			catch { }
		}
	}

	bool TryWriteIndent()
	{
		if (NeedIndent)
		{
			WriteIndent();
			return true;
		}
		return false;
	}

	public override void Flush()
	{
		if (_writeErrorCounter > __maxFailCount)
			return;

		try
		{
			base.Flush();
		}
		catch
		{
			Interlocked.Increment(ref _writeErrorCounter);
		}
	}

	public override void Write(string message)
	{
		// Doesn't end the line, so consecutive Write calls share one timestamp until a WriteLine.
		ResetNewLine();
		TryWriteIndent();
		WriteDirect(message);
	}

	public override void WriteLine(string message)
	{
		try
		{
			ResetNewLine();
			TryWriteIndent();
			WriteLineDirect(message);
		}
		finally
		{
			NeedIndent = true;
			_newLine = true;
		}
	}
}
