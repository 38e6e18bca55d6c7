/*
 * Holds the outcome of one blocking raw request. Each constructor stores its inputs and
 * immediately calls the base SendRequest, which runs ExecuteRequest here. ExecuteRequest passes
 * the stored deserializer straight to Connection.SendBlocking and marks success only after the
 * call returns, so GetResult yields default(R) until a send has completed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Ellevo.Connectivity.AvalancheClient
{
    internal sealed class AvalancheBlockingRawResponse<T, R> : AvalancheBlockingResponseBase<R>
    {
        readonly Func<Stream, int, R> _deserialzer;

        private R _result;
        private bool _succeeded;
        private readonly string _requestBody;
        private readonly string _contentType;

        /// <summary>
        /// This overload leaves the body and content type null.
        /// </summary>
        internal AvalancheBlockingRawResponse(
            IAvalancheConnection connection
            , string command
            , IEnumerable<QueryParameter> parameters
            , Func<Stream, int, R> deserializer
            , RequestFormat format
            , RequestMethod method
            , IEnumerable<AvalancheRequestTag> tags)
            : base(connection, command, parameters, format, method, tags)
        {
            _deserialzer = deserializer;
            this.SendRequest();
        }

        internal AvalancheBlockingRawResponse(
            IAvalancheConnection connection
            , string command
            , IEnumerable<QueryParameter> parameters
            , Func<Stream, int, R> deserializer
            , RequestFormat format
            , RequestMethod method
            , IEnumerable<AvalancheRequestTag> tags
            , string requestBody
            , string contentType)
            : base(connection, command, parameters, format, method, tags)
        {
            _deserialzer = deserializer;
            this._requestBody = requestBody;
            this._contentType = contentType;
            this.SendRequest();
        }

        public override R GetResult()
        {
            // A cancelled or failed send leaves _succeeded false, so callers get default(R) rather
            // than an older value.
            if (!_succeeded) return default(R);
            return _result;
        }

        protected override void ExecuteRequest(CancellationToken cancellationToken)
        {
            // Reset first so a Refresh that is cancelled or throws does not expose the previous
            // result.
            _succeeded = false;
            _result = default(R);

            // The final argument is fixed to true here, while AvalancheBlockingResponse passes its
            // own flag in that position.
            this._result = Connection.SendBlocking(Command, Format, Method, Parameters, _deserialzer, cancellationToken, this._requestBody, this._contentType, Tags, true);
            _succeeded = true;
        }
    }
}
