/*
 * Builds typed Avalanche requests that project results through a selector into an
 * IAsyncQueryResult<R>. AvalancheRequest<T> and AvalancheRequestWithBody<T> are immutable
 * builders: Where, WhereIf, the & operator, WithTags, AsFormat and WithBody return a new instance,
 * or the same one when nothing changes. Each instance carries the connection, command, predicate,
 * format, tags and authentication flag. Select converts the predicate into query parameters and
 * passes them, together with a deserializer from AvalancheDeserializer, to a new
 * AvalancheResponse<T, R>. Blocking builds the synchronous counterpart from the same state.
 */
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Ellevo.Connectivity.IpcClient;
using QuadeRex.Collections;
using System;

namespace Ellevo.Connectivity.AvalancheClient
{
    /// <summary>
    /// Unlike the raw builder, Select builds parameters in the request's own format, and the result
    /// goes through a selector.
    /// </summary>
    public class AvalancheRequest<T>
    {
        private readonly IAvalancheConnection _connection;
        private readonly string _command;
        private readonly Expression<Func<T, bool>> _predicate;
        private readonly RequestMethod _method;
        private readonly RequestFormat _format;
        private readonly AvalancheRequestTag[] _tags;
        /// <summary>
        /// Passed to every derived builder, to the response and to the blocking request; it
        /// defaults to true.
        /// </summary>
        private readonly bool _requireAuthentication;

        public AvalancheRequest(
            IAvalancheConnection connection,
            string command,
            RequestFormat format,
            RequestMethod method,
            bool requireAuthentication = true,
            bool throwOnError = true)
        {
            _connection = connection;
            _command = command;
            _format = format;
            _method = method;
            _requireAuthentication = requireAuthentication;
            // This constructor logs only the command; the internal one also logs the predicate.
            AvalancheRequestLog.LogRequest(command);
        }

        internal AvalancheRequest(
            IAvalancheConnection connection,
            string command,
            Expression<Func<T, bool>> predicate,
            RequestFormat format,
            RequestMethod method,
            IEnumerable<AvalancheRequestTag> tags,
            bool requireAuthentication = true)
        {
            _connection = connection;
            _command = command;
            _predicate = predicate;
            _format = format;
            _method = method;
            // Tags are copied with ToArray, and null stays null.
            _tags = (tags != null) ? tags.ToArray() : null;
            _requireAuthentication = requireAuthentication;
            // Logs the command plus the text of the predicate's body, or an empty string when
            // there is no predicate.
            AvalancheRequestLog.LogRequest(command, predicate?.Body.ToString() ?? string.Empty);
        }

        public IAsyncQueryResult<R> Select<R>(Expression<Func<T, R>> selector)
        {
            // Both the deserializer and the parameter builder use _format, so AsFormat changes how
            // the response is read as well as how parameters are written.
            var deserializer = AvalancheDeserializer.CreateDeserializer(_format, selector);
            IEnumerable<QueryParameter> parameters = Enumerable.Empty<QueryParameter>();
            if (_predicate != null)
            {
                var builder = new ExpressionToParameters<T>(_format);
                // ToList evaluates the conversion once, for both validation and the response.
                parameters = builder.ConvertExpression(_predicate).ToList();
            }
            // Any invalid parameter name throws ArgumentException before the response is created.
            foreach (var prm in parameters)
                if (!prm.IsValid())
                    throw new ArgumentException($"Invalid query parameter name: {prm.Name}");
            return new AvalancheResponse<T, R>(_connection, _command, parameters, deserializer, _format, _method, _tags, _requireAuthentication);
        }

        public AvalancheRequest<T> Where(Expression<Func<T, bool>> predicate)
        {
            var newPredicate = _predicate.And(predicate);
            // Only the predicate changes; the original instance is untouched.
            return new AvalancheRequest<T>(_connection, _command, newPredicate, _format, _method, _tags, _requireAuthentication);
        }

        public AvalancheRequest<T> WhereIf(bool condition, Expression<Func<T, bool>> predicate)
        {
            // A false condition returns this instance, with no new object and no log entry.
            if (!condition)
                return this;
            return Where(predicate);
        }

        public AvalancheRequest<T> WithTags(params AvalancheRequestTag[] tags)
        {
            if (tags == null || !tags.Any())
                return this;
            // Null or empty tags keep this instance; otherwise the new tags are appended after the
            // existing ones and duplicates are kept.
            return new AvalancheRequest<T>(_connection, _command, _predicate, _format, _method, _tags?.Concat(tags) ?? tags, _requireAuthentication);
        }

        public static AvalancheRequest<T> operator &(AvalancheRequest<T> query, Expression<Func<T, bool>> predicate)
        {
            // query & null returns query itself.
            return query.WhereIf(predicate != null, predicate);
        }

        /// <summary>
        /// Gets the <see cref="AvalancheBlockingRequest{T}"/> object that can be used
        /// for <em>blocking</em> (i.e., synchronous) server requests.
        /// </summary>
        public AvalancheBlockingRequest<T> Blocking
        {
            // Each read builds a new blocking request from the current state.
            get { return new AvalancheBlockingRequest<T>(_connection, _command, _predicate, _format, _method, _tags, _requireAuthentication); }
        }

        public AvalancheRequest<T> AsFormat(RequestFormat requestFormat)
        {
            // Keeps the predicate, tags and authentication flag with another format; parameters
            // and the deserializer follow the new format at Select.
            return new AvalancheRequest<T>(_connection, _command, _predicate, requestFormat, _method, _tags, _requireAuthentication);
        }
    }

