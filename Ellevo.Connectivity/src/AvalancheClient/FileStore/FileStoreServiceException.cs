using System;
using System.Runtime.Serialization;

namespace Ellevo.Connectivity.AvalancheClient.FileStore
{
	/// <summary>
	/// Base exception for all exceptions related to <see cref="FileStoreService"/>.
	/// </summary>
	[Serializable]
	public class FileStoreServiceException : ApplicationException
	{
		public FileStoreServiceException( string message )
			: base( message )
		{
		}

		public FileStoreServiceException( string message, Exception innerException )
			: base( message, innerException )
		{
		}

		protected FileStoreServiceException( SerializationInfo serializationInfo, StreamingContext streamingContext )
			: base( serializationInfo, streamingContext )
		{
		}
	}

	/// <summary>
	/// An exception other Avalanche Client-generated exceptions that contains a specific server-side error message and code for failed requests.
	/// </summary>
	[Serializable]
	public class FileStoreServiceErrorMessageException : FileStoreServiceException
	{
		/// <summary>
		/// Gets the error code of this exception.
		/// </summary>
		public int ErrorCode { get; }

		public FileStoreServiceErrorMessageException( int errorCode, string message )
			: base( message )
		{
			ErrorCode = errorCode;
		}

		protected FileStoreServiceErrorMessageException( SerializationInfo serializationInfo, StreamingContext streamingContext )
			: base( serializationInfo, streamingContext )
		{
			ErrorCode = serializationInfo.GetInt32( nameof( ErrorCode ) );
		}

		public override void GetObjectData( SerializationInfo info, StreamingContext context )
		{
			base.GetObjectData( info, context );
			info.AddValue( nameof( ErrorCode ), ErrorCode );
		}
	}
}
