using System;
using Ellevo.Connectivity.AvalancheClient.Structured;

namespace Ellevo.Connectivity.AvalancheClient.FileStore
{
	internal class DeleteFileRequest : FileStoreServiceRequest
	{
		public override string RequestName => "DeleteFile";

		public DeleteFileRequest( FileStoreService parentService, AvalancheStructuredClientConnector connector, string category, string fileName, int? ownerType )
			: base( parentService, connector )
		{
			if ( category == null )
			{
				throw new ArgumentNullException( CategoryParameter );
			}

			Command = "DeleteFile";
			Add( CategoryParameter, category );
			Add( FileNameParameter, fileName );
			if ( ownerType != null )
			{
				Add( OwnerTypeParameter, ownerType.ToString() );
			}
		}

		public static bool ProcessResponse( AvalancheStructuredResponse result, bool throwOnError = true )
		{
			return ResponseHelpers.ParseResponseStatus( result, throwOnError );
		}
	}
}
