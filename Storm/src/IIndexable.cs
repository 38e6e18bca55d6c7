/*
 * Minimal read-only view exposing an element count and positional access.
 */
namespace Storm
{
	public interface IIndexable<T>
	{
		int Count {get;}

		T this[int index] {get;}
	}
}
