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
			var guidGenerator = new AutoIncrementingGuid(1);
			return AvalancheQueries.GetUserDataSources(connection)
				.Select<DataHubFolderImpl>(row => new DataHubFolderImpl(
					LocalSymbolsAccessPermission.AccessPermission.ReadAccess,
					NodeAttributeProviders.DataHub.DataSourceRootAttributes)
				{
					Id = guidGenerator.UniqueSuid,
					Name = row.Description,
					Description = row.Description,
					Namespace = SharedStringCacheHelpers.GetCached(row.DataSource)
				});
		}

		internal static AvalancheRequest<T> TaggedWithNamespace<T>(this AvalancheRequest<T> request, string mvNamespace)
		{
			if (!string.IsNullOrEmpty(mvNamespace))
			{
				return request.WithTags(KnownTags.Namespace(mvNamespace));
			}
			return request;
		}
	}
}
