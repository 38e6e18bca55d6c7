/*
 * Builds the ReadFile command for one file and revision, carrying a decompression flag, and parses
 * the first row of the response's second entry as StoredFileData.
 */
using System;
using Ellevo.Connectivity.AvalancheClient.Structured;

namespace Ellevo.Connectivity.AvalancheClient.FileStore
{
	internal class ReadFileRequest : FileStoreServiceRequest
	{
		public override string RequestName => "ReadFile";

		public ReadFileRequest( FileStoreService parentService, AvalancheStructuredClientConnector connector, string category, string fileName, int? ownerType, int revision = -1, bool serverContentDecompression = false )
			: base( parentService, connector )
		{
			if ( category == null )
			{
				throw new ArgumentNullException( CategoryParameter );
			}

			if ( string.IsNullOrEmpty( fileName ) )
			{
				throw new ArgumentException( "Invalid file name. Must be a non-empty string.", FileNameParameter );
			}

			// -1 is the default and selects the latest revision. Values of 0 and above pass
			// through unchanged, so -2 throws while 0 is sent as "0".
			if ( revision < -1 )
			{
				throw new ArgumentOutOfRangeException( nameof( revision ), "Invalid revision number. Must be -1 or greater." );
			}

			if ( ownerType != null && ownerType < 0 )
			{
				throw new ArgumentException( "Owner type cannot be less than 0.", OwnerTypeParameter );
			}

			Command = "ReadFile";
			Add( CategoryParameter, category );
			Add( FileNameParameter, fileName );
			Add( RevisionParameter, revision.ToString() );
			// The flag is sent as "1" or "0" under the compression key. FileStoreService passes
			// the same value to ProcessResponse, which hands it on to the parser.
			Add( ServerContentCompressionParameter, serverContentDecompression ? "1" : "0" );

			if ( ownerType != null )
			{
				Add( OwnerTypeParameter, ownerType.ToString() );
			}
		}

		public static StoredFileData ProcessResponse( AvalancheStructuredResponse result, bool serverSideContentDecompression, bool throwOnError = true )
		{
			// A good status is not enough on its own. A missing or empty second entry falls
			// through to the throw, or to null with throwOnError off. Only the first row is
			// parsed.
			if ( ResponseHelpers.ParseResponseStatus( result, throwOnError ) && result.Count > 1 )
			{
				var rs = result[ 1 ];
				if ( rs.Count > 0 )
				{
					return ResponseHelpers.ParseFileData( rs[ 0 ], true, serverSideContentDecompression, throwOnError );
				}
			}

			if ( throwOnError )
				throw new FileStoreServiceException( "Invalid response from File Store server." );

			return null;
		}
	}
}
