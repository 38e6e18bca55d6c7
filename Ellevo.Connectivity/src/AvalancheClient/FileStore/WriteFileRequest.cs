using System;
using System.IO;
using System.Text;
using System.Xml.Linq;
using Ellevo.Connectivity.AvalancheClient.Structured;

namespace Ellevo.Connectivity.AvalancheClient.FileStore
{
	internal class WriteFileRequest : FileStoreServiceRequest
	{
		private readonly string _category;
		private readonly string _fileName;
		private readonly object _content;
		private readonly byte[] _body;

		public override string RequestName => "WriteFile";

		public WriteFileRequest( FileStoreService parentService, AvalancheStructuredClientConnector connector, string category, string fileName, XElement content, int? ownerType, int? parentRevision )
			: this( parentService, connector, category, fileName, (object) content, content.ToString( SaveOptions.DisableFormatting ), "xml", ownerType, parentRevision, false )
		{
		}

		public WriteFileRequest( FileStoreService parentService, AvalancheStructuredClientConnector connector, string category, string fileName, string content, int? ownerType, int? parentRevision, bool useCompression = false )
			: this( parentService, connector, category, fileName, content, content ?? string.Empty, "text", ownerType, parentRevision, useCompression )
		{
		}

		private WriteFileRequest( FileStoreService parentService, AvalancheStructuredClientConnector connector, string category, string fileName, object content, string text, string contentType, int? ownerType, int? parentRevision, bool useCompression )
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

			_category = category;
			_fileName = fileName;
			_content = content;
			_body = useCompression ? ResponseHelpers.Compress( text ) : Encoding.UTF8.GetBytes( text );

			Command = "WriteFile";
			Add( CategoryParameter, category );
			Add( FileNameParameter, fileName );
			Add( ResponseHelpers.ContentTypeField, contentType );
			Add( ServerContentCompressionParameter, useCompression ? "1" : "0" );
			if ( parentRevision != null )
			{
				Add( ParentRevisionParameter, parentRevision.ToString() );
			}

			if ( ownerType != null )
			{
				Add( OwnerTypeParameter, ownerType.ToString() );
			}
		}

		protected override bool HasContent => true;

		protected override bool ProvideContentOverride( Stream outputStream )
		{
			outputStream.Write( _body, 0, _body.Length );
			return true;
		}

		public StoredFileData ProcessResponse( AvalancheStructuredResponse result, bool throwOnError = true )
		{
			if ( ResponseHelpers.ParseResponseStatus( result, throwOnError ) && result.Count > 1 && result[ 1 ].Count > 0 )
			{
				var revision = ResponseHelpers.ParseFileRevisionInfo( result[ 1 ][ 0 ], true, throwOnError );
				if ( revision != null )
				{
					var info = new StoredFileInfo( _category, _fileName, revision.Revision, revision.ParentRevision, revision.Modified, revision.ModifiedBy );
					return new StoredFileData( info, _content is XElement ? StoredFileContentType.Xml : StoredFileContentType.Text, _content );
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
