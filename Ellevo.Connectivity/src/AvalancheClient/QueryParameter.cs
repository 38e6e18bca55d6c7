using System;
using System.Linq;

namespace Ellevo.Connectivity.AvalancheClient
{
    /// <summary>
    /// Query parameter
    /// </summary>
    public struct QueryParameter
    {
        /// <summary>
        /// Name of the parameter
        /// </summary>
        public readonly string Name;
        /// <summary>
        /// Value of the parameter
        /// </summary>
        public readonly string Value;
        /// <summary>
        /// Type of the parameter
        /// </summary>
        public readonly ParameterType Type;

        private const string Quote = "\"";
        private const string BoundaryPrefix = "--"; /*RFC2616*/

        /// <summary>
        /// Create new <see cref="QueryParameter"/>.
        /// </summary>
        /// <param name="name">Name of the name value query string parameter in Avalanche.</param> 
        /// <param name="value">Value parameter.</param>
        /// <param name="type">Type of the parameter.</param>
        public QueryParameter(string name, string value, ParameterType type)
        {
            Name = name;
            Value = value;
            Type = type;
        }

        /// <summary>
        /// Checks the QueryParameter name for validity.
        /// The checks are not exhaustive, but allow us to fail faster and with a nicer error.
        /// Most other failures would end up being constructed client side, and/or be returned back from
        /// the Avalanche Services as a "MISSING or UNKNOWN..." failure.
        /// </summary>
        /// <returns><c>true</c> if the parameter name is valid form; <c>false</c> otherwise.</returns>
        public bool IsValid()
        {
            return IsValidName(Name, Type);
        }

        /// <summary>Determines whether the specified name is a valid QueryParameter.</summary>
        /// <param name="name">The name of a query parameter.</param>
        /// <param name="type">The type of the parameter.</param>
        /// <returns>
        /// 	<c>true</c> if the specified name is valid; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsValidName(String name, ParameterType type)
        {
            if (String.IsNullOrWhiteSpace(name))
                return false;

            if (type == ParameterType.Auto || type == ParameterType.Body)
            {
                if (name.Contains(Quote) || name == BoundaryPrefix)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Returns string representation of this instance.
        /// </summary>
        /// <returns>String representation of this instance.</returns>
        public override string ToString()
        {
            return Name + "=" + Value;
        }
    }
}
