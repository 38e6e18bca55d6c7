namespace QuadeRex.Diagnostics;

/// <summary>
/// <see cref="ExceptionHelpers"/> checks written as extension methods.
/// </summary>
public static class ExceptionHelperExtensions
{
	public static void ThrowIfNull<T>(this T value, string paramName) where T : class
	{
		ExceptionHelpers.ThrowIfNull(value, paramName);
	}

	public static void ThrowIfNullOrEmpty(this string str, string paramName)
	{
		ExceptionHelpers.ThrowIfNullOrEmpty(str, paramName);
	}
}
