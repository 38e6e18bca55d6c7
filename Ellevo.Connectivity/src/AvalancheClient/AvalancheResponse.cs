/*
 * A query response whose result is a sequence of R items, fetched as soon as the object is
 * constructed. ExecuteRequest passes the command, parameters, optional POST body and tags to the
 * connection. It also passes DeserializeToArray, which turns the response stream into an array.
 * When the base class delivers the outcome, HandleResponse caches the items and lets the base
 * update status and raise its events, then raises a collection Reset. The object itself is the
 * result: enumerating it yields the cached items only while the status is Idle. Refresh on the
 * base class reruns the same request and repeats this cycle.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;
using QuadeRex;
using QuadeRex.Collections;
using Ellevo.Connectivity.IpcClient;

namespace Ellevo.Connectivity.AvalancheClient
{
    [PublicAPI]
    internal class AvalancheResponse<T, R>
        : AvalancheResponseBase<IEnumerable<R>>
        , IAsyncQueryResult<R>
        , System.Collections.Specialized.INotifyCollectionChanged
        , System.Collections.IEnumerable
    {
        /// <summary>
        /// Receives the response stream and an integer stream id passed through from the
        /// connection; it may return null.
        /// </summary>
        private readonly Func<Stream, int, IEnumerable<R>> _deserializer;
        /// <summary>
        /// Set only by the POST constructor; both stay null for the other constructor.
        /// </summary>
        private readonly string? _requestBody;
        private readonly string? _contentType;
        /// <summary>
        /// Holds the items of the latest handled response; null before the first response or after
        /// one that produced no result.
        /// </summary>
        private R[]? _results;
        private readonly bool _requireAuthentication;

        /// <summary>
        /// Event that is triggered when the query result has been received.
        /// May be triggered more than once in case of <see cref="AvalancheResponseBase{TResult}.Refresh"/>.
        /// </summary>
        public event AsyncQueryResultReceived<R>? ResponseReceived;
        public event System.Collections.Specialized.NotifyCollectionChangedEventHandler? CollectionChanged;

        internal AvalancheResponse(
            IAvalancheConnection
                connection,
            string command,
            IEnumerable<QueryParameter> parameters,
            Func<Stream, int, IEnumerable<R>> deserializer,
            RequestFormat format,
            RequestMethod method,
            IEnumerable<AvalancheRequestTag> tags,
            bool requireAuthentication)
            : base(connection, command, parameters, format, method, tags)
        {
            _deserializer = deserializer;
            _requireAuthentication = requireAuthentication;

            // Started last, after every field the request reads has been assigned.
            BeginRequest();
        }

        internal AvalancheResponse(
            IAvalancheConnection
                connection,
            string command,
            IEnumerable<QueryParameter> parameters,
            Func<Stream, int, IEnumerable<R>> deserializer,
            RequestFormat format,
            IEnumerable<AvalancheRequestTag> tags,
            string? requestBody,
            string? contentType,
            bool requireAuthentication)
            : base(connection, command, parameters, format, RequestMethod.Post, tags)
        {
            _deserializer = deserializer;
            _requestBody = requestBody;
            _contentType = contentType;
            _requireAuthentication = requireAuthentication;

            // The POST body and content type are stored above before the request starts.
            BeginRequest();
        }

        public override IEnumerable<R> GetResult()
        {
            // Returns the object itself rather than a snapshot, so callers see whichever result
            // the latest response produced.
            return this;
        }

        protected override async Task<IEnumerable<R>> ExecuteRequest(CancellationToken cancellationToken)
        {
            var result = await Connection.Send(
                                                Command,
                                                Format,
                                                Method,
                                                Parameters,
                                                DeserializeToArray,
                                                cancellationToken,
                                                _requestBody,
                                                _contentType,
                                                Tags,
                                                _requireAuthentication)
                                         .ConfigureAwait(false);

            return result;
        }

        private R[]? DeserializeToArray(Stream stream, int streamId)
        {
            var enumerable = _deserializer(stream, streamId);

            // ToArray forces a lazy sequence to be read fully inside this callback rather than
            // later, during enumeration.
            return enumerable?.ToArray();
        }

        protected override void HandleResponse(
            IEnumerable<R>? result,
            DownloadStatus status,
            [CanBeNull] ErrorMessage? errorDescription)
        {
            // Failed requests arrive with a default (null) result, which clears the cache.
            _results = result?.ToArray();

            base.HandleResponse(result, status, errorDescription);

            // Raised last, after the base has updated status and raised both ResponseReceived
            // events, so collection listeners see the final status.
            CollectionChanged?.Invoke(this, new(System.Collections.Specialized.NotifyCollectionChangedAction.Reset));
        }

        protected override void RaiseResponseReceived()
        {
            base.RaiseResponseReceived();

            ResponseReceived?.Invoke(this);
        }

        #region System.Collections.IEnumerable
        public System.Collections.Generic.IEnumerator<R> GetEnumerator()
        {
            // During a refresh the status is InProgress, and after a failure it is Error, so the
            // enumeration is empty even if older items are still cached.
            if (DownloadStatus == DownloadStatus.Idle && _results != null)
            {
                return ((IEnumerable<R>)_results).GetEnumerator();
            }
            else
            {
                return EmptyEnumerator<R>.Instance;
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
        #endregion

        #region IDisposable Implementation
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            // The base Dispose has already cancelled any pending request. Clearing the subscribers
            // here stops later notifications.
            ResponseReceived = null;
            CollectionChanged = null;
        }
        #endregion
    }
}
