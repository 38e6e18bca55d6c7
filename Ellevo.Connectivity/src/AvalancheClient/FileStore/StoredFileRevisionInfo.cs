using System;

namespace Ellevo.Connectivity.AvalancheClient.FileStore
{
	/// <summary>
	/// One revision of a stored file: the revision it was written over, who wrote it and when.
	/// </summary>
	public class StoredFileRevisionInfo
	{
		public StoredFileRevisionInfo( int revision, int? parentRevision, DateTime modified, string modifiedBy )
		{
			Revision = revision;
			ParentRevision = parentRevision;
			Modified = modified;
			ModifiedBy = modifiedBy;
		}

		public int Revision { get; }

		public int? ParentRevision { get; }

		public DateTime Modified { get; }

		public string ModifiedBy { get; }
	}
}
