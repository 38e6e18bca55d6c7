using System.Collections.Generic;
using QuadeRex.Diagnostics;

namespace Ellevo.Data.TorriRix
{
    /// <summary>
    /// Various helper functions to be used with Avalanche bootstrap query (BootstrapQueries class).
    /// Most methods here are suitable to be used with LINQ (they return TryGetValue-like results) 
    /// and make processing of bootstrap parameters much simpler.
    /// </summary>
    public static class BootstrapParameterHelpers
    {
        /// <summary>
        /// Returns a valid parameter object if the given parameter is none Nullable and has a valid key/value pair.
        /// </summary>
        /// <param name="parameter">A parameter.</param>
        /// <returns>
        /// Parameter object if the given parameter is valid, otherwise a Nullable.
        /// </returns>
        public static KeyValuePair<string, string>? TryGetValidParameter(this KeyValuePair<string, string> parameter)
        {
            if (string.IsNullOrEmpty(parameter.Key) || parameter.Value == null)
            {
                return null;
            }

            return parameter;
        }
    }
}
