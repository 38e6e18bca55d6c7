/*
 * Turns the integer result of an asynchronous local symbols query into a yes, no or not-ready
 * answer, reading the query's download status.
 */
namespace Ellevo.Data.TorriRix
{
	using System.Linq;
	using Ellevo.Connectivity.IpcClient;
	using QuadeRex;

	internal class LocalSymbolQuerySyncResult :
		SynchronizedResultFromAsyncQuery<bool?, int?>,
		LocalSymbolsOperationResult<bool?>
	{
		public LocalSymbolQuerySyncResult( IAsyncQueryResult<int?> query, bool autoDisposeQuery = true )
			: base(query, autoDisposeQuery)
		{ /* nop */ }

		/// <summary>
		/// Pending reads the first value: 3 gives true, while 0, a negative number or no value
		/// gives false. Error gives false, and any other status gives null, with the result also
		/// null.
		/// </summary>
		protected override bool? TryInterpretResultOverride( IAsyncQueryResult<int?> query, out bool? result )
		{
			var q = query as IDownloadStatus;
			switch( q.DownloadStatus )
			{
				case DownloadStatus.Pending:
				{
					var resultValue = query.FirstOrDefault();
					result = resultValue != null && resultValue.Value > 0;
					return result;
				}
				case DownloadStatus.Error:
				{
					result = false;
					return result;
				}
				case DownloadStatus.Incomplete:
				default:
				{
					result = null;
					return null; // not ready
				}
			}
		}
	}
}
