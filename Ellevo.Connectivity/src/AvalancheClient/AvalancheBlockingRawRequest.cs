/*
 * Builds a chainable blocking raw request from a connection, command, format, method, combined
 * predicate and tags. Where, WithTags and AsFormat each return a new instance with one part
 * changed, and WhereIf and WithTags return this when there is nothing to add. Select turns the
 * predicate into query parameters, rejects any parameter whose name is invalid, and passes
 * everything with a raw deserializer to an AvalancheBlockingRawResponse. The Async property copies
 * the same state into an AvalancheRawRequest.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Collections.Generic;
using Ellevo.Connectivity.IpcClient;

namespace Ellevo.Connectivity.AvalancheClient
{
    public class AvalancheBlockingRawRequest<T>
    {
        private readonly IAvalancheConnection _connection;
        private readonly string _command;
        private readonly Expression<Func<T, bool>> _predicate;
        private readonly RequestFormat _format;
        private readonly RequestMethod _method;
        private readonly AvalancheRequestTag[] _tags;

        /// <summary>
        /// Public entry point: starts with no predicate and no tags, and throws on a null
        /// connection or a null or empty command.
        /// </summary>
        public AvalancheBlockingRawRequest(IAvalancheConnection connection, string command, RequestFormat format, RequestMethod method)
        {
            _connection = connection ?? throw new ArgumentNullException(nameof(connection));
            if (string.IsNullOrEmpty(command))
            {
                throw new ArgumentException(command);
            }
            _command = command;
            _format = format;
            _method = method;
        }

        /// <summary>
        /// Used by the chaining methods to carry over state; runs the public constructor first, so
        /// the same argument checks apply.
        /// </summary>
        internal AvalancheBlockingRawRequest(IAvalancheConnection connection, string command,
                                             Expression<Func<T, bool>> predicate, RequestFormat format, RequestMethod method, IEnumerable<AvalancheRequestTag> tags)
            : this(connection, command, format, method)
        {
            _predicate = predicate;
            // Copies the tags into an array, so a lazy Concat from WithTags is evaluated once
            // here.
            _tags = tags?.ToArray();
        }

        public AvalancheBlockingRawRequest<T> Where(Expression<Func<T, bool>> predicate)
        {
            // Joins the existing predicate and the new one through PredicateUtils.And, so
            // successive Where calls accumulate conditions on a new instance.
            var newPredicate = PredicateUtils.And(_predicate, predicate);
            return new AvalancheBlockingRawRequest<T>(_connection, _command, newPredicate, _format, _method, _tags);
        }

        public AvalancheBlockingRawRequest<T> WhereIf(bool condition, Expression<Func<T, bool>> predicate)
        {
            if (!condition)
            {
                return this;
            }
            return Where(predicate);
        }

        public AvalancheBlockingRawRequest<T> WithTags(params AvalancheRequestTag[] tags)
        {
            if (tags == null || !tags.Any())
            {
                return this;
            }
            // Appends the new tags after the existing ones, e.g. existing [a] plus [b] gives [a,
            // b]; with no existing tags the Concat branch gives null and ?? falls back to the new
            // tags alone.
            return new AvalancheBlockingRawRequest<T>(_connection, _command, _predicate, _format, _method, (_tags != null ? _tags.Concat(tags) : null) ?? tags);
        }

        public AvalancheBlockingRawRequest<T> AsFormat(RequestFormat requestFormat)
        {
            return new AvalancheBlockingRawRequest<T>(_connection, _command, _predicate, requestFormat, _method, _tags);
        }

        public IAvalancheResponse<string> Select()
        {
            return Select<string>();
        }

        public IAvalancheResponse<R> Select<R>()
        {
            // Creates the raw deserializer for R before any parameters are built; the no-argument
            // Select uses string.
            var deserializerFunc = AvalancheDeserializer.CreateRawDeserializer<R>();
            IEnumerable<QueryParameter> parameters = Enumerable.Empty<QueryParameter>();
            if (_predicate != null)
            {
                // The predicate is always converted with RequestFormat.Json, whatever _format
                // holds; _format is passed on separately to the response.
                var converter = new ExpressionToParameters<T>(RequestFormat.Json);
                // ToList evaluates the conversion once, so the validation loop and the response
                // see the same parameters.
                parameters = converter.ConvertExpression(_predicate).ToList();
            }
            foreach (var parameter in parameters)
            {
                if (!parameter.IsValid())
                {
                    // Throws before any response is created when one parameter name fails IsValid.
                    throw new ArgumentException(string.Format("Invalid query parameter name: {0}", parameter.Name));
                }
            }
            return new AvalancheBlockingRawResponse<T, R>(_connection, _command, parameters, deserializerFunc, _format, _method, _tags);
        }

        public static AvalancheBlockingRawRequest<T> operator &(AvalancheBlockingRawRequest<T> query, Expression<Func<T, bool>> predicate)
        {
            // Makes query & predicate add a condition, and a null predicate returns the same query
            // unchanged.
            return query.WhereIf(predicate != null, predicate);
        }

        public AvalancheRawRequest<T> Async
        {
            get { return new AvalancheRawRequest<T>(_connection, _command, _predicate, _format, _method, _tags); }
        }
    }
}
