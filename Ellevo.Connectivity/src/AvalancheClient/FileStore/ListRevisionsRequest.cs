/*
 * Builds the ListRevisions command for one file in a category, with an optional owner type, and
 * turns the second entry of the response into StoredFileRevisionInfo items, kept in the order they
 * arrive.
 */
using System;
using System.Collections.Generic;
using Ellevo.Connectivity.AvalancheClient.Structured;
using QuadeRex;
using QuadeRex.Collections;

namespace Ellevo.Connectivity.AvalancheClient.FileStore
{
	internal class ListRevisionsRequest : FileStoreServiceRequest
	{
		public override string RequestName => "ListRevisions";

		public ListRevisionsRequest( FileStoreService parentService, AvalancheStructuredClientConnector connector, string category, string fileName, int? ownerType )
			: base( parentService, connector )
		{
			if ( category == null )
			{
				throw new ArgumentNullException( CategoryParameter );
			}

			// Unlike the category, which only has to be non-null, the file name must be non-empty.
			// The owner type must be null or at least 0.
			if ( string.IsNullOrEmpty( fileName ) )
			{
				throw new ArgumentException( "Invalid file name. Must be a non-empty string.", FileNameParameter );
			}

			if ( ownerType != null && ownerType < 0 )
			{
				throw new ArgumentException( "Owner type cannot be less than 0.", OwnerTypeParameter );
			}

			Command = "ListRevisions";
			Add( CategoryParameter, category );
			Add( FileNameParameter, fileName );
			if ( ownerType != null )
			{
				Add( OwnerTypeParameter, ownerType.ToString() );
			}
		}

		public static StoredFileRevisionInfo[] ProcessResponse( AvalancheStructuredResponse result, bool throwOnError = true )
		{
			if ( ResponseHelpers.ParseResponseStatus( result, throwOnError ) )
			{
				// A missing second entry gives a shared empty array rather than null. Rows the
				// parser returns null for are skipped, so the array can be shorter than the row
				// count. Null comes back only when the status check fails with throwOnError off.
				if ( result.Count > 1 )
				{
					var rs = result[ 1 ];
					var ret = new List<StoredFileRevisionInfo>( rs.Count );
					for ( var i = 0; i < rs.Count; i++ )
					{
						var item = ResponseHelpers.ParseFileRevisionInfo( rs[ i ], true, throwOnError );
						if ( item != null )
						{
							ret.Add( item );
						}
					}
					return ret.ToArray();
				}
				else
				{
					return EmptyArray<StoredFileRevisionInfo>.Instance;
				}
			}
			else if ( throwOnError )
			{
				throw new FileStoreServiceException( "Invalid response from File Store server." );
			}

			return null;
		}
	}
}
