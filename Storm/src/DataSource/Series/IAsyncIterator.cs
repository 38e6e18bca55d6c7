using System.Threading.Tasks;
using Storm.NewRtd;

namespace Storm.DataSource.Series
{
	/// <summary>
	/// Walks a series whose values may have to be fetched first.
	/// </summary>
	internal interface IAsyncIterator<T>
	{
		ValueTask<Optional<T>> Current();

		ValueTask<Optional<T>> Next();

		ValueTask<Optional<T>> PeekNext();

		ValueTask<Optional<T>> PeekPrevious();

		ValueTask<Optional<T>> Previous();
	}
}
