using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Ellevo.Connectivity.AvalancheClient.Structured;
using QuadeRex;
using QuadeRex.Authentication;
using QuadeRex.Diagnostics;

namespace Ellevo.Connectivity.AvalancheClient.FileStore
{
	/// <summary>
	/// An implementation of the Simple File Store service that exchanges XML data with the Avalanche Service. Please note that this service is not the
	/// <i>actual</i> File Store service as it does not use its own distincy wire protocol. Instead, this implementation uses Avalanche Service's Structured
	/// API to connect to that service.
	/// </summary>
	/// <seealso cref="System.IDisposable" />
	/// <seealso cref="Ellevo.Connectivity.AvalancheClient.FileStore.IFileStoreServiceAsync" />
	public class FileStoreService : IDisposable, IFileStoreServiceAsync
	{
		/// <summary>
		/// Content compression threshold, beyond which <see cref="FileStoreService.WriteFileAsync(string, string, string, int?, CancellationToken?, bool, int?)"/> uses
		/// Avalanche content compression.
		/// </summary>
		private const int __contentCompressionThresholdLength = 1024;
		
		private static readonly HttpSettings __httpSettings = HttpSettings.Load();
		private static readonly ProxyOverrides __proxyOverrides = ProxyOverrides.Load();
		
		private AuthData _credentials;
		private readonly bool _readOnly;
		private bool _disposed;

		/// <summary>
		/// The Avalanche Client connector bound to this instance.
		/// </summary>
		private readonly AvalancheStructuredClientConnector _connector;

		/// <summary>
		/// The callback used to obtain refreshed credentials.
		/// </summary>
		public RefreshCredentialsCallback RefreshCredentials;

		/// <summary>
		/// Initializes a new instance of the <see cref="FileStoreService"/> class.
		/// </summary>
		/// <param name="connector">The Avalanche Client connector that will be used to manage connections with authenticated Avalanche API sessions.</param>
		/// <param name="username">The username.</param>
		/// <param name="password">The password.</param>
		/// <param name="readOnly">If set to <c>true</c>, requests blocked from updating any state.</param>
		/// <exception cref="ArgumentNullException"><paramref name="connector" /> is <see langword="null" />.</exception>
		/// <exception cref="ArgumentNullException"><paramref name="username" /> is <see langword="null" />.</exception>
		/// <exception cref="ArgumentNullException"><paramref name="password" /> is <see langword="null" />.</exception>
		[Obsolete( "This constructor is insecure. Use overloads that accept SecureCredentials instead." )]
		public FileStoreService( AvalancheStructuredClientConnector connector, string username, string password, bool readOnly = false )
			: this( connector, null, SecureCredentials.TryMake( username, password ), readOnly )
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="FileStoreService"/> class.
		/// </summary>
		/// <param name="connector">The Avalanche Client connector that will be used to manage connections with authenticated Avalanche API sessions.</param>
		/// <param name="authdata">Authentication data.</param>
		/// <param name="readOnly">If set to <c>true</c>, requests blocked from updating any state.</param>
		/// <exception cref="ArgumentNullException"><paramref name="connector" /> is <see langword="null" />.</exception>
		/// <exception cref="ArgumentNullException"><paramref name="authdata" /> is <see langword="null" />.</exception>
		public FileStoreService( AvalancheStructuredClientConnector connector, AuthData authdata, bool readOnly = false )
			: this( connector, null, authdata?.Copy(), readOnly )
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="FileStoreService"/> class.
		/// </summary>
		/// <param name="connector">The Avalanche Client connector that will be used to manage connections with authenticated Avalanche API sessions.</param>
		/// <param name="userAgentString">The user agent string describes libraries, frameworks or tools used to send Avalanche API requests.</param>
		/// <param name="authdata">Authentication data.</param>
		/// <param name="readOnly">If set to <c>true</c>, requests blocked from updating any state.</param>
		/// <exception cref="ArgumentNullException"><paramref name="connector" /> is <see langword="null" />.</exception>
		/// <exception cref="ArgumentNullException"><paramref name="authdata" /> is <see langword="null" />.</exception>
		private FileStoreService( AvalancheStructuredClientConnector connector, string userAgentString, AuthData authdata, bool readOnly )
		{
			ExceptionHelpers.ThrowIfNull( connector, nameof( connector ), "Invalid Avalanche Client Connector for Simple File Store service." );
			ExceptionHelpers.ThrowIfNull( authdata, nameof( authdata ), "Invalid credentials for Simple File Store service." );

			_connector = connector;

			_credentials = authdata;
			UserAgentString = userAgentString;

			Username = IdentityClaims.ExtractUsername( _credentials );

			_readOnly = readOnly;
		}

