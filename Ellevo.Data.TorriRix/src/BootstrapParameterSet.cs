/*
 * Holds a named set of bootstrap values and turns them into key/value pairs. The second class
 * pairs a parameter set name with a user agent id and gets its display name from
 * BootstrapUserAgent.
 */
using System;
using System.Collections.Generic;

namespace Ellevo.Data.TorriRix
{
    public class BootstrapParameterSet
    {
        public string Name { get; set; }
        public string Environment { get; set; }
        public string MT { get; set; }
        public string Avalanche { get; set; }
        public string LocalSymbols { get; set; }

        /// <summary>
        /// Name is set through the name-only constructor, and LocalSymbols is always set to "1".
        /// The name-only constructor leaves all four values null.
        /// </summary>
        public BootstrapParameterSet(string name, string environment, string mt, string avalanche) : this(name)
        {
            Environment = environment;
            MT = mt;
            Avalanche = avalanche;
            LocalSymbols = "1";
        }

        public BootstrapParameterSet(string name)
        {
            Name = name;
        }

        /// <summary>
        /// Builds a new list on each call, in the fixed order ENV, MT, AVALANCHE, LOCAL_SYMBOLS.
        /// Null properties give pairs with null values.
        /// </summary>
        public List<KeyValuePair<string, string>> GetParameters()
        {
            return new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("ENV", Environment),
                new KeyValuePair<string, string>("MT", MT),
                new KeyValuePair<string, string>("AVALANCHE", Avalanche),
                new KeyValuePair<string, string>("LOCAL_SYMBOLS", LocalSymbols)
            };
        }

        /// <summary>
        /// Copies the four values but not Name, so the target keeps its own name.
        /// </summary>
        public void CopyParameters(BootstrapParameterSet source)
        {
            Environment = source.Environment;
            MT = source.MT;
            Avalanche = source.Avalanche;
            LocalSymbols = source.LocalSymbols;
        }
    }

    public class BootstrapParameterSetAndUserAgent
    {
        public string ParameterSet {  get; set; }
        public string UserAgentId {  get; set; }

        public string UserAgentName { get { return BootstrapUserAgent.GetUserAgentName(UserAgentId); } }
    }
}