    /// <summary>
    /// Variant that carries a body. The public constructor sets no body, so WithBody supplies one,
    /// and this type has no method field.
    /// </summary>
    public class AvalancheRequestWithBody<T>
    {
        private readonly IAvalancheConnection _connection;
        private readonly string _command;
        private readonly Expression<Func<T, bool>> _predicate;
        private readonly RequestFormat _format;
        private readonly AvalancheRequestTag[] _tags;
        private readonly string _requestBody;
        private readonly string _contentType;
        private readonly bool _requireAuthentication;
        /// <summary>
        /// Returns the body set by WithBody or the internal constructor; it is null after the
        /// public constructor.
        /// </summary>
        public string RequestBody { get { return _requestBody; } }

        public AvalancheRequestWithBody(
            IAvalancheConnection connection,
            string command,
            RequestFormat format,
            string bodyFormat,
            bool requireAuthentication = true,
            bool throwOnError = true)
        {
            _connection = connection;
            _command = command;
            _format = format;
            _contentType = bodyFormat;
            _requireAuthentication = requireAuthentication;
            AvalancheRequestLog.LogRequest(command);
        }

        internal AvalancheRequestWithBody(
            IAvalancheConnection connection,
            string command,
            Expression<Func<T, bool>> predicate,
            RequestFormat format,
            IEnumerable<AvalancheRequestTag> tags,
            string body,
            string contentType,
            bool requireAuthentication = true)
        {
            _connection = connection;
            _command = command;
            _predicate = predicate;
            _format = format;
            _tags = (tags != null) ? tags.ToArray() : null;
            _requestBody = body;
            _contentType = contentType;
            _requireAuthentication = requireAuthentication;
            // Logs the command, the predicate's body text and the request body. Either of the last
            // two can be null, and LogRequest hands the array to listeners as is.
            AvalancheRequestLog.LogRequest(command, this._predicate?.Body.ToString(), this._requestBody?.ToString());
        }

        public string[] GetRequestUrls()
        {
            // Only an AvalancheConnection can produce URLs, and any other connection type yields
            // null. The parameters come from the predicate in the current format.
            var r = _connection as AvalancheConnection;
            if (r != null)
                return r.GetRequestUrls(_command, _format, _tags, _predicate.ParametersFromExpression(_format));
            return null;
        }

        public AvalancheRequestWithBody<T> WithBody(string body)
        {
            // Replaces the body and keeps everything else.
            return new AvalancheRequestWithBody<T>(_connection, _command, _predicate, _format, _tags, body, _contentType, _requireAuthentication);
        }

        public AvalancheRequestWithBody<T> Where(Expression<Func<T, bool>> predicate)
        {
            var newPredicate = _predicate.And(predicate);
            return new AvalancheRequestWithBody<T>(_connection, _command, newPredicate, _format, _tags, _requestBody, _contentType, _requireAuthentication);
        }

        public AvalancheRequestWithBody<T> WhereIf(bool condition, Expression<Func<T, bool>> predicate)
        {
            if (!condition)
                return this;
            return Where(predicate);
        }

        public AvalancheRequestWithBody<T> WithTags(params AvalancheRequestTag[] tags)
        {
            if (tags == null || !tags.Any())
                return this;
            // Same append rule as WithTags above: the new tags follow the existing ones and
            // duplicates are kept.
            return new AvalancheRequestWithBody<T>(_connection, _command, _predicate, _format, _tags?.Concat(tags) ?? tags, _requestBody, _contentType, _requireAuthentication);
        }

        public static AvalancheRequestWithBody<T> operator &(AvalancheRequestWithBody<T> query, Expression<Func<T, bool>> predicate)
        {
            return query.WhereIf(predicate != null, predicate);
        }

        public IAsyncQueryResult<R> Select<R>()
        {
            // A local deserializer that ignores the stream and always yields
            // EmptyEnumerable<R>.Instance, so the response carries no items whatever the server
            // answers.
            IEnumerable<R> DummyDeserializer(System.IO.Stream stream, int streamId)
            {
                return EmptyEnumerable<R>.Instance;
            }
            var deserializer = (Func<System.IO.Stream, int, IEnumerable<R>>)DummyDeserializer;
            // Parameters come directly from ParametersFromExpression in the current format.
            var parameters = _predicate.ParametersFromExpression<T>(_format);
            return new AvalancheResponse<T, R>(_connection, _command, parameters, deserializer, _format, _tags, _requestBody, _contentType, _requireAuthentication);
        }

        public IAsyncQueryResult<R> Select<R>(Expression<Func<T, R>> selector)
        {
            var deserializer = AvalancheDeserializer.CreateDeserializer(_format, selector);
            var parameters = _predicate.ParametersFromExpression<T>(_format);
            // Body and content type go to the response, together with the parameters and the
            // authentication flag.
            return new AvalancheResponse<T, R>(_connection, _command, parameters, deserializer, _format, _tags, _requestBody, _contentType, _requireAuthentication);
        }
        /// <summary>
        /// Gets the <see cref="AvalancheBlockingRequestWithBody{T}"/> object that can be used
        /// for <em>blocking</em> (i.e., synchronous) server requests.
        /// </summary>
        public AvalancheBlockingRequestWithBody<T> Blocking
        {
            // Each read builds a new blocking request that carries the body and content type.
            get { return new AvalancheBlockingRequestWithBody<T>(_connection, _command, _predicate, _format, _tags, _requestBody, _contentType, _requireAuthentication); }
        }
        public AvalancheRequestWithBody<T> AsFormat(RequestFormat requestFormat)
        {
            // Keeps the body, content type, predicate and tags; only the format changes.
            return new AvalancheRequestWithBody<T>(_connection, _command, _predicate, requestFormat, _tags, _requestBody, _contentType, _requireAuthentication);
        }
    }
}
