namespace Ellevo.Connectivity.AvalancheClient.FileStore
{
	public enum StoredFileContentType
	{
		Text,
		Xml
	}
}
