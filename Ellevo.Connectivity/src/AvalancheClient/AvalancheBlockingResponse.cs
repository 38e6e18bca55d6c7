/*
 * Runs a blocking request whose reply is a sequence, and exposes the items through the response
 * object itself. GetResult returns this instance, and enumerating it walks a cached array. Each
 * constructor stores its inputs and immediately calls the base SendRequest, which invokes
 * ExecuteRequest. There the stored deserializer is wrapped so that the reply is copied into an
 * array inside the deserialization callback. Enumerating before a send has succeeded yields an
 * empty sequence.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Ellevo.Connectivity.AvalancheClient
{
    internal sealed class AvalancheBlockingResponse<T, R> : AvalancheBlockingResponseBase<IEnumerable<R>>, IAvalancheBlockingResponse<R>
    {
        readonly Func<Stream, int, IEnumerable<R>> _deserialzer;

        private R[] _results;
        private bool _succeeded;
        private readonly string _requestBody;
        private readonly string _contentType;
        private readonly bool _requireAuthentication;

        /// <summary>
        /// Overload without a body, so the body and content type stay null.
        /// </summary>
        internal AvalancheBlockingResponse(
            IAvalancheConnection connection
            , string command
            , IEnumerable<QueryParameter> parameters
            , Func<Stream, int, IEnumerable<R>> deserializer
            , RequestFormat format
            , RequestMethod method
            , IEnumerable<AvalancheRequestTag> tags
            , bool requireAuthentication)
            : base(connection, command, parameters, format, method, tags)
        {
            _deserialzer = deserializer;
            _requireAuthentication = requireAuthentication;
            this.SendRequest();
        }

        /// <summary>
        /// The body-carrying overload always passes Post to the base class, whatever the caller's
        /// request used.
        /// </summary>
        internal AvalancheBlockingResponse(
            IAvalancheConnection connection
            , string command
            , IEnumerable<QueryParameter> parameters
            , Func<Stream, int, IEnumerable<R>> deserializer
            , RequestFormat format
            , IEnumerable<AvalancheRequestTag> tags
            , string requestBody
            , string contentType
            , bool requireAuthentication)
            : base(connection, command, parameters, format, RequestMethod.Post, tags)
        {
            _deserialzer = deserializer;
            _requireAuthentication = requireAuthentication;
            this._requestBody = requestBody;
            this._contentType = contentType;
            this.SendRequest();
        }

        public override IEnumerable<R> GetResult() => this;

        protected override void ExecuteRequest(CancellationToken cancellationToken)
        {
            // Cleared before sending so a cancelled or throwing Refresh never exposes the results
            // of an earlier call.
            _succeeded = false;
            _results = null;

            _results = Connection.SendBlocking(Command, Format, Method, Parameters, new Func<Stream, int, R[]>(DeserializeToArray), cancellationToken, _requestBody, this._contentType, Tags, this._requireAuthentication);
            _succeeded = true;
        }

        private R[] DeserializeToArray(Stream stream, int streamId)
        {
            var result = _deserialzer(stream, streamId);
            // ToArray enumerates a possibly lazy sequence inside the callback, so later
            // enumeration does not go back to the stream; a null result stays null.
            return (result != null) ? System.Linq.Enumerable.ToArray(result) : null;
        }

        #region IEnumerable<R> Members

        public IEnumerator<R> GetEnumerator()
        {
            // Until a send has completed, an empty enumerator is returned and _results is not
            // touched.
            if (!_succeeded) return QuadeRex.Collections.EmptyEnumerator<R>.Instance;
            return ((IEnumerable<R>)_results).GetEnumerator();
        }

        #endregion

        #region IEnumerable Members

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        #endregion
    }
}
