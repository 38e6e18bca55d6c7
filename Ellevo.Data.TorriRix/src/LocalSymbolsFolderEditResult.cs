/*
 * Reads asynchronous local symbols queries through their download status with three result types.
 * Pending means the values are ready, Error means failure, and anything else means not ready yet.
 * The folder edit result yields the first returned Suid, and the permissions result yields all
 * returned permissions as an array.
 */
namespace Ellevo.Data.TorriRix
{
	using System.Linq;
	using Ellevo.Connectivity.IpcClient;
	using QuadeRex;
	using QuadeRex.Collections;

	/// <summary>Represents the notification of the result of an edit operation.</summary>
	internal class FolderWithSuidEditResult :
		SynchronizedResultFromAsyncQuery<Suid?, Suid?>
	{
		public FolderWithSuidEditResult( IAsyncQueryResult<Suid?> query, bool autoDisposeQuery = true )
			: base(query, autoDisposeQuery)
		{ /* nop */ }

		/// <summary>
		/// Pending returns true with the first Suid, or with null if the query gave none. Error
		/// returns false and other statuses return null, and both leave the result null.
		/// </summary>
		protected override bool? TryInterpretResultOverride( IAsyncQueryResult<Suid?> query, out Suid? result )
		{
			var q = query as IDownloadStatus;
			switch( q.DownloadStatus )
			{
				case DownloadStatus.Pending:
				{
					result = query.FirstOrDefault();
					return true;
				}
				case DownloadStatus.Error:
				{
					result = null;
					return false;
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

	/// <summary>
	/// Adds only the local symbols operation interface; all behavior comes from the base type.
	/// </summary>
	internal class LocalSymbolsFolderEditResult :
		FolderWithSuidEditResult,
		LocalSymbolsOperationResult<Suid?>
	{
		public LocalSymbolsFolderEditResult( IAsyncQueryResult<Suid?> query, bool autoDisposeQuery = true )
			: base(query, autoDisposeQuery)
		{ /* nop */ }
	}

	internal class LocalSymbolsFolderPermissionsResult :
		SynchronizedResultFromAsyncQuery<LocalSymbolsAccessPermission[], LocalSymbolsAccessPermission>,
		LocalSymbolsOperationResult<LocalSymbolsAccessPermission[]>
	{
		public LocalSymbolsFolderPermissionsResult( IAsyncQueryResult<LocalSymbolsAccessPermission> query, bool autoDisposeQuery = true )
			: base(query, autoDisposeQuery)
		{ /* nop */ }

		/// <summary>
		/// Failure and not-ready both hand back the shared empty array, so callers get an array
		/// rather than null. Only the return value, false or null, tells those two cases apart.
		/// </summary>
		protected override bool? TryInterpretResultOverride( IAsyncQueryResult<LocalSymbolsAccessPermission> query, out LocalSymbolsAccessPermission[] result )
		{
			var q = query as IDownloadStatus;
			switch( q.DownloadStatus )
			{
				case DownloadStatus.Pending:
				{
					result = query.ToArray();
					return true;
				}
				case DownloadStatus.Error:
				{
					result = EmptyArray<LocalSymbolsAccessPermission>.Instance;
					return false;
				}
				case DownloadStatus.Incomplete:
				default:
				{
					result = EmptyArray<LocalSymbolsAccessPermission>.Instance;
					return null; // not ready
				}
			}
		}
	}
}
