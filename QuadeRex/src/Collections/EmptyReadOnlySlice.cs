/*
 * Provides one shared zero-length ReadOnlySlice for each element type.
 */
namespace QuadeRex.Collections
{
	public static class EmptyReadOnlySlice<T>
	{
		public static readonly ReadOnlySlice<T> Instance = new ReadOnlySlice<T>(EmptyArray<T>.Instance);
	}
}
