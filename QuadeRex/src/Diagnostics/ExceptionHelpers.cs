/*
 * Static throw and guard helpers: each Throw method builds one framework exception type and throws
 * it, and each ThrowIf guard tests a value and calls the matching thrower only when the test
 * fails. The guards are marked for aggressive inlining, while the throw statements sit in the
 * separate Throw methods. CreateArgument returns an exception instead of throwing it.
 */
using System;
using System.Runtime.CompilerServices;

namespace QuadeRex.Diagnostics;

/// <summary>
/// All members are static and keep no state, so calls don't depend on each other or on order.
/// </summary>
public static class ExceptionHelpers
{
	#region Null Reference Errors
	/// <summary>
	/// Throws NullReferenceException rather than ArgumentNullException; the ThrowIfNullReference
	/// guards use these.
	/// </summary>
	public static void ThrowNullReference()
	{
		throw new NullReferenceException();
	}

	public static void ThrowNullReference(string message)
	{
		throw new NullReferenceException(message);
	}

	/// <summary>
	/// Returns the checked value so the guard can sit inside an expression, e.g. var w =
	/// ThrowIfNullReference(writer); a null value throws before the return is reached.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static T ThrowIfNullReference<T>(T value) where T : class
	{
		if (value is null) ThrowNullReference();
		return value;
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static T ThrowIfNullReference<T>(T value, string message) where T : class
	{
		if (value is null) ThrowNullReference(message);
		return value;
	}
	#endregion

	#region Argument Errors
	public static void ThrowArgument(string message)
	{
		throw new ArgumentException(message);
	}

	/// <summary>
	/// Parameter order is (paramName, message) while ArgumentException takes (message, paramName),
	/// so the arguments are swapped when passed on.
	/// </summary>
	public static void ThrowArgument(string paramName, string message)
	{
		throw new ArgumentException(message, paramName);
	}

	/// <summary>
	/// Only builds the exception; the caller throws it, as in throw CreateArgument("..."), which
	/// lets the compiler see the throw.
	/// </summary>
	public static ArgumentException CreateArgument(string message)
	{
		return new ArgumentException(message);
	}

	public static void ThrowArgumentNull(string paramName)
	{
		throw new ArgumentNullException(paramName);
	}

	public static void ThrowArgumentNull(string paramName, string message)
	{
		throw new ArgumentNullException(paramName, message);
	}

	/// <summary>
	/// Reference-type guard: null throws ArgumentNullException named by paramName; any non-null
	/// value passes, including an empty string.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static void ThrowIfNull<T>(T value, string paramName) where T : class
	{
		if (value is null) ThrowArgumentNull(paramName);
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static void ThrowIfNull<T>(T value, string paramName, string message) where T : class
	{
		if (value is null) ThrowArgumentNull(paramName, message);
	}

	/// <summary>
	/// Nullable value-type guard: the value is passed by readonly reference and only HasValue is
	/// tested, so an int? holding 0 passes and only an empty one throws.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static void ThrowIfNull<T>(in T? value, string paramName) where T : struct
	{
		if (!value.HasValue) ThrowArgumentNull(paramName);
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static void ThrowIfNull<T>(in T? value, string paramName, string message) where T : struct
	{
		if (!value.HasValue) ThrowArgumentNull(paramName, message);
	}

	public static void ThrowArgumentOutOfRange(string paramName)
	{
		throw new ArgumentOutOfRangeException(paramName);
	}

	public static void ThrowArgumentOutOfRange(string paramName, string message)
	{
		throw new ArgumentOutOfRangeException(paramName, message);
	}

	/// <summary>
	/// The range is half-open [from, to): with from 0 and to 5, values 0 through 4 pass while -1
	/// and 5 throw.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static void ThrowIfOutOfRange(int value, string paramName, int from, int to)
	{
		if (value < from || value >= to) ThrowArgumentOutOfRange(paramName);
	}
	#endregion

	#region Index Errors
	public static void ThrowIndexOutOfRange()
	{
		throw new IndexOutOfRangeException();
	}

	public static void ThrowIndexOutOfRange(string message)
	{
		throw new IndexOutOfRangeException(message);
	}
	#endregion

	#region Not Supported Related Errors
	public static void ThrowNotSupported()
	{
		throw new NotSupportedException();
	}

	public static void ThrowNotSupported(string message)
	{
		throw new NotSupportedException(message);
	}

	public static void ThrowNotImplemented()
	{
		throw new NotImplementedException();
	}

	public static void ThrowNotImplemented(string message)
	{
		throw new NotImplementedException(message);
	}
	#endregion

	#region Validation

	/// <summary>
	/// Casting to uint folds both bounds into one compare: index -1 becomes 4294967295, which is
	/// never below a non-negative count, so it throws just like an index equal to count. A negative
	/// count becomes a huge unsigned number, and then no non-negative index throws.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static void ThrowIfIndexOutOfRange(int index, int count)
	{
		if ((uint)index >= (uint)count) ThrowIndexOutOfRange();
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static void ThrowIfIndexOutOfRange(int index, int count, string message)
	{
		if ((uint)index >= (uint)count) ThrowIndexOutOfRange(message);
	}

	/// <summary>
	/// Zero passes; only values below zero throw ArgumentOutOfRangeException with a fixed message.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static void ThrowIfNegative(int value, string paramName)
	{
		if (value < 0) ThrowArgumentOutOfRange(paramName, "Non-negative number expected.");
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static void ThrowIfNegative(int value, string paramName, string message)
	{
		if (value < 0) ThrowArgumentOutOfRange(paramName, message);
	}

	#endregion

	#region Format Exception

	public static void ThrowInvalidOperation()
	{
		throw new InvalidOperationException();
	}

	public static void ThrowInvalidOperation(string message)
	{
		throw new InvalidOperationException(message);
	}

	public static void ThrowFormat()
	{
		throw new FormatException();
	}

	public static void ThrowFormat(string message)
	{
		throw new FormatException(message);
	}

	#endregion Format Exception

	#region Object Disposed
	/// <summary>
	/// objectName names the disposed object in the exception text; the second overload adds a
	/// message.
	/// </summary>
	public static void ThrowObjectDisposed(string objectName)
	{
		throw new ObjectDisposedException(objectName);
	}

	public static void ThrowObjectDisposed(string objectName, string message)
	{
		throw new ObjectDisposedException(objectName, message);
	}
	#endregion

	#region Strings
	/// <summary>
	/// Delegates to the three-argument form with a fixed message for the empty case.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static void ThrowIfNullOrEmpty(string str, string paramName)
	{
		ThrowIfNullOrEmpty(str, paramName, "Non empty string expected.");
	}

	/// <summary>
	/// Null and empty take different paths: null throws ArgumentNullException, "" throws
	/// ArgumentException carrying errorIfEmpty, and whitespace such as " " passes.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static void ThrowIfNullOrEmpty(string str, string paramName, string errorIfEmpty)
	{
		if (str is null)
			throw new ArgumentNullException(paramName);
		else if (str.Length == 0)
			throw new ArgumentException(errorIfEmpty, paramName);
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static void ThrowIfNullOrWhiteSpace(string str, string paramName)
	{
		ThrowIfNullOrWhiteSpace(str, paramName, "String is empty or contains white spaces only.");
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static void ThrowIfNullOrWhiteSpace(string str, string paramName, string messageIfWhiteSpace)
	{
		if (str is null)
			throw new ArgumentNullException(paramName);
		// The loop returns at the first non-white-space character, so " a" passes after two steps,
		// while "", "  " and "\t" all fall through to the throw.
		foreach (var c in str)
			if (!char.IsWhiteSpace(c))
				return;
		// This ArgumentException carries only the message, without paramName.
		throw new ArgumentException(messageIfWhiteSpace);
	}
	#endregion

	#region General
	/// <summary>
	/// Throws the exception.
	/// </summary>
	public static void Throw()
	{
		// Throws the base Exception type, which catch blocks for specific exception types won't
		// match.
		throw new Exception();
	}

	/// <summary>
	/// Throws the exception.
	/// </summary>
	/// <param name="message">The message.</param>
	public static void Throw(string message)
	{
		throw new Exception(message);
	}

	/// <summary>
	/// Throws the exception.
	/// </summary>
	/// <param name="message">The message.</param>
	/// <param name="inner">The inner.</param>
	public static void Throw(string message, Exception inner)
	{
		throw new Exception(message, inner);
	}
	#endregion

	#region Overflow
	public static void ThrowOverflow()
	{
		throw new OverflowException();
	}

	public static void ThrowOverflow(string message)
	{
		throw new OverflowException(message);
	}

	public static void ThrowOverflow(string message, Exception inner)
	{
		throw new OverflowException(message, inner);
	}
	#endregion

	#region Key not found
	public static void ThrowKeyNotFound()
	{
		throw new System.Collections.Generic.KeyNotFoundException();
	}

	public static void ThrowKeyNotFound(string message)
	{
		throw new System.Collections.Generic.KeyNotFoundException(message);
	}

	public static void ThrowKeyNotFound(string message, Exception inner)
	{
		throw new System.Collections.Generic.KeyNotFoundException(message, inner);
	}
	#endregion

	#region SemaphoreFullException
	public static void ThrowSemaphoreFull()
	{
		throw new System.Threading.SemaphoreFullException();
	}

	public static void ThrowSemaphoreFull(string message)
	{
		throw new System.Threading.SemaphoreFullException(message);
	}

	public static void ThrowSemaphoreFull(string message, Exception inner)
	{
		throw new System.Threading.SemaphoreFullException(message, inner);
	}

	public static void ThrowApplication()
	{
		throw new System.ApplicationException();
	}

	public static void ThrowApplication(string error)
	{
		throw new System.ApplicationException(error);
	}

	public static void ThrowApplication(string error, Exception inner)
	{
		throw new System.ApplicationException(error, inner);
	}
	#endregion

	#region OperationCanceled
	public static void ThrowOperationCanceled()
	{
		throw new OperationCanceledException();
	}

	public static void ThrowOperationCanceled(string message)
	{
		throw new OperationCanceledException(message);
	}

	public static void ThrowOperationCanceled(string message, Exception inner)
	{
		throw new OperationCanceledException(message, inner);
	}

	/// <summary>
	/// The token is stored on the exception, where handlers can read it from its CancellationToken
	/// property.
	/// </summary>
	public static void ThrowOperationCanceled(System.Threading.CancellationToken token)
	{
		throw new OperationCanceledException(token);
	}

	public static void ThrowOperationCanceled(string message, System.Threading.CancellationToken token)
	{
		throw new OperationCanceledException(message, token);
	}

	public static void ThrowOperationCanceled(string message, Exception inner, System.Threading.CancellationToken token)
	{
		throw new OperationCanceledException(message, inner, token);
	}
	#endregion

	#region Serialization
	/// <summary>
	/// SerializationException has only a message overload here.
	/// </summary>
	public static void ThrowSerializationException(string message)
	{
		throw new System.Runtime.Serialization.SerializationException(message);
	}
	#endregion
}
