using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using QuadeRex.Authentication;

namespace Ellevo.Connectivity.AvalancheClient
{
    public interface IAvalancheConnection
    {
        IReadOnlyList<Uri> BaseUris { get; }

        void SetEnvironment(string environmentId);

        void SetImpersonatedLogin(string impersonatedlogin);

        void AddListener(AvalancheListener listener, SynchronizationContext context);

        void RemoveListener(AvalancheListener listener);

        void SetCredentials(string username, string password);

        void SetAuthData(AuthData authData);

        X SendBlocking<X>(string command,
            RequestFormat format,
            RequestMethod method,
            IEnumerable<QueryParameter> parameters,
            Func<Stream, int, X> parser,
            CancellationToken cancellationToken,
            string requestBody = null,
            string contentType = null,
            IEnumerable<AvalancheRequestTag> tags = null,
            bool requireAuthentication = true);

        Task<X> Send<X>(string command,
            RequestFormat format,
            RequestMethod method,
            IEnumerable<QueryParameter> parameters,
            Func<Stream, int, X> parser,
            CancellationToken cancellationToken,
            string requestBody = null,
            string contentType = null,
            IEnumerable<AvalancheRequestTag> tags = null,
            bool requireAuthentication = true,
            int? reqId = null);

        string[] GetRequestUrls(string command, RequestFormat format, IEnumerable<AvalancheRequestTag> tags, IEnumerable<QueryParameter> parameters);
    }
}
