/*
 * Builds raw Avalanche requests, whose responses are read by a raw deserializer rather than
 * projected through a selector. AvalancheRawRequest<T> and AvalancheRawRequestWithBody<T> are
 * immutable builders: Where, WhereIf, the & operator, WithTags and AsFormat return a new instance,
 * or the same one when there is nothing to add. Each instance carries the connection, command,
 * predicate, format, method and tags, and the body variant also carries a body and content type.
 * Select turns the predicate into query parameters, rejects invalid ones and creates an
 * AvalancheRawResponse<T, R>. That response's constructor calls BeginRequest, and the response
 * keeps the deserialized value for GetResult.
 */
using Ellevo.Connectivity.IpcClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace Ellevo.Connectivity.AvalancheClient
{
    /// <summary>
    /// Fields are only set in constructors, so one instance can be extended along several branches
    /// without them affecting each other. Every constructor logs the command through
    /// AvalancheRequestLog, so each instance made by Where or WithTags logs it again.
    /// </summary>
    public class AvalancheRawRequest<T>
    {
        private readonly IAvalancheConnection _connection;
        private readonly string _command;
        private readonly Expression<Func<T, bool>> _predicate;
        private readonly RequestMethod _method;
        private readonly RequestFormat _format;
        /// <summary>
        /// A snapshot taken with ToArray in the internal constructor; null when no tags were given,
        /// and the public constructor always leaves it null.
        /// </summary>
        private readonly AvalancheRequestTag[] _tags;

        /// <summary>
        /// Rejects a null connection and a null or empty command before storing anything; the
        /// instance starts with no predicate and no tags.
        /// </summary>
        public AvalancheRawRequest(
            IAvalancheConnection connection,
            string command,
            RequestFormat format,
            RequestMethod method)
        {
            _connection = connection ?? throw new ArgumentNullException("connection");

            if (string.IsNullOrEmpty(command))
                throw new ArgumentException("Invalid Avalanche request command.", "command");
            _command = command;
            _format = format;
            _method = method;
            AvalancheRequestLog.LogRequest(command);
        }

        /// <summary>
        /// Used by the builder methods to carry state forward; the tags sequence is copied into a
        /// new array, so later changes to the caller's sequence do not reach this instance.
        /// </summary>
        internal AvalancheRawRequest(
            IAvalancheConnection connection,
            string command,
            Expression<Func<T, bool>> predicate,
            RequestFormat format,
            RequestMethod method,
            IEnumerable<AvalancheRequestTag> tags)
        {
            _connection = connection ?? throw new ArgumentNullException("connection");

            if (string.IsNullOrEmpty(command))
                throw new ArgumentException("Invalid Avalanche request command.", "command");
            _command = command;
            _predicate = predicate;
            _format = format;
            _method = method;
            _tags = (tags != null) ? tags.ToArray() : null;
            AvalancheRequestLog.LogRequest(command);
        }

        public AvalancheRawRequest<T> Where(Expression<Func<T, bool>> predicate)
        {
            // Merges the stored predicate with the new one through the And extension. The stored
            // predicate is null when this is the first filter after the public constructor. The
            // current instance is left as it was.
            var newPredicate = _predicate.And(predicate);
            return new AvalancheRawRequest<T>(_connection, _command, newPredicate, _format, _method, _tags);
        }

        public AvalancheRawRequest<T> WhereIf(bool condition, Expression<Func<T, bool>> predicate)
        {
            // A false condition returns this same instance, so no new object is built and nothing
            // is logged.
            if (!condition)
                return this;
            return Where(predicate);
        }

        public AvalancheRawRequest<T> WithTags(params AvalancheRequestTag[] tags)
        {
            // Null or empty input returns this instance. Otherwise the new tags follow the
            // existing ones and duplicates are kept: existing [a] plus WithTags(b, a) gives [a, b,
            // a]. With no existing tags, the passed array is used and then copied by the
            // constructor.
            if (tags == null || !tags.Any())
                return this;
            return new AvalancheRawRequest<T>(_connection, _command, _predicate, _format, _method, _tags?.Concat(tags) ?? tags);
        }
        
        /// <summary>
        /// Moves to the typed AvalancheRequest&lt;T&gt; builder, keeping the predicate, method and
        /// tags but using the given format.
        /// </summary>
        public AvalancheRequest<T> AsFormat(RequestFormat requestFormat)
        {
            return new AvalancheRequest<T>(_connection, _command, _predicate, requestFormat, _method, _tags);
        }

        public IAsyncQueryResponse<string> Select()
        {
            // The default raw selection reads the response as a string.
            return Select<string>();
        }

        public IAsyncQueryResponse<R> Select<R>()
        {
            // The raw deserializer depends only on R; no selector is involved.
            var deserializer = AvalancheDeserializer.CreateRawDeserializer<R>();
            IEnumerable<QueryParameter> parameters = Enumerable.Empty<QueryParameter>();
            if (_predicate != null)
            {
                // Parameters are built with RequestFormat.Json whatever _format holds; _format
                // only goes to the response. ToList runs the conversion once, so the validation
                // loop and the response read the same list.
                var builder = new ExpressionToParameters<T>(RequestFormat.Json);
                parameters = builder.ConvertExpression(_predicate).ToList();
            }
            // Every parameter is checked before the response exists, so an invalid name throws
            // ArgumentException before BeginRequest can run.
            foreach (var prm in parameters)
                if (!prm.IsValid())
                    throw new ArgumentException($"Invalid query parameter name: {prm.Name}");
            // Each Select call builds a new response whose constructor calls BeginRequest.
            return new AvalancheRawResponse<T, R>(_connection, _command, parameters, deserializer, _format, _method,_tags);
        }

        public static AvalancheRawRequest<T> operator &(AvalancheRawRequest<T> query, Expression<Func<T, bool>> predicate)
        {
            // A null predicate returns the query itself, so query & null is the same instance.
            return query.WhereIf(predicate != null, predicate);
        }

        /// <summary>
        /// Gets the <see cref="AvalancheBlockingRawRequest{T}"/> object that can be used
        /// for <em>blocking</em> (i.e., synchronous) server requests.
        /// </summary>
        public AvalancheBlockingRawRequest<T> Blocking
        {
            // Each read builds a new blocking request from the current state.
            get { return new AvalancheBlockingRawRequest<T>(_connection, _command, _predicate, _format, _method, _tags); }
        }
    }

    /// <summary>
    /// Same builder pattern as AvalancheRawRequest&lt;T&gt;, with a request body and content type
    /// passed through to the response; AsFormat here stays in this type.
    /// </summary>
    public class AvalancheRawRequestWithBody<T>
    {
        private readonly IAvalancheConnection _connection;
        private readonly string _command;
        private readonly Expression<Func<T, bool>> _predicate;
        private readonly RequestFormat _format;
        private readonly AvalancheRequestTag[] _tags;
        private readonly string _requestBody;
        private readonly string _contentType;
        private readonly RequestMethod _requestMethod;
        /// <summary>
        /// Sets every field except predicate and tags.
        /// </summary>
        public AvalancheRawRequestWithBody(
            IAvalancheConnection connection,
            string command,
            RequestFormat format,
            RequestMethod method,
            string body,
            string bodyFormat)
        {
            _connection = connection ?? throw new ArgumentNullException("connection");

            if (string.IsNullOrEmpty(command))
                throw new ArgumentException("Invalid Avalanche request command.", "command");
            _requestBody = body;
            _command = command;
            _format = format;
            _contentType = bodyFormat;
            _requestMethod = method;
            AvalancheRequestLog.LogRequest(command);
        }

        /// <summary>
        /// Same as the constructor above but without a body, so _requestBody stays null.
        /// </summary>
        public AvalancheRawRequestWithBody(
            IAvalancheConnection connection,
            string command,
            RequestFormat format,
            RequestMethod method,
            string bodyFormat)
        {
            _connection = connection ?? throw new ArgumentNullException("connection");

            if (string.IsNullOrEmpty(command))
                throw new ArgumentException("Invalid Avalanche request command.", "command");
            _command = command;
            _format = format;
            _contentType = bodyFormat;
            _requestMethod = method;
            AvalancheRequestLog.LogRequest(command);
        }

        /// <summary>
        /// Takes no method, so _requestMethod keeps the default value of RequestMethod and
        /// _requestBody stays null.
        /// </summary>
        public AvalancheRawRequestWithBody(
            IAvalancheConnection connection,
            string command,
            RequestFormat format,
            string bodyFormat)
        {
            _connection = connection ?? throw new ArgumentNullException("connection");

            if (string.IsNullOrEmpty(command))
                throw new ArgumentException("Invalid Avalanche request command.", "command");
            _command = command;
            _format = format;
            _contentType = bodyFormat;
            AvalancheRequestLog.LogRequest(command);
        }

        /// <summary>
        /// Copy constructor for the builder methods; tags are copied with ToArray, and null stays
        /// null.
        /// </summary>
        internal AvalancheRawRequestWithBody(
            IAvalancheConnection connection,
            string command,
            Expression<Func<T, bool>> predicate,
            RequestFormat format,
            RequestMethod method,
            IEnumerable<AvalancheRequestTag> tags,
            string body,
            string contentType)
        {
            _connection = connection ?? throw new ArgumentNullException("connection");

            if (string.IsNullOrEmpty(command))
                throw new ArgumentException("Invalid Avalanche request command.", "command");
            _command = command;
            _predicate = predicate;
            _format = format;
            _tags = (tags != null) ? tags.ToArray() : null;
            _requestBody = body;
            _contentType = contentType;
            _requestMethod = method;
            AvalancheRequestLog.LogRequest(command);
        }
        public AvalancheRawRequestWithBody<T> Where(Expression<Func<T, bool>> predicate)
        {
            var newPredicate = _predicate.And(predicate);
            // Method, body and content type carry over unchanged; only the predicate changes.
            return new AvalancheRawRequestWithBody<T>(_connection, _command, newPredicate, _format, _requestMethod, _tags, _requestBody, _contentType);
        }
        public AvalancheRawRequestWithBody<T> WhereIf(bool condition, Expression<Func<T, bool>> predicate)
        {
            if (!condition)
                return this;
            return Where(predicate);
        }
        public AvalancheRawRequestWithBody<T> WithTags(params AvalancheRequestTag[] tags)
        {
            if (tags == null || !tags.Any())
                return this;
            // Same append rule as AvalancheRawRequest<T>.WithTags: the new tags follow the
            // existing ones and duplicates are kept.
            return new AvalancheRawRequestWithBody<T>(_connection, _command, _predicate, _format, _requestMethod, _tags?.Concat(tags) ?? tags, _requestBody, _contentType);
        }

        public AvalancheRawRequestWithBody<T> AsFormat(RequestFormat requestFormat)
        {
            return new AvalancheRawRequestWithBody<T>(_connection, _command, _predicate, requestFormat, _requestMethod, _tags, _requestBody, _contentType);
        }
        public IAsyncQueryResponse<string> Select()
        {
            return Select<string>();
        }
        public IAsyncQueryResponse<R> Select<R>()
        {
            var deserializer = AvalancheDeserializer.CreateRawDeserializer<R>();
            IEnumerable<QueryParameter> parameters = Enumerable.Empty<QueryParameter>();
            if (_predicate != null)
            {
                // As in AvalancheRawRequest<T>, parameters are always built as JSON and listed in
                // full before they are validated.
                var builder = new ExpressionToParameters<T>(RequestFormat.Json);
                parameters = builder.ConvertExpression(_predicate).ToList();
            }
            foreach (var prm in parameters)
                if (!prm.IsValid())
                    throw new ArgumentException($"Invalid query parameter name: {prm.Name}");
            // Body and content type go to the response, whose ExecuteRequest passes them to
            // Connection.Send.
            return new AvalancheRawResponse<T, R>(_connection, _command, parameters, deserializer, _format, _requestMethod, _tags, _requestBody, _contentType);
        }
        public static AvalancheRawRequestWithBody<T> operator &(AvalancheRawRequestWithBody<T> query, Expression<Func<T, bool>> predicate)
        {
            return query.WhereIf(predicate != null, predicate);
        }
        public AvalancheBlockingRawRequestWithBody<T> Blocking
        {
            // Each read builds a new blocking request that carries the body and content type.
            get { return new AvalancheBlockingRawRequestWithBody<T>(_connection, _command, _predicate, _format, _requestMethod, _tags, _requestBody, _contentType); }
        }
    }

    /// <summary>
    /// Runs one raw request and keeps its deserialized value. The base class receives the
    /// connection, command, parameters, format, method and tags. This class adds the deserializer
    /// and an optional body and content type, and overrides ExecuteRequest and HandleResponse.
    /// </summary>
    internal class AvalancheRawResponse<T, R> : AvalancheResponseBase<R>
    {
        /// <summary>
        /// The raw deserializer chosen in Select; it is passed on to Connection.Send.
        /// </summary>
        private readonly Func<System.IO.Stream, int, R> _deserializer;
        private readonly string _requestBody;
        private readonly string _contentType;
        /// <summary>
        /// Holds the default of R until HandleResponse stores a value; GetResult returns it as is,
        /// without waiting.
        /// </summary>
        private R _result;

        internal AvalancheRawResponse(
            IAvalancheConnection connection,
            string command,
            IEnumerable<QueryParameter> parameters,
            Func<System.IO.Stream, int, R> deserializer,
            RequestFormat format,
            RequestMethod method,
            IEnumerable<AvalancheRequestTag> tags)
            : base(connection, command, parameters, format, method,  tags)
        {
            _deserializer = deserializer;
            // BeginRequest comes last, after _deserializer is set, because ExecuteRequest reads
            // it. In this constructor, body and content type stay null.
            BeginRequest();
        }

        internal AvalancheRawResponse(
            IAvalancheConnection connection,
            string command,
            IEnumerable<QueryParameter> parameters,
            Func<System.IO.Stream, int, R> deserializer,
            RequestFormat format,
            RequestMethod method,
            IEnumerable<AvalancheRequestTag> tags,
            string requestBody,
            string contentType)
            : base(connection, command, parameters, format, method, tags)
        {
            _deserializer = deserializer;
            _requestBody = requestBody;
            _contentType = contentType;
            // Called only after body and content type are assigned, since ExecuteRequest sends
            // them.
            BeginRequest();
        }

        /// <summary>
        /// This overload takes no method; the base always receives RequestMethod.Get.
        /// </summary>
        internal AvalancheRawResponse(
            IAvalancheConnection connection,
            string command,
            IEnumerable<QueryParameter> parameters,
            Func<System.IO.Stream, int, R> deserializer,
            RequestFormat format,
            IEnumerable<AvalancheRequestTag> tags,
            string requestBody,
            string contentType)
            : base(connection, command, parameters, format, RequestMethod.Get, tags)
        {
            _deserializer = deserializer;
            _requestBody = requestBody;
            _contentType = contentType;
            BeginRequest();
        }

        public override R GetResult()
        {
            return _result;
        }

        protected override async System.Threading.Tasks.Task<R> ExecuteRequest(System.Threading.CancellationToken cancellationToken)
        {
            // The whole exchange goes through the connection. The deserializer turns the response
            // stream into R there, and the cancellation token, body, content type and tags travel
            // with the call.
            var result = await Connection.Send(Command, Format, Method, Parameters, _deserializer,
                cancellationToken, _requestBody, _contentType, Tags, true);

            return result;
        }

        protected override void HandleResponse(R result, DownloadStatus status, ErrorMessage errorDescription)
        {
            // The result is stored before the base call, so GetResult already returns it while the
            // base handles status and errors.
            _result = result;
            base.HandleResponse(result, status, errorDescription);
        }
    }
}
