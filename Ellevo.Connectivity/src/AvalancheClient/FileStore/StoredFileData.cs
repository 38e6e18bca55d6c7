namespace Ellevo.Connectivity.AvalancheClient.FileStore
{
	/// <summary>
	/// The content of a stored file (a string, or an XElement for XML content) and its metadata.
	/// </summary>
	public class StoredFileData
	{
		public StoredFileData( StoredFileInfo info, StoredFileContentType contentType, object data )
		{
			Info = info;
			ContentType = contentType;
			Data = data;
		}

		public StoredFileInfo Info { get; }

		public StoredFileContentType ContentType { get; }

		public object Data { get; }
	}
}
