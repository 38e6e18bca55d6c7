using System;

namespace Ellevo.Connectivity.AvalancheClient.FileStore
{
	/// <summary>
	/// A stored file and its latest (or read) revision.
	/// </summary>
	public class StoredFileInfo : StoredFileRevisionInfo
	{
		public StoredFileInfo( string category, string fileName, int revision, int? parentRevision, DateTime modified, string modifiedBy )
			: base( revision, parentRevision, modified, modifiedBy )
		{
			Category = category;
			FileName = fileName;
		}

		public string Category { get; }

		public string FileName { get; }
	}
}
