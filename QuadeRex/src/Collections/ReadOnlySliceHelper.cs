/*
 * Extension methods that build a ReadOnlySlice over an array, passing start and length on to the
 * matching constructor and its bounds checks.
 */
namespace QuadeRex.Collections
{
	public static class ReadOnlySliceHelper
	{
		public static ReadOnlySlice<T> ToReadOnlySlice<T>(this T[] array)
		{
			return new ReadOnlySlice<T>(array);
		}

		public static ReadOnlySlice<T> ToReadOnlySlice<T>(this T[] array, int start)
		{
			return new ReadOnlySlice<T>(array, start);
		}

		public static ReadOnlySlice<T> ToReadOnlySlice<T>(this T[] array, int start, int length)
		{
			return new ReadOnlySlice<T>(array, start, length);
		}
	}
}