		/// <summary>
		/// Finalizes an instance of the <see cref="FileStoreService"/> class.
		/// </summary>
		~FileStoreService()
		{
			Dispose( false );
		}

		/// <summary>
		/// Returns the username of the current user.
		/// </summary>
		public string Username { get; private set; }

		/// <summary>
		/// Gets or sets the username of a user to impersonate
		/// </summary>
		public string ImpersonatedUser { get; set; }

		/// <summary>
		/// Gets or sets the user agent string describes libraries, frameworks or tools used to send Avalanche API requests.
		/// </summary>
		public string UserAgentString { get; set; }

		/// <summary>
		/// Gets the global HTTP user agent string override.
		/// </summary>
		public static string UserAgentStringOverride => __httpSettings?.UserAgent;

		/// <summary>
		/// Gets the global proxy override.
		/// </summary>
		public static WebProxy ProxyOverride
		{
			get
			{
				var current = __proxyOverrides;
				if ( current != null )
				{
					var uri = current.Uri;
					var proxy = new WebProxy( uri );

					if ( !string.IsNullOrEmpty( current.Username ) )
					{
						proxy.Credentials = new NetworkCredential( current.Username, current.Password );
					}
					else
					{
						proxy.Credentials = CredentialCache.DefaultCredentials;
					}

					return proxy;
				}

				return null;
			}
		}

		/// <summary>
		/// Gets or sets the credentials (authenticated data) that will be applied to requests through this service. You can change this value to change authentication context for a current service object.
		/// </summary>
		/// <value>
		/// Authentication data.
		/// </value>
		public AuthData Credentials
		{
			get => _credentials;
			set
			{
				if ( !ReferenceEquals( value, _credentials ) )
				{
					_credentials?.Dispose();
					_credentials = value;
				}
			}
		}

		/// <summary>
		/// Gets the underlying connection for this instance. The connection object belongs to the docile connector that produced this instance.
		/// </summary>
		/// <returns>
		/// A service connection.
		/// </returns>
		public IAvalancheConnection GetConnection()
		{
			if ( _credentials != null )
			{
				return new AvalancheConnection( _connector.ServerAddresses.ToArray(), Credentials, null, 10, _connector.Environment, _connector.ConnectionSemaphore );
			}

			return null;
		}

		internal AuthData ProvideCredentials()
		{
			return Credentials.Copy();
		}

		internal async Task<AuthData> OnRefreshCredentials()
		{
			if ( RefreshCredentials != null )
			{
				Credentials = await RefreshCredentials();
				return Credentials.Copy();
			}
			return null;
		}

		internal string ProvideUserAgentString()
		{
			return UserAgentStringOverride ?? UserAgentString;
		}

		internal WebProxy GetProxyOverride()
		{
			var proxy = ProxyOverride;
			if ( proxy != null )
			{
				TraceExt.TraceInfo( nameof( FileStoreService ), $"HTTP proxy is overriden, will use overriding proxy {proxy.Address}" );
				return proxy;
			}

			return null;
		}

		/// <summary>
		/// Updates the password by replacing it with a new value.
		/// </summary>
		/// <remarks>
		/// This method has no effect if the client was configured with token-based authentication.
		/// </remarks>
		/// <param name="password">The new password value.</param>
		[Obsolete( "This method is insecure. Use overload that accepts SecureString instead." )]
		public void UpdatePassword( string password )
		{
			var sc = Credentials as SecureCredentials;
			if ( sc != null )
			{
				Credentials = sc.ReplacePassword( password ?? throw new ArgumentNullException( nameof( password ) ) );
			}
		}

		/// <summary>
		/// Updates the password by replacing it with a new value.
		/// </summary>
		/// <remarks>
		/// This method has no effect if the client was configured with token-based authentication.
		/// </remarks>
		/// <param name="securePassword">The new password value.</param>
		public void UpdatePassword( SecureString securePassword )
		{
			var sc = Credentials as SecureCredentials;
			if ( sc != null )
			{
				Credentials = sc.ReplacePassword( securePassword ?? throw new ArgumentNullException( nameof( securePassword ) ) );
			}
		}

