/*
 * Obsolete wrappers that change the credentials of a server connection, both rejecting a null
 * connection with ArgumentNullException and passing setAnonymous: true. The first builds
 * SecureCredentials from a plain username and password through TryMake, and the second forwards
 * ready-made credentials to SetAuthData.
 */
using System;

using QuadeRex.Authentication;

namespace Ellevo.Connectivity.IpcClient
{
    public static class AsyncServerConnectionExtensions
    {
        [Obsolete("This method is insecure. Use SetAuthData method instead.")]
        public static void SetNewCredentials(AsyncServerConnection connection, string username, string password)
        {
            (connection ?? throw new ArgumentNullException(nameof(connection))).SetAuthDataInternal(SecureCredentials.TryMake(username, password), setAnonymous: true);
        }

        [Obsolete("This method is obsolete. Use SetAuthData method instead.")]
        public static void SetNewCredentials(IAsyncServerConnection connection, SecureCredentials secureCredentials)
        {
            (connection ?? throw new ArgumentNullException(nameof(connection))).SetAuthData(secureCredentials, setAnonymous: true);
        }
    }
}
