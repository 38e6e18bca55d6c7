using QuadeRex.Reflection;
using System;
using System.Reflection;

namespace QuadeRex.Diagnostics;

/// <summary>
/// Helpers for exception stack traces.
/// </summary>
public static class ExceptionStackTraceHelper
{
	static readonly Action<Exception, string> __stackTraceSetter;

	static ExceptionStackTraceHelper()
	{
		try
		{
			__stackTraceSetter = MemberValueExtractor
				.GetFieldWriter<Exception, string>(
					"_stackTraceString",
					BindingFlags.Instance | BindingFlags.NonPublic);
		}
		catch
		{
			__stackTraceSetter = null;
		}
	}

	/// <summary>
	/// Sets the stack trace for an exception. Only works in .NET Framework.
	/// </summary>
	/// <typeparam name="TException">The exception type.</typeparam>
	/// <param name="exception">The exception.</param>
	/// <param name="stackTraceString">The stack trace string.</param>
	public static TException SetStackTrace<TException>(this TException exception, string stackTraceString) where TException : Exception
	{
		if (__stackTraceSetter is null)
			return exception;

		if (exception is not null && stackTraceString is not null)
			__stackTraceSetter(exception, stackTraceString);

		return exception;
	}
}