		/// <summary>
		/// Asynchronously lists files in a category and returns its results.
		/// </summary>
		/// <param name="category">The target category.</param>
		/// <param name="cancellationToken">Optional cancellation token that can be used to cancel the lengthy request. cancellation results in an OperationCanceled exception.</param>
		/// <param name="forceAsync">Ensures that this task will run asynchronously. You can set this backwards if you have a prior awaitable operation that you don't want to run synchronously.</param>
		/// <param name="ownerType">The file owner type (single-user or shared).</param>
		/// <returns>
		/// A list of files, one <see cref="StoredFileInfo"/> per item.
		/// </returns>
		public async Task<StoredFileInfo[]> ListFilesAsync( string category, CancellationToken? cancellationToken = null, bool forceAsync = true, int? ownerType = null )
		{
			ThrowIfDisposed();

			if ( forceAsync )
			{
				await TaskEx.Yield();
			}

			var request = new ListFilesRequest( this, _connector, category, ownerType );
			var result = await TrapSendRequestAsync( request, cancellationToken );
			return ListFilesRequest.ProcessResponse( result );
		}

		public async Task<StoredFileRevisionInfo[]> ListRevisionsAsync( string category, string fileName, CancellationToken? cancellationToken = null, bool forceAsync = true, int? ownerType = null )
		{
			ThrowIfDisposed();
			if ( forceAsync )
			{
				await TaskEx.Yield();
			}

			var request = new ListRevisionsRequest( this, _connector, category, fileName, ownerType );
			var result = await TrapSendRequestAsync( request, cancellationToken );
			return ListRevisionsRequest.ProcessResponse( result );
		}

		/// <summary>
		/// Asynchronously reads a file and returns its revision metadata and its text content.
		/// </summary>
		/// <param name="category">The target category.</param>
		/// <param name="fileName">The target file in the category.</param>
		/// <param name="revision">The revision number to read from. Defaults to -1, which denotes latest revision. Specify a value greater than 0 for a historical revision.</param>
		/// <param name="serverSideContentDecompression">If set to <c>true</c>, server must decompress the compressed file contents before sending it back.</param>
		/// <param name="cancellationToken">Optional cancellation token that can be used to cancel the lengthy request. cancellation results in an OperationCanceled exception.</param>
		/// <param name="forceAsync">Ensures that this task will run asynchronously. You can set this backwards if you have a prior awaitable operation that you don't want to run synchronously.</param>
		/// <param name="ownerType">The file owner type (single-user or shared).</param>
		/// <returns>
		/// The content and the metadata of a stored file.
		/// </returns>
		/// <exception cref="System.ArgumentException">Invalid <paramref name="category"/>, empty string when a non-default pipeline name is specified, contains URL-unsafe characters.</exception>
		public async Task<StoredFileData> ReadFileAsync( string category, string fileName, int revision = -1, bool serverSideContentDecompression = false, CancellationToken? cancellationToken = null, bool forceAsync = true, int? ownerType = null )
		{
			ThrowIfDisposed();

			if ( forceAsync )
			{
				await TaskEx.Yield();
			}

			var request = new ReadFileRequest( this, _connector, category, fileName, ownerType, revision, serverSideContentDecompression );
			var result = await TrapSendRequestAsync( request, cancellationToken );
			return ReadFileRequest.ProcessResponse( result, serverSideContentDecompression );
		}

		/// <summary>
		/// Asynchronously writes XML content to a file and returns its metadata.
		/// </summary>
		/// <param name="category">The target category.</param>
		/// <param name="fileName">The target file in the category.</param>
		/// <param name="content">The XML content to write. A copy of it is sent.</param>
		/// <param name="parentRevision">The parent revision ancestry. Defaults to null, which denotes that this is the first revision.</param>
		/// <param name="cancellationToken">Optional cancellation token that can be used to cancel the lengthy request. cancellation results in an OperationCanceled exception.</param>
		/// <param name="forceAsync">Ensures that this task will run asynchronously.</param>
		/// <param name="ownerType">The file owner type (single-user or shared).</param>
		/// <returns>
		/// A stored file and its metadata.
		/// </returns>
		public async Task<StoredFileData> WriteFileAsync( string category, string fileName, XElement content, int? parentRevision = null, CancellationToken? cancellationToken = null, bool forceAsync = true, int? ownerType = null )
		{
			ThrowIfReadOnly();
			ThrowIfDisposed();

			if ( forceAsync )
			{
				await TaskEx.Yield();
			}

			var contentCopy = new XElement( content );
			var request = new WriteFileRequest( this, _connector, category, fileName, contentCopy, ownerType, parentRevision );
			var result = await TrapSendRequestAsync( request, cancellationToken );
			return request.ProcessResponse( result );
		}

