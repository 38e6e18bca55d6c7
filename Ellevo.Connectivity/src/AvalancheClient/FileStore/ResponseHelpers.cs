using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Ellevo.Connectivity.AvalancheClient.Structured;

namespace Ellevo.Connectivity.AvalancheClient.FileStore
{
	/// <summary>
	/// Reads the File Store answers: a status row in the first result set, file rows in the second.
	/// </summary>
	internal static class ResponseHelpers
	{
		public const string ErrorCodeField = "errorCode";
		public const string ErrorMessageField = "errorMessage";
		public const string CategoryField = "category";
		public const string FileNameField = "fileName";
		public const string RevisionField = "rev";
		public const string ParentRevisionField = "parentRev";
		public const string ModifiedField = "modified";
		public const string UserField = "user";
		public const string ContentTypeField = "contentType";
		public const string CompressedField = "compressed";
		public const string ContentField = "content";

		public static bool ParseResponseStatus( AvalancheStructuredResponse result, bool throwOnError )
		{
			if ( result.Status != AvalancheStructuredResponseStatus.Success )
			{
				if ( throwOnError )
				{
					throw new FileStoreServiceException( result.Message ?? result.Status.ToString(), result.Exception );
				}
				return false;
			}

			if ( result.Count == 0 || result[ 0 ].Count == 0 )
			{
				return false;
			}

			var status = result[ 0 ][ 0 ];
			var code = GetField( status, ErrorCodeField );
			if ( code != null && code != "0" )
			{
				if ( throwOnError )
				{
					throw new FileStoreServiceErrorMessageException( int.Parse( code, CultureInfo.InvariantCulture ), GetField( status, ErrorMessageField ) );
				}
				return false;
			}

			return true;
		}

		public static StoredFileInfo ParseFileInfo( ResultRow row, bool strict, bool throwOnError )
		{
			var fileName = GetField( row, FileNameField );
			var revision = GetField( row, RevisionField );
			if ( string.IsNullOrEmpty( fileName ) || revision == null )
			{
				return Missing<StoredFileInfo>( strict && throwOnError, FileNameField );
			}

			return new StoredFileInfo(
				GetField( row, CategoryField ),
				fileName,
				int.Parse( revision, CultureInfo.InvariantCulture ),
				ParseRevision( GetField( row, ParentRevisionField ) ),
				ParseDate( GetField( row, ModifiedField ) ),
				GetField( row, UserField ) );
		}

		public static StoredFileRevisionInfo ParseFileRevisionInfo( ResultRow row, bool strict, bool throwOnError )
		{
			var revision = GetField( row, RevisionField );
			if ( revision == null )
			{
				return Missing<StoredFileRevisionInfo>( strict && throwOnError, RevisionField );
			}

			return new StoredFileRevisionInfo(
				int.Parse( revision, CultureInfo.InvariantCulture ),
				ParseRevision( GetField( row, ParentRevisionField ) ),
				ParseDate( GetField( row, ModifiedField ) ),
				GetField( row, UserField ) );
		}

		public static StoredFileData ParseFileData( ResultRow row, bool strict, bool serverSideContentDecompression, bool throwOnError )
		{
			var info = ParseFileInfo( row, strict, throwOnError );
			if ( info == null )
			{
				return null;
			}

			var content = GetField( row, ContentField ) ?? string.Empty;
			if ( !serverSideContentDecompression && GetField( row, CompressedField ) == "1" )
			{
				content = Decompress( content );
			}

			return GetField( row, ContentTypeField ) == "xml"
				? new StoredFileData( info, StoredFileContentType.Xml, XElement.Parse( content ) )
				: new StoredFileData( info, StoredFileContentType.Text, content );
		}

		public static byte[] Compress( string content )
		{
			using ( var output = new MemoryStream() )
			{
				using ( var gzip = new GZipStream( output, CompressionMode.Compress, true ) )
				{
					var bytes = Encoding.UTF8.GetBytes( content );
					gzip.Write( bytes, 0, bytes.Length );
				}
				return output.ToArray();
			}
		}

		private static string Decompress( string base64Content )
		{
			using ( var gzip = new GZipStream( new MemoryStream( Convert.FromBase64String( base64Content ) ), CompressionMode.Decompress ) )
			using ( var reader = new StreamReader( gzip, Encoding.UTF8 ) )
			{
				return reader.ReadToEnd();
			}
		}

		private static string GetField( ResultRow row, string name )
		{
			var field = row.FirstOrDefault( f => f == name );
			return field.Name == null ? null : field.Value;
		}

		private static int? ParseRevision( string value ) => string.IsNullOrEmpty( value ) ? (int?) null : int.Parse( value, CultureInfo.InvariantCulture );

		private static DateTime ParseDate( string value ) => string.IsNullOrEmpty( value ) ? DateTime.MinValue : DateTime.Parse( value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal );

		private static T Missing<T>( bool throwOnError, string field ) where T : class
		{
			if ( throwOnError )
			{
				throw new FileStoreServiceException( $"Invalid response from File Store server: missing '{field}'." );
			}
			return null;
		}
	}
}
