/*
 * Base for every File Store request sent through the Structured API. Subclasses set the command
 * and parameters. The hooks here forward to the owning FileStoreService, so credentials, refreshed
 * credentials, user agent, impersonated user and proxy are read from that service each time the
 * request asks for them, not fixed when the request is built.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Ellevo.Connectivity.AvalancheClient.Structured;
using QuadeRex.Authentication;

namespace Ellevo.Connectivity.AvalancheClient.FileStore
{
	/// <summary>
	/// An abstract File Store service request that is sent to a service system in turn.
	/// </summary>
	internal abstract class FileStoreServiceRequest : AvalancheStructuredRequest
	{
		public abstract string RequestName { get; }

		private readonly FileStoreService _parentService;

		/// <summary>
		/// Parameter keys that subclasses pass to Add, so every request names the same field the
		/// same way.
		/// </summary>
		public const string CategoryParameter = "category";
		public const string FileNameParameter = "fileName";
		public const string OwnerTypeParameter = "ownerType";
		public const string NewFileNameParameter = "newFileName";
		public const string RevisionParameter = "rev";
		public const string ParentRevisionParameter = "parentRev";
		public const string ServerContentCompressionParameter = "compression";

		protected FileStoreServiceRequest( FileStoreService parentService, AvalancheStructuredClientConnector connector )
			: base( connector )
		{
			_parentService = parentService;
		}

		protected override AuthData ProvideCredentialsOverride()
		{
			return _parentService.ProvideCredentials();
		}

		/// <summary>
		/// Replaces the service's credentials with the callback result and returns a copy of them.
		/// Returns null when no callback is set.
		/// </summary>
		protected override Task<AuthData> RefreshCredentials()
		{
			return _parentService.OnRefreshCredentials();
		}

		protected override string ProvideUserAgentStringOverride()
		{
			return _parentService.ProvideUserAgentString();
		}

		protected override string ImpersonatedAs()
		{
			return _parentService.ImpersonatedUser;
		}

		protected override WebProxy ProvideProxyOverride( Uri requestUri )
		{
			return _parentService.GetProxyOverride() ?? base.ProvideProxyOverride( requestUri );
		}
	}
}
