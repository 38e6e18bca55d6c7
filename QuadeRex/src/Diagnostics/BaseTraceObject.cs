/*
 * Trace record base that stores an event type, category, message and timestamp, and formats them
 * as "[category] Kind: content", adding a tab-indented second line when a subclass reports
 * extended content. TraceContent prefers that extended content on its own and falls back to the
 * full formatted string.
 */
using System;
using System.Diagnostics;

namespace QuadeRex.Diagnostics;

/// <summary>
/// Base type to use when tracing.
/// </summary>
/// <seealso cref="QuadeRex.Diagnostics.ITraceable" />
abstract class BaseTraceObject : ITraceable
{
	public abstract bool HaveExtendedContent { get; }
	protected abstract string ExtendedContent { get; }

	protected BaseTraceObject(TraceEventType eventType
		, string category, string content, DateTime? traceTime = default)
	{
		TraceCategory = category;
		TraceType = eventType;
		Content = content;
		// With no traceTime, the local clock at construction is used, so the stamp marks when the
		// object was built.
		TraceTime = traceTime ?? DateTime.Now;
	}

	public string Content { get; }

	public string TraceCategory { get; }

	public TraceEventType TraceType { get; }

	public DateTime TraceTime { get; }

	public string TraceContent
	{
		get
		{
			if (HaveExtendedContent)
				return ExtendedContent ?? ToString();
			else
				return ToString();
		}
	}

	public override string ToString()
	{
		return ToString(TraceCategory);
	}

	static string DescriptionOf(TraceEventType eventType)
	{
		string typeAsString;
		switch (eventType)
		{
			case TraceEventType.Warning: typeAsString = "Warn"; break;
			case TraceEventType.Information: typeAsString = "Info"; break;
			// Example: a Warning in category "Net" with content "down" prints "[Net] Warn: down";
			// Verbose shows as "*".
			case TraceEventType.Verbose: typeAsString = "*"; break;
			default: typeAsString = eventType.ToString(); break;
		}
		return typeAsString;
	}

	string ExtendedText
	{
		get
		{
			if (!HaveExtendedContent)
				return DescriptionOf(TraceType) + ": " + Content;
			else
				return DescriptionOf(TraceType) + ": " + Content + "\n\t" + ExtendedContent;
		}
	}

	public string ToString(string category)
	{
		// A null category drops the bracketed prefix and leaves only "Kind: content".
		if (null != category)
			return "[" + category + "] " + ExtendedText;
		else
			return ExtendedText;
	}
}
