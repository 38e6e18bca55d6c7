using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Ellevo.Connectivity.AvalancheClient.FileStore
{
	public interface IFileStoreServiceAsync
	{
		Task<StoredFileInfo[]> ListFilesAsync( string category, CancellationToken? cancellationToken = null, bool forceAsync = true, int? ownerType = null );

		Task<StoredFileRevisionInfo[]> ListRevisionsAsync( string category, string fileName, CancellationToken? cancellationToken = null, bool forceAsync = true, int? ownerType = null );

		Task<StoredFileData> ReadFileAsync( string category, string fileName, int revision = -1, bool serverSideContentDecompression = false, CancellationToken? cancellationToken = null, bool forceAsync = true, int? ownerType = null );

		Task<StoredFileData> WriteFileAsync( string category, string fileName, XElement content, int? parentRevision = null, CancellationToken? cancellationToken = null, bool forceAsync = true, int? ownerType = null );

		Task<StoredFileData> WriteFileAsync( string category, string fileName, string content, int? parentRevision = null, CancellationToken? cancellationToken = null, bool forceAsync = true, int? ownerType = null );

		Task<bool> RenameFileAsync( string category, string fileName, string newFileName, CancellationToken? cancellationToken = null, bool forceAsync = true, int? ownerType = null );

		Task<bool> DeleteFileAsync( string category, string fileName, CancellationToken? cancellationToken = null, bool forceAsync = true, int? ownerType = null );
	}
}
