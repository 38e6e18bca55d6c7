using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace Ellevo.Connectivity.AvalancheClient
{
    // <summary>
    // Provides conversion from an expression to a collection of Avalanche query parameters.
    // </summary>
    internal static class ParameterUtils
    {
        // <summary>
        // Converts an expression into a collection of Avalanche parameters.
        // This is typically used for constructing client-side query string from a predicate expression.
        // </summary>
        // <param name="predicate">Predicate expression or null.</param> 
        // <typeparam name="T">DTO type for the predicate expression.</typeparam>
        // <returns>Collection of Avalanche query string parameters</returns>
        public static IEnumerable<QueryParameter> ParametersFromExpression<T>(this Expression<Func<T, bool>> predicate, RequestFormat format)
        {
            IEnumerable<QueryParameter> parameters = Enumerable.Empty<QueryParameter>();

            if (predicate != null)
            {
                var translator = new ExpressionToParameters<T>(format);
                parameters = translator.ConvertExpression(predicate).ToList();
            }

            // Ensure result is valid before returning
            foreach (QueryParameter p in parameters)
            {
                if (!p.IsValid())
                {
                    throw new ArgumentException("Invalid query parameter name: " + p.Name, "predicate");
                }
            }

            return parameters;
        }
    }
}
