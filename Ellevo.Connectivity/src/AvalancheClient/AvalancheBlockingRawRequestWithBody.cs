/*
 * Builds a blocking raw request that carries a body, as an immutable chain. Where, WhereIf, the &
 * operator, WithTags and AsFormat each return a fresh instance that copies the connection,
 * command, method, tags, body and content type, changing only the value they alter. Nothing is
 * sent until Select. Select turns the predicate into query parameters, checks them and hands
 * everything to AvalancheBlockingRawResponse, whose constructor runs the request at once. Async
 * copies the same state into the non-blocking AvalancheRawRequestWithBody without sending.
 */
using System;
using System.Linq;
using System.Linq.Expressions;

namespace Ellevo.Connectivity.AvalancheClient
{
    public class AvalancheBlockingRawRequestWithBody<T>
    {
        readonly IAvalancheConnection _connection;
        readonly string _command;
        readonly Expression<Func<T, bool>> _predicate;
        readonly RequestFormat _format;
        /// <summary>
        /// Stays Post for instances made by the public constructor; only the internal constructor
        /// can replace it.
        /// </summary>
        readonly RequestMethod _method = RequestMethod.Post;
        readonly AvalancheRequestTag[] _tags;
        readonly string _requestBody;
        readonly string _contentType;

        /// <summary>
        /// bodyFormat is stored as the content type, while the predicate, tags and body start as
        /// null.
        /// </summary>
        public AvalancheBlockingRawRequestWithBody(IAvalancheConnection connection, string command, RequestFormat format, string bodyFormat)
        {
            this._connection = connection ?? throw new ArgumentNullException("connection");
            if (string.IsNullOrEmpty(command)) throw new ArgumentException(command);
            this._command = command;
            this._format = format;
            this._contentType = bodyFormat;
        }

        internal AvalancheBlockingRawRequestWithBody(IAvalancheConnection connection, string command, Expression<Func<T, bool>> predicate, RequestFormat format, RequestMethod method, System.Collections.Generic.IEnumerable<AvalancheRequestTag> tags, string body, string contentType)
            : this(connection, command, format, contentType)
        {
            this._method = method;
            this._predicate = predicate;
            // Copying to an array evaluates a lazy Concat from WithTags once, so each instance
            // holds a fixed tag list.
            this._tags = tags is null ? null : System.Linq.Enumerable.ToArray(tags);
            this._requestBody = body;
        }

        public AvalancheBlockingRawRequestWithBody<T> Where(Expression<Func<T, bool>> predicate)
        {
            // The new clause is joined to the existing predicate with PredicateUtils.And; this
            // instance is left unchanged and a copy is returned.
            Expression<Func<T, bool>> predicate2 = Ellevo.Connectivity.IpcClient.PredicateUtils.And(_predicate, predicate);
            return new AvalancheBlockingRawRequestWithBody<T>(_connection, _command, predicate2, _format, _method, _tags, this._requestBody, this._contentType);
        }

        public AvalancheBlockingRawRequestWithBody<T> WhereIf(bool condition, Expression<Func<T, bool>> predicate)
        {
            if (!condition)
                return this;
            return Where(predicate);
        }

        public AvalancheBlockingRawRequestWithBody<T> WithTags(params AvalancheRequestTag[] tags)
        {
            // Null or empty tag lists return the same instance. Otherwise new tags are appended
            // after existing ones without de-duplication: tags [a] plus WithTags(b, a) gives [a,
            // b, a].
            if (tags == null || !System.Linq.Enumerable.Any(tags))
                return this;
            return new AvalancheBlockingRawRequestWithBody<T>(
                this._connection,
                this._command,
                this._predicate,
                this._format,
                this._method,
                this._tags?.Concat(tags) ?? tags,
                this._requestBody,
                this._contentType);
        }

        public AvalancheBlockingRawRequestWithBody<T> AsFormat(RequestFormat requestFormat)
        {
            return new AvalancheBlockingRawRequestWithBody<T>(this._connection, this._command, this._predicate, requestFormat, this._method, this._tags, this._requestBody, this._contentType);
        }

        public IAvalancheResponse<string> Select()
        {
            return this.Select<string>();
        }

        public IAvalancheResponse<R> Select<R>()
        {
            // The raw deserializer reads the response stream as R directly instead of projecting T
            // through a selector.
            var deserializer = AvalancheDeserializer.CreateRawDeserializer<R>();

            var parameters = System.Linq.Enumerable.Empty<QueryParameter>();
            if (_predicate != null)
            {
                // The predicate is converted with the Json request format, and ToList runs the
                // conversion once so the list validated below is the same one sent.
                var converter = new ExpressionToParameters<T>(RequestFormat.Json);
                parameters = System.Linq.Enumerable.ToList(converter.ConvertExpression(this._predicate));
            }

            foreach (var parameter in parameters)
            {
                // Any parameter failing IsValid aborts with an ArgumentException naming it, before
                // any request is made.
                if (!parameter.IsValid())
                    throw new ArgumentException(string.Format("Invalid query parameter name: {0}", parameter.Name));
            }

            // The response constructor sends the request synchronously, so this call blocks until
            // the reply has been read.
            return new AvalancheBlockingRawResponse<T, R>(this._connection, this._command, parameters, deserializer, this._format, this._method, this._tags, this._requestBody, this._contentType);
        }

        /// <summary>
        /// Builds the async counterpart from the same state; no request is sent here.
        /// </summary>
        public AvalancheRawRequestWithBody<T> Async => new AvalancheRawRequestWithBody<T>(this._connection, this._command, this._predicate, this._format, this._method, this._tags, this._requestBody, this._contentType);

        public static AvalancheBlockingRawRequestWithBody<T> operator &(AvalancheBlockingRawRequestWithBody<T> query, Expression<Func<T, bool>> predicate)
        {
            // A null predicate leaves the query as is, so q & null returns q itself.
            return query.WhereIf(predicate != null, predicate);
        }
    }
}
