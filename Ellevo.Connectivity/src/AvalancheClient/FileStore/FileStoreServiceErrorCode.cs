namespace Ellevo.Connectivity.AvalancheClient.FileStore
{
	/// <summary>
	/// The server's error codes of <see cref="FileStoreServiceErrorMessageException.ErrorCode"/>.
	/// </summary>
	public static class FileStoreServiceErrorCode
	{
		/// <summary>
		/// The file was not found.
		/// </summary>
		public const int DataNotFoundDisk = 2;
	}
}