		/// <summary>
		/// Asynchronously writes a file and returns its metadata.
		/// </summary>
		/// <param name="category">The target category.</param>
		/// <param name="fileName">The target file in the category.</param>
		/// <param name="content">The content to write.</param>
		/// <param name="parentRevision">The parent revision ancestry. Defaults to null, which denotes that this is the first revision. Specify the known revision number of the latest or historical version of this file to push revisions or to create branches.</param>
		/// <param name="cancellationToken">Optional cancellation token that can be used to cancel the lengthy request. cancellation results in an OperationCanceled exception.</param>
		/// <param name="forceAsync">Ensures that this task will run asynchronously. You can set this backwards if you have a prior awaitable operation that you don't want to run synchronously.</param>
		/// <param name="ownerType">The file owner type (single-user or shared).</param>
		/// <returns>
		/// A stored file and its metadata.
		/// </returns>
		/// <exception cref="System.ArgumentException">Invalid <paramref name="category"/>, empty string when a non-default pipeline name is specified, contains URL-unsafe characters.</exception>
		/// <exception cref="System.OperationCanceledException"><paramref name="cancellationToken"/> caused operation to cancel.</exception>
		public async Task<StoredFileData> WriteFileAsync( string category, string fileName, string content, int? parentRevision = null, CancellationToken? cancellationToken = null, bool forceAsync = true, int? ownerType = null )
		{
			ThrowIfReadOnly();
			ThrowIfDisposed();

			if ( forceAsync )
			{
				await TaskEx.Yield();
			}

			var useCompression = !string.IsNullOrEmpty( content ) && content.Length >= __contentCompressionThresholdLength;
			var request = new WriteFileRequest( this, _connector, category, fileName, content, ownerType, parentRevision, useCompression );
			var result = await TrapSendRequestAsync( request, cancellationToken );
			return request.ProcessResponse( result );
		}

		/// <summary>
		/// Asynchronously renames a file and returns a value indicating whether that operation succeeded or failed.
		/// </summary>
		/// <param name="category">The target category.</param>
		/// <param name="fileName">The target file in the category.</param>
		/// <param name="newFileName">The new file name.</param>
		/// <param name="cancellationToken">Optional cancellation token that can be used to cancel the lengthy request. cancellation results in an OperationCanceled exception.</param>
		/// <param name="forceAsync">Ensures that this task will run asynchronously. You can set this backwards if you have a prior awaitable operation that you don't want to run synchronously.</param>
		/// <param name="ownerType">The file owner type (single-user or shared).</param>
		/// <returns>
		/// A stored file and its metadata.
		/// </returns>
		/// <exception cref="System.ArgumentException">Invalid <paramref name="category"/>, contains URL-unsafe characters, or <paramref name="newFileName"/> is a null or empty string.</exception>
		/// <exception cref="System.OperationCanceledException"><paramref name="cancellationToken"/> caused operation to cancel.</exception>
		public async Task<bool> RenameFileAsync( string category, string fileName, string newFileName, CancellationToken? cancellationToken = null, bool forceAsync = true, int? ownerType = null )
		{
			ThrowIfReadOnly();
			ThrowIfDisposed();

			if ( forceAsync )
			{
				await TaskEx.Yield();
			}

			var request = new RenameFileRequest( this, _connector, category, fileName, newFileName, ownerType );
			var result = await TrapSendRequestAsync( request, cancellationToken );
			return RenameFileRequest.ProcessResponse( result );
		}

