/*
 * Builds the asynchronous Avalanche queries that fill the Data Hub tree and maps their rows into
 * folder and leaf records. Data sources come from the user's data source list and receive
 * synthetic ids. Folders and symbols are fetched per namespace and filtered to a single server
 * parent. Each record carries the requesting tree node's own id as its ParentId, which is the
 * value the generic node base compares against when deciding which rows to keep as children.
 */
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;
using Ellevo.Connectivity.IpcClient;
using Ellevo.Connectivity.AvalancheClient;
using QuadeRex.Strings;
using System.Linq;

namespace Ellevo.Data.TorriRix
{
	internal static class DataHubSymbolTreeQueries
	{
		/// <summary>
		/// Produces ids from a 16-bit counter. The counter's two bytes, written in BitConverter's
		/// machine byte order, fill the first two of sixteen bytes and the rest stay zero, so only
		/// 65536 distinct ids exist.
		/// </summary>
		private class AutoIncrementingGuid
		{
			private ushort _value;

			public AutoIncrementingGuid(ushort startingValue)
			{
				this._value = startingValue;
			}

			public Suid UniqueSuid
			{
				get
				{
					var guidBytes = new byte[16];
					{
						// Post-increment: the first read returns the starting value and then
						// advances the counter.
						var r = this._value++;
						System.BitConverter.GetBytes(r).CopyTo(guidBytes, 0);
					}
					return Suid.FromGuid(new System.Guid(guidBytes));
				}
			}
		}

		public static IAsyncQueryResult<DataHubFolder> GetDataSourceFolders(IAvalancheConnection connection)
		{
			ExceptionHelpers.ThrowIfNull(connection, nameof(connection));
			// A new counter is created on each call, so ids depend only on row order: with three
			// data sources they are 1, 2 and 3 on every load. A refresh therefore reuses a data
			// source node only when its row keeps its position, name and namespace.
			var guidGenerator = new AutoIncrementingGuid(1);
			return AvalancheQueries.GetUserDataSources(connection)
				.Select<DataHubFolder>(row => new DataHubFolderImpl(
					LocalSymbolsAccessPermission.AccessPermission.ReadAccess,
					NodeAttributeProviders.DataHub.DataSourceRootAttributes)
				{
					Id = guidGenerator.UniqueSuid,
					Name = row.Description,
					Description = row.Description,
					Namespace = SharedStringCacheHelpers.GetCached(row.DataSource)
				});
		}

		public static IAsyncQueryResult<DataHubFolder> GetFolders(IAvalancheConnection connection, string mvNamespace, Suid? folderId, bool isDataSourceRoot)
			=> GetFolders(AvalancheQueries.GetFoldersLocal(connection), mvNamespace, folderId, isDataSourceRoot);

		public static IAsyncQueryResult<DataHubLeaf> GetSymbols(IAvalancheConnection connection, string mvNamespace, Suid? folderId, bool isDataSourceRoot)
			=> GetSymbols(AvalancheQueries.GetSymbolsLocal(connection), mvNamespace, folderId, isDataSourceRoot);

		// The folders of a data source (its namespace) under a folder; a data source root stands for the top folders,
		// which hang under it in the tree.
		internal static IAsyncQueryResult<DataHubFolder> GetFolders(AvalancheRequest<AvalancheKnownFields> request, string mvNamespace, Suid? folderId, bool isDataSourceRoot)
		{
			ExceptionHelpers.ThrowIfNull(request, nameof(request));
			// A data source root has no server folder, so its children are the rows with no server
			// parent. ParentId is still set to the node's synthetic id so that the node's ParentId
			// filter keeps them.
			var serverParentId = isDataSourceRoot ? null : folderId;
			return request.TaggedWithNamespace(mvNamespace)
				.Where(row => row.ParentSuid == serverParentId)
				.Select<DataHubFolder>(row => new DataHubFolderImpl(
					LocalSymbolsAccessPermission.AccessPermission.ReadAccess,
					NodeAttributeProviders.DataHub.GetFolderAttributes(false))
				{
					Id = row.FolderSuid,
					ParentId = folderId,
					Name = row.FolderName,
					Description = row.Description.FallbackIfNullOrEmpty(row.FolderName),
					Namespace = mvNamespace,
					BareName = row.FolderName
				});
		}

		internal static IAsyncQueryResult<DataHubLeaf> GetSymbols(AvalancheRequest<AvalancheKnownFields> request, string mvNamespace, Suid? folderId, bool isDataSourceRoot)
		{
			ExceptionHelpers.ThrowIfNull(request, nameof(request));
			// Same root mapping as for folders: the symbols of a data source root are those that
			// have no folder on the server.
			var serverFolderId = isDataSourceRoot ? null : folderId;
			return request.TaggedWithNamespace(mvNamespace)
				.Where(row => row.FolderSuid == serverFolderId)
				.Select<DataHubLeaf>(row => new DataHubLeafImpl(
					LocalSymbolsAccessPermission.AccessPermission.ReadAccess,
					NodeAttributeProviders.DataHub.SymbolAttributes)
				{
					SymbolDirect = row.Symbol,
					DescriptionDirect = row.Description,
					ExchangeCode = row.ExchangeCode,
					SecurityType = row.SecurityType,
					FidGroup = row.FidGroup,
					ParentId = folderId,
					Namespace = mvNamespace,
					BareSymbol = row.Symbol
				});
		}

		internal static AvalancheRequest<T> TaggedWithNamespace<T>(this AvalancheRequest<T> request, string mvNamespace)
		{
			// A null or empty namespace sends the request without a namespace tag.
			if (!string.IsNullOrEmpty(mvNamespace))
			{
				return request.WithTags(KnownTags.Namespace(mvNamespace));
			}
			return request;
		}
	}
}
