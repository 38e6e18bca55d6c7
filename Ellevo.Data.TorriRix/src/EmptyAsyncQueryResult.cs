/*
 * A shared, inert query result. Its status is NotInitialized with no error, its results and
 * enumeration are empty, its event accessors discard handlers, and Refresh and Dispose do nothing.
 */
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using Ellevo.Connectivity.IpcClient;
using QuadeRex.Collections;

namespace Ellevo.Data.TorriRix
{
	internal static class EmptyAsyncQueryResult<T>
	{
		private sealed class EmptyAsyncQueryResultImpl : IAsyncQueryResult<T>
		{
			public DownloadStatus DownloadStatus => DownloadStatus.NotInitialized;
			public ErrorMessage ErrorDescription => null;
			/// <summary>
			/// The accessors store nothing, so subscribers are never retained and never called.
			/// </summary>
			public event AsyncQueryResultReceived<T> ResponseReceived
			{
				add { }
				remove { }
			}
			public event PropertyChangedEventHandler PropertyChanged
			{
				add { }
				remove { }
			}
			public event NotifyCollectionChangedEventHandler CollectionChanged
			{
				add { }
				remove { }
			}
			event AsyncQueryResponseReceived<IEnumerable<T>> IAsyncQueryResponse<IEnumerable<T>>.ResponseReceived
			{
				add { }
				remove { }
			}
			public IEnumerable<T> GetResult()
			{
				return EmptyEnumerable<T>.Instance;
			}
			public void Refresh()
			{ }
			public IEnumerator<T> GetEnumerator()
			{
				return EmptyEnumerator<T>.Instance;
			}
			IEnumerator IEnumerable.GetEnumerator()
			{
				return EmptyEnumerator<T>.Instance;
			}
			public void Dispose()
			{ }
		}
		/// <summary>
		/// One instance is shared per element type T; its Dispose does nothing, so disposing it
		/// does not affect other users.
		/// </summary>
		public static IAsyncQueryResult<T> Instance { get; } = new EmptyAsyncQueryResultImpl();
	}
}