		/// <summary>
		/// Asynchronously deletes a file and returns a value indicating whether that operation succeeded or failed.
		/// </summary>
		/// <param name="category">The target category.</param>
		/// <param name="fileName">The target file in the category.</param>
		/// <param name="cancellationToken">Optional cancellation token that can be used to cancel the lengthy request. cancellation results in an OperationCanceled exception.</param>
		/// <param name="forceAsync">Ensures that this task will run asynchronously. You can set this backwards if you have a prior awaitable operation that you don't want to run synchronously.</param>
		/// <param name="ownerType">The file owner type (single-user or shared).</param>
		/// <returns>
		/// A stored file and its metadata.
		/// </returns>
		/// <exception cref="System.ArgumentException">Invalid <paramref name="category"/> or contains URL-unsafe characters.</exception>
		/// <exception cref="System.OperationCanceledException"><paramref name="cancellationToken"/> caused operation to cancel.</exception>
		public async Task<bool> DeleteFileAsync( string category, string fileName, CancellationToken? cancellationToken = null, bool forceAsync = true, int? ownerType = null )
		{
			ThrowIfReadOnly();
			ThrowIfDisposed();

			if ( forceAsync )
			{
				await TaskEx.Yield();
			}

			var request = new DeleteFileRequest( this, _connector, category, fileName, ownerType );
			var result = await TrapSendRequestAsync( request, cancellationToken );
			return DeleteFileRequest.ProcessResponse( result );
		}

		/// <summary>
		/// Disposes this instance.
		/// </summary>
		/// <param name="disposing">If set to <c>true</c>, managed resources are released.</param>
		protected virtual void Dispose( bool disposing )
		{
			if ( disposing && !_disposed )
			{
				_disposed = true;

				// this disposes the current credentials
				Credentials = null;
			}
		}

		/// <summary>
		/// Disposes this instance.
		/// </summary>
		public void Dispose()
		{
			Dispose( true );
			GC.SuppressFinalize( this );
		}

		private static async Task<AvalancheStructuredResponse> TrapSendRequestAsync( FileStoreServiceRequest request, CancellationToken? cancellationToken = null )
		{
			try
			{
				return await request.SendRequestAsync( cancellationToken: cancellationToken );
			}
			catch ( OperationCanceledException )
			{
				throw;
			}
			catch ( AvalancheStructuredResponseException sre )
			{
				if ( sre.Status == AvalancheStructuredResponseStatus.Cancelled )
				{
					if ( cancellationToken.HasValue )
					{
						ExceptionHelpers.ThrowOperationCanceled( "Avalanche request cancelled", sre, cancellationToken.Value );
					}
					else
					{
						ExceptionHelpers.ThrowOperationCanceled( "Avalanche request cancelled", sre );
					}
				}

				throw;
			}
		}

		public void SetupCompatibleRequest( HttpWebRequest request, bool acceptCompressedData = false, int? responseTimeout = null, int? readTimeout = null )
		{
			var uaString = ProvideUserAgentString();
			if ( uaString != null )
			{
				request.UserAgent = uaString;
			}

			var proxyOverride = GetProxyOverride() ?? AvalancheStructuredRequest.GetDefaultProxy( request.RequestUri );
			if ( proxyOverride != null )
			{
				request.Proxy = proxyOverride;
			}

			if ( responseTimeout != null )
			{
				request.Timeout = responseTimeout.Value;
			}

			if ( readTimeout != null )
			{
				request.ReadWriteTimeout = readTimeout.Value;
			}

			if ( acceptCompressedData )
			{
				// v2.0.24: enable support for compressed content responses
				request.Headers.Add( HttpRequestHeader.AcceptEncoding, "gzip,deflate" );
			}

			request.Method = "GET";         // GET by default
		}

		private void ThrowIfReadOnly()
		{
			if ( _readOnly )
				ExceptionHelpers.ThrowInvalidOperation( "Cannot use mutable Avalanche queries in read-only mode." );
		}

		private void ThrowIfDisposed()
		{
			if ( _disposed )
				ExceptionHelpers.ThrowObjectDisposed( nameof( FileStoreService ) );
		}

		/// <summary>
		/// Creates a clone of this instance.
		/// </summary>
		/// <returns>
		/// A clone of this instance that exists separately from the original. State updates to this clone have no effect on the original instance.
		/// </returns>
		public FileStoreService Clone()
		{
			return new FileStoreService( _connector, UserAgentString, Credentials?.Copy(), this._readOnly );
		}
	}
}
