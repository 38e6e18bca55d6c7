/*
 * Builds the ListFiles command for one category, with an optional owner type, and turns the second
 * entry of the response into StoredFileInfo items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ellevo.Connectivity.AvalancheClient.Structured;
using QuadeRex;
using QuadeRex.Collections;

namespace Ellevo.Connectivity.AvalancheClient.FileStore
{
	internal class ListFilesRequest : FileStoreServiceRequest
	{
		public override string RequestName => "ListFiles";

		public ListFilesRequest( FileStoreService parentService, AvalancheStructuredClientConnector connector, string category, int? ownerType )
			: base( parentService, connector )
		{
			// Only null is rejected, so an empty category is sent as is. An owner type of 0 is
			// accepted, but negative values throw.
			if ( category == null )
			{
				throw new ArgumentNullException( CategoryParameter );
			}

			if ( ownerType != null && ownerType < 0 )
			{
				throw new ArgumentException( "Owner type cannot be less than 0.", OwnerTypeParameter );
			}

			Command = "ListFiles";
			Add( CategoryParameter, category );
			if ( ownerType != null )
			{
				Add( OwnerTypeParameter, ownerType.ToString() );
			}
		}

		public static StoredFileInfo[] ProcessResponse( AvalancheStructuredResponse result, bool throwOnError = true )
		{
			if ( ResponseHelpers.ParseResponseStatus( result, throwOnError ) )
			{
				// A response with no second entry means no files and yields a shared empty array.
				// Rows the parser returns null for are dropped, so three rows with one unparsable
				// give two items. With throwOnError off, a failed status yields null.
				if ( result.Count > 1 )
				{
					var rs = result[1];
					var ret = new List<StoredFileInfo>( rs.Count );
					for ( var i = 0; i < rs.Count; i++ )
					{
						var item = ResponseHelpers.ParseFileInfo( rs[i], true, throwOnError );
						if ( item != null )
						{
							ret.Add( item );
						}
					}
					return ret.ToArray();
				}
				else
				{
					return EmptyArray<StoredFileInfo>.Instance;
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
