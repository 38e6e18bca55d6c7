/*
 * Describes a blocking query for a command. The connection, command, format, method, tags and
 * authentication flag are set at construction, and Where, WhereIf, the & operator, WithTags and
 * AsFormat each return a new instance with one of those values changed. Select converts the
 * predicate into query parameters using the request's own format, validates them, and builds a
 * deserializer from the selector. It then creates an AvalancheBlockingResponse, which sends the
 * request inside its constructor. Async copies the state into the non-blocking AvalancheRequest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace Ellevo.Connectivity.AvalancheClient
{
    public class AvalancheBlockingRequest<T>
    {
        readonly IAvalancheConnection _connection;
        readonly string _command;
        readonly Expression<Func<T, bool>> _predicate;
        readonly RequestFormat _format;
        readonly RequestMethod _method;
        readonly AvalancheRequestTag[] _tags;
        readonly bool _requireAuthentication;

        /// <summary>
        /// connection must be non-null and command non-empty; requireAuthentication defaults to
        /// true and is carried into every copy.
        /// </summary>
        public AvalancheBlockingRequest(IAvalancheConnection connection, string command, RequestFormat format, RequestMethod method, bool requireAuthentication = true)
        {
            this._connection = connection ?? throw new ArgumentNullException("connection");
            if (string.IsNullOrEmpty(command)) throw new ArgumentException(command);
            this._command = command;
            this._format = format;
            this._method = method;
            this._requireAuthentication = requireAuthentication;
        }

        internal AvalancheBlockingRequest(IAvalancheConnection connection, string command, Expression<Func<T, bool>> predicate, RequestFormat format, RequestMethod method, IEnumerable<AvalancheRequestTag> tags, bool requireAuthentication = true)
            : this(connection, command, format, method, requireAuthentication)
        {
            this._predicate = predicate;
            // Materialising the tags fixes a lazy Concat from WithTags at this point.
            this._tags = tags is null ? null : System.Linq.Enumerable.ToArray(tags);
        }

        public IAvalancheBlockingResponse<R> Select<R>(Expression<Func<T, R>> selector)
        {
            // The selector decides both what is read from the response and the element type R.
            var deserializer = AvalancheDeserializer.CreateDeserializer(this._format, selector);

            var parameters = System.Linq.Enumerable.Empty<QueryParameter>();
            if (_predicate != null)
            {
                var converter = new ExpressionToParameters<T>(this._format);
                // ToList evaluates the conversion once, so validation and sending use the same
                // list; with no predicate the list stays empty.
                parameters = System.Linq.Enumerable.ToList(converter.ConvertExpression(this._predicate));
            }

            foreach (var parameter in parameters)
            {
                // A single invalid parameter name aborts with ArgumentException before any request
                // is made.
                if (!parameter.IsValid()) throw new ArgumentException(string.Format("Invalid query parameter name: " + parameter.Name));
            }

            // The request is sent during this construction, so Select blocks and the returned
            // object already holds its results.
            return new AvalancheBlockingResponse<T, R>(this._connection, this._command, parameters, deserializer, this._format, _method, this._tags, this._requireAuthentication);
        }

        public AvalancheBlockingRequest<T> Where(Expression<Func<T, bool>> predicate)
        {
            // PredicateUtils.And merges the new clause with the current one, and the original
            // request is not modified.
            Expression<Func<T, bool>> predicate2 = Ellevo.Connectivity.IpcClient.PredicateUtils.And(_predicate, predicate);
            return new AvalancheBlockingRequest<T>(_connection, _command, predicate2, _format, _method, _tags, _requireAuthentication);
        }

        public AvalancheBlockingRequest<T> WhereIf(bool condition, Expression<Func<T, bool>> predicate)
        {
            if (!condition)
                return this;
            return Where(predicate);
        }

        public AvalancheBlockingRequest<T> WithTags(params AvalancheRequestTag[] tags)
        {
            // Null or empty input returns this instance; otherwise the new tags follow the
            // existing ones, with duplicates kept.
            if (tags == null || !System.Linq.Enumerable.Any(tags))
                return this;
            return new AvalancheBlockingRequest<T>(
                this._connection,
                this._command,
                this._predicate,
                this._format,
                this._method,
                this._tags?.Concat(tags) ?? tags,
                this._requireAuthentication);
        }

        public static AvalancheBlockingRequest<T> operator &(AvalancheBlockingRequest<T> query, Expression<Func<T, bool>> predicate)
        {
            // A null predicate is ignored and the same query is returned.
            return query.WhereIf(predicate != null, predicate);
        }

        /// <summary>
        /// Creates the async counterpart with the same state, without sending.
        /// </summary>
        public AvalancheRequest<T> Async => new AvalancheRequest<T>(this._connection, this._command, this._predicate, this._format, this._method, this._tags, this._requireAuthentication);

        public AvalancheBlockingRequest<T> AsFormat(RequestFormat requestFormat)
        {
            // Only the format changes; Select uses it for both parameter conversion and
            // deserialization.
            return new AvalancheBlockingRequest<T>(this._connection, this._command, this._predicate, requestFormat, this._method, this._tags, this._requireAuthentication);
        }
    }
}
