/*
 * Static entry points for tracing at four levels: each method wraps the message with a fixed
 * TraceEventType and a category ("Default" when none is given) and sends it through
 * Trace.WriteLine to every registered listener. A string extended message builds a TraceObject, a
 * Func<string> builds a LazyTraceObject, and an object message goes to TraceProxy.MakeProxy. The
 * WithDebugAssert methods forward to the warning and error methods.
 */
using QuadeRex;
using QuadeRex.Diagnostics;

using System;
using System.Diagnostics;

namespace QuadeRex.Diagnostics;

public static class TraceExt
{
	/// <summary>
	/// extendedMessage may stay null; the plain two-argument string call lands here.
	/// </summary>
	public static void TraceInfo(string category, string message, string extendedMessage = null)
	{
		Trace.WriteLine(new TraceObject(TraceEventType.Information, category, message, extendedMessage));
	}

	/// <summary>
	/// The delegate itself, not its result, is handed to LazyTraceObject.
	/// </summary>
	public static void TraceInfo(string category, string message, Func<string> extendedMessageMaker)
	{
		Trace.WriteLine(new LazyTraceObject(TraceEventType.Information, category, message, extendedMessageMaker));
	}

	/// <summary>
	/// A string message never reaches this overload: TraceInfo("Net", "up") binds to the string
	/// overload above because string converts better than object, so only non-string messages go to
	/// TraceProxy.
	/// </summary>
	public static void TraceInfo(string category, object message)
	{
		Trace.WriteLine(TraceProxy.MakeProxy(message, TraceEventType.Information, category));
	}

	public static void TraceInfo(string message)
	{
		Trace.WriteLine(new TraceObject(TraceEventType.Information, "Default", message));
	}

	/// <summary>
	/// As with the category form, TraceInfo("x") binds to the string overload, so this receives
	/// only non-string values.
	/// </summary>
	public static void TraceInfo(object message)
	{
		Trace.WriteLine(TraceProxy.MakeProxy(message, TraceEventType.Information, "Default"));
	}

	public static void TraceWarning(string category, string message, string extendedMessage = null)
	{
		Trace.WriteLine(new TraceObject(TraceEventType.Warning, category, message, extendedMessage));
	}

	public static void TraceWarning(string category, string message, Func<string> extendedMessageMaker)
	{
		Trace.WriteLine(new LazyTraceObject(TraceEventType.Warning, category, message, extendedMessageMaker));
	}

	public static void TraceWarning(string category, object message)
	{
		Trace.WriteLine(TraceProxy.MakeProxy(message, TraceEventType.Warning, category));
	}

	public static void TraceWarning(string message)
	{
		Trace.WriteLine(new TraceObject(TraceEventType.Warning, "Default", message));
	}

	public static void TraceWarning(object message)
	{
		Trace.WriteLine(TraceProxy.MakeProxy(message, TraceEventType.Warning, "Default"));
	}

	public static void TraceError(string category, string message, string extendedMessage = null)
	{
		Trace.WriteLine(new TraceObject(TraceEventType.Error, category, message, extendedMessage));
	}

	public static void TraceError(string category, string message, Func<string> extendedMessageMaker)
	{
		Trace.WriteLine(new LazyTraceObject(TraceEventType.Error, category, message, extendedMessageMaker));
	}

	public static void TraceError(string category, object message)
	{
		Trace.WriteLine(TraceProxy.MakeProxy(message, TraceEventType.Error, category));
	}

	public static void TraceError(string message)
	{
		Trace.WriteLine(new TraceObject(TraceEventType.Error, "Default", message));
	}

	public static void TraceError(object message)
	{
		Trace.WriteLine(TraceProxy.MakeProxy(message, TraceEventType.Error, "Default"));
	}

	public static void TraceVerbose(string category, string message, string extendedMessage = null)
	{
		Trace.WriteLine(new TraceObject(TraceEventType.Verbose, category, message, extendedMessage));
	}

	public static void TraceVerbose(string category, string message, Func<string> extendedMessageMaker)
	{
		Trace.WriteLine(new LazyTraceObject(TraceEventType.Verbose, category, message, extendedMessageMaker));
	}

	public static void TraceVerbose(string category, object message)
	{
		Trace.WriteLine(TraceProxy.MakeProxy(message, TraceEventType.Verbose, category));
	}
	public static void TraceVerbose(string message)
	{
		Trace.WriteLine(new TraceObject(TraceEventType.Verbose, "Default", message));
	}

	public static void TraceVerbose(object message)
	{
		Trace.WriteLine(TraceProxy.MakeProxy(message, TraceEventType.Verbose, "Default"));
	}

	/// <summary>
	/// Forwards to TraceWarning under category "Default"; no assertion is made in this method.
	/// </summary>
	public static void TraceWarningWithDebugAssert(string message)
	{
		TraceWarning(message);
	}

	public static void TraceWarningWithDebugAssert(string category, string message)
	{
		// Casting null to string selects the string-extended overload; an uncast null would match
		// both the string and Func<string> overloads and fail to compile.
		TraceWarning(category, message, (string)null);
	}

	public static void TraceErrorWithDebugAssert(string message)
	{
		TraceError(message);
	}

	public static void TraceErrorWithDebugAssert(string category, string message)
	{
		// Same as the warning form, but at Error level.
		TraceError(category, message, (string)null);
	}
}
