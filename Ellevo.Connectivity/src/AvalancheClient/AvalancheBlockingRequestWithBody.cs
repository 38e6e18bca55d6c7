/*
 * Describes a blocking request that carries a body. The command, format, content type, body, tags
 * and authentication flag are fixed per instance, and WithBody, Where, WhereIf, the & operator,
 * WithTags and AsFormat each return a copy with one value replaced. Select turns the predicate
 * into parameters through ParameterUtils.ParametersFromExpression and builds a deserializer from
 * the selector. It returns an AvalancheBlockingResponse, whose body-carrying constructor uses Post
 * and sends the request while being constructed. Async copies the same state into
 * AvalancheRequestWithBody.
 */
using System;
using System.Linq;
using System.Linq.Expressions;

namespace Ellevo.Connectivity.AvalancheClient
{
    public class AvalancheBlockingRequestWithBody<T>
    {
        readonly IAvalancheConnection _connection;
        readonly string _command;
        readonly Expression<Func<T, bool>> _predicate;
        readonly RequestFormat _format;
        readonly AvalancheRequestTag[] _tags;
        readonly string _requestBody;
        readonly string _contentType;
        readonly bool _requireAuthentication;

        /// <summary>
        /// bodyFormat becomes the content type, and the body stays null until WithBody supplies
        /// one; the arguments are stored without checks.
        /// </summary>
        public AvalancheBlockingRequestWithBody(IAvalancheConnection connection, string command, RequestFormat format, string bodyFormat, bool requireAuthentication = true)
        {
            this._connection = connection;
            this._command = command;
            this._format = format;
            this._contentType = bodyFormat;
            this._requireAuthentication = requireAuthentication;
        }

        internal AvalancheBlockingRequestWithBody(IAvalancheConnection connection, string command, Expression<Func<T, bool>> predicate, RequestFormat format, System.Collections.Generic.IEnumerable<AvalancheRequestTag> tags, string body, string contentType, bool requireAuthentication = true)
        {
            this._connection = connection;
            this._command = command;
            this._predicate = predicate;
            this._format = format;
            // Tags are copied into an array so a lazy Concat from WithTags is evaluated once.
            this._tags = tags is null ? null : System.Linq.Enumerable.ToArray(tags);
            this._requestBody = body;
            this._contentType = contentType;
            this._requireAuthentication = requireAuthentication;
        }

        /// <summary>
        /// Replaces only the body, while the predicate, tags, format and flag carry over, so
        /// WithBody can appear anywhere in a chain.
        /// </summary>
        public AvalancheBlockingRequestWithBody<T> WithBody(string body)
        {
            return new AvalancheBlockingRequestWithBody<T>(this._connection, this._command, this._predicate, this._format, this._tags, body, this._contentType, this._requireAuthentication);
        }

        public AvalancheBlockingRequestWithBody<T> Where(Expression<Func<T, bool>> predicate)
        {
            // The new clause is combined with the current predicate via PredicateUtils.And, and a
            // new instance is returned.
            Expression<Func<T, bool>> predicate2 = Ellevo.Connectivity.IpcClient.PredicateUtils.And(_predicate, predicate);
            return new AvalancheBlockingRequestWithBody<T>(_connection, _command, predicate2, _format, _tags, this._requestBody, this._contentType, this._requireAuthentication);
        }

        public AvalancheBlockingRequestWithBody<T> WhereIf(bool condition, Expression<Func<T, bool>> predicate)
        {
            if (!condition)
                return this;
            return Where(predicate);
        }

        public AvalancheBlockingRequestWithBody<T> WithTags(params AvalancheRequestTag[] tags)
        {
            // Null or empty input returns this instance; new tags are appended after existing
            // ones, so WithTags(a).WithTags(b) sends [a, b].
            if (tags == null || !System.Linq.Enumerable.Any(tags))
                return this;
            return new AvalancheBlockingRequestWithBody<T>(
                this._connection,
                this._command,
                this._predicate,
                this._format,
                this._tags?.Concat(tags) ?? tags,
                this._requestBody,
                this._contentType,
                this._requireAuthentication);
        }

        public static AvalancheBlockingRequestWithBody<T> operator &(AvalancheBlockingRequestWithBody<T> query, Expression<Func<T, bool>> predicate)
        {
            // A null predicate leaves the request unchanged.
            return query.WhereIf(predicate != null, predicate);
        }

        public System.Collections.Generic.IEnumerable<R> Select<R>(Expression<Func<T, R>> selector)
        {
            // The format in effect, possibly set through AsFormat, drives both deserialization and
            // parameter conversion.
            var deserializer = AvalancheDeserializer.CreateDeserializer(this._format, selector);

            var parameters = ParameterUtils.ParametersFromExpression(_predicate, _format);

            // Sending happens in the response constructor, so the returned sequence already holds
            // the results when Select returns.
            return new AvalancheBlockingResponse<T, R>(this._connection, this._command, parameters, deserializer, this._format, this._tags, this._requestBody, this._contentType, this._requireAuthentication);
        }

        /// <summary>
        /// Builds the async counterpart with identical state, without sending.
        /// </summary>
        public AvalancheRequestWithBody<T> Async => new AvalancheRequestWithBody<T>(this._connection, this._command, this._predicate, this._format, this._tags, this._requestBody, this._contentType, this._requireAuthentication);

        public AvalancheBlockingRequestWithBody<T> AsFormat(RequestFormat requestFormat)
        {
            // Only the format is replaced; the body and content type are kept.
            return new AvalancheBlockingRequestWithBody<T>(this._connection, this._command, this._predicate, requestFormat, this._tags, this._requestBody, this._contentType, this._requireAuthentication);
        }
    }
}
