using System;

namespace Ellevo.Connectivity.AvalancheClient
{
    /// <summary>
    /// Lets callers register callbacks that are notified of each Avalanche request.
    /// </summary>
    public class AvalancheRequestLog
    {
        /// <summary>
        /// A delegate used for registering a method to take action on each Avalanche request.
        /// </summary>
        /// <param name="request">An array of the various request parts.</param>
        public delegate void LogDelegate(params string[] request);

        private static LogDelegate __listenerHandlers;

        private static readonly object __syncRoot = new object();

        /// <summary>
        /// Registers a DelegateHandler to read the Avalanche requests made to the Avalanche server.
        /// </summary>
        /// <param name="callbackHandler">A LogDelegate receiving an array of the various request parts.</param>
        /// <exception cref="ArgumentNullException"><paramref name="callbackHandler"/> == <see langword="null"/></exception>
        public static void RegisterCallback(LogDelegate callbackHandler)
        {
            if (callbackHandler == null)
                throw new ArgumentNullException("callbackHandler");
            lock (__syncRoot)
                __listenerHandlers += callbackHandler;
        }
        /// <summary>
        /// Unregisters a method from action on each Avalanche request.
        /// </summary>
        /// <param name="callbackHandler">A callback handler previously registered with <see cref="RegisterCallback"/>.</param>
        /// <exception cref="ArgumentNullException"><paramref name="callbackHandler"/> == <see langword="null"/></exception>
        public static void UnregisterCallback(LogDelegate callbackHandler)
        {
            if (callbackHandler == null)
                throw new ArgumentNullException("callbackHandler");
            lock (__syncRoot)
                __listenerHandlers -= callbackHandler;
        }

        internal static void LogRequest(params string[] request)
        {
            if (request == null || request.Length == 0)
                return;
            LogDelegate handler;
            lock (__syncRoot)
                handler = __listenerHandlers;
            if (handler != null)
                handler(request);
        }
    }
}
