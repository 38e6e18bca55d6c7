using System;
using Ellevo.Connectivity.AvalancheClient.Structured;

namespace Ellevo.Connectivity.AvalancheClient.FileStore
{
	internal class RenameFileRequest : FileStoreServiceRequest
	{
		public override string RequestName => "RenameFile";

		public RenameFileRequest( FileStoreService parentService, AvalancheStructuredClientConnector connector, string category, string fileName, string newFileName, int? ownerType )
			: base( parentService, connector )
		{
			if ( category == null )
			{
				throw new ArgumentNullException( CategoryParameter );
			}

			if ( string.IsNullOrEmpty( newFileName ) )
			{
				throw new ArgumentException( "Invalid file name. Must be a non-empty string.", NewFileNameParameter );
			}

			Command = "RenameFile";
			Add( CategoryParameter, category );
			Add( FileNameParameter, fileName );
			Add( NewFileNameParameter, newFileName );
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
