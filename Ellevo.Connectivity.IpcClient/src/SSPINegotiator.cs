using System;
using System.Net;
using System.Net.Security;

namespace Ellevo.Connectivity.IpcClient
{
    /// <summary>
    /// The client side of an NTLM or Negotiate exchange with a proxy: each call takes the proxy's
    /// last token and gives the next one to send.
    /// </summary>
    internal sealed class SSPINegotiator : IDisposable
    {
        private readonly string _targetName;
        private readonly NetworkCredential _credential;
        private NegotiateAuthentication _authentication;

        public SSPINegotiator(string targetName, NetworkCredential credential)
        {
            _targetName = targetName;
            _credential = credential;
        }

        public void InitializeClient(out byte[] sending, byte[] received, out bool isCompleted, string scheme)
        {
            if (_authentication == null)
            {
                _authentication = new NegotiateAuthentication(new NegotiateAuthenticationClientOptions
                {
                    Package = string.Equals(scheme, "ntlm", StringComparison.OrdinalIgnoreCase) ? "NTLM" : "Negotiate",
                    Credential = _credential ?? CredentialCache.DefaultNetworkCredentials,
                    TargetName = _targetName
                });
            }

            sending = _authentication.GetOutgoingBlob(received, out var status);

            if (status != NegotiateAuthenticationStatusCode.Completed && status != NegotiateAuthenticationStatusCode.ContinueNeeded)
                throw new InvalidOperationException($"{scheme} authentication with the proxy failed: {status}.");

            isCompleted = status == NegotiateAuthenticationStatusCode.Completed;
            sending = sending ?? Array.Empty<byte>();
        }

        public void Dispose() => _authentication?.Dispose();
    }
}
