/*
 * Holds the key/value parameters the server sends to the client, with keys matched
 * case-insensitively and values trimmed as they are stored. Instances come from From, which hands
 * back a new empty object for empty input, and can then be merged in place by UnionWith or
 * OverrideFrom. Callers read values raw, through a parser delegate, as a nullable bool, or as a
 * URL with a fallback. The endpoint properties build URLs from a proxy base plus paths that fall
 * back to built-in defaults when the server sends none.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using QuadeRex;
using QuadeRex.Collections;

namespace Ellevo.Connectivity.IpcClient
{
    public sealed class ServerParameterSet
    {
        /// <summary>
        /// Parameter names the client knows; their mixed casing does not matter because every
        /// lookup ignores case.
        /// </summary>
        public static class KnownKeys
        {
            public const string Fundamentals = "Fundamentals";
            public const string CurveActions = "CurveActions";
            public const string SphereActions = "SphereActions";
            public const string Proprietary = "Proprietary";
            public const string DataHubEnabled = "DataHubEnabled";
            public const string AssistantToolInfo = "AssistantToolInfo";
            public const string TrackedEvents = "TRACK_UI_EVENTS";
            public const string FeatureTrackConfig = "FEATURE_TRACK_CONFIG";
            public const string SymbolTreeServiceConfig = "SYMBOL_TREE_SERVICE";
            public const string ProductVersionsServiceUri = "PRODUCT_VERSIONS_SERVICE";
            public const string FeatureFlags = "FEATURE_FLAGS";
            public const string OidcAuthority = "OidcAuthority";
            public const string SphereBaseUrl = "SphereUrl";
            public const string PublicParamsUrl = "PUBLIC_PARAMS_URL";
            public const string RequiresCreation = "RequiresCreation";
            public const string MvApiProxyUrl = "MvApiProxyUrl";
            public const string SsoParametersPath = "SsoParametersPath";
            public const string AutoEnrollPath = "AutoEnrollPath";
        }

        private readonly Dictionary<string, string> _parameters = new Dictionary<string, string>();

        private ServerParameterSet(IEnumerable<KeyValuePair<string, string>> parameters)
        {
            // Replaces the initializer's case-sensitive dictionary, so "sphereurl" and "SphereUrl"
            // name the same entry.
            _parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Overwrite mode means that when the input repeats a key, in any casing, the last
            // value wins.
            AddValues(parameters, overwrite: true);
        }

        /// <summary>
        /// Stores each value trimmed and keeps null as null. With overwrite every pair is written;
        /// without it only keys not yet present are added. For example, existing A=1 merged with
        /// A=2 keeps 1, and for keys repeated in the input the first one wins.
        /// </summary>
        private void AddValues(IEnumerable<KeyValuePair<string, string>> parameters, bool overwrite)
        {
            if (overwrite)
            {
                foreach (var kvp in parameters)
                {
                    _parameters[kvp.Key] = kvp.Value?.Trim();
                }
            }
            else
            {
                foreach (var kvp in parameters)
                {
                    if (!_parameters.ContainsKey(kvp.Key))
                    {
                        _parameters[kvp.Key] = kvp.Value?.Trim();
                    }
                }
            }
        }


        /// <summary>
        /// Gets the parameter value for the specified key from the underlying dictionary.
        /// </summary>
        /// <param name="key">The key identifying the parameter to retrieve.</param>
        /// <returns>
        /// The parameter value stored for <paramref name="key"/>.
        /// </returns>
        /// <exception cref="ArgumentNullException"><paramref name="key"/> is null.</exception>
        /// <exception cref="KeyNotFoundException"><paramref name="key"/> is not present.</exception>
        public string GetRaw(string key)
        {
            return _parameters[key];
        }

        /// <summary>
        /// Gets a read-only view of the configured server parameters.
        /// </summary>
        /// <returns>An <see cref="IReadOnlyDictionary{TKey, TValue}"/> containing all parameter name/value pairs.</returns>
        public IReadOnlyDictionary<string, string> Parameters => _parameters;

        /// <summary>
        /// Tries to retrieve the raw (untyped, unparsed) value for the specified parameter key.
        /// </summary>
        /// <param name="key">The parameter key to look up.</param>
        /// <param name="rawValue">
        /// When this method returns, contains the raw value associated with <paramref name="key"/> if found; otherwise, <see langword="null"/>.
        /// </param>
        /// <returns><see langword="true"/> if a matching value was found; otherwise, <see langword="false"/>.</returns>
        public bool TryGetRaw(string key, out string rawValue)
        {
            // Uses the case-insensitive dictionary directly; rawValue may be null when a null
            // value was stored, and the method still returns true.
            return _parameters.TryGetValue(key, out rawValue);
        }

        /// <summary>
        /// Gets the value for the specified key by retrieving its raw value and converting it using the provided parser.
        /// </summary>
        /// <typeparam name="T">The type of the value to parse and return.</typeparam>
        /// <param name="key">The name of the parameter to retrieve.</param>
        /// <param name="parser">The function used to convert the raw parameter value into <typeparamref name="T"/>.</param>
        /// <returns>The value returned by <paramref name="parser"/> for the raw value of <paramref name="key"/>.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="key"/> is <see langword="null"/>.</exception>
        public T Get<T>(string key, ServerParameterParser<T> parser)
        {
            // A missing key throws KeyNotFoundException through GetRaw before the parser is
            // called; exceptions from the parser also pass through.
            string raw = GetRaw(key);
            return parser(raw);
        }
        /// <summary>
        /// Attempts to get the value associated with the specified key and converts it to <typeparamref name="T"/> using the provided parser.
        /// </summary>
        /// <typeparam name="T">The type to convert the raw value to.</typeparam>
        /// <param name="key">The key to look up.</param>
        /// <param name="parser">The delegate used to parse the raw string value into <typeparamref name="T"/>.</param>
        /// <param name="value">When this method returns, contains the parsed value if the key exists; otherwise, the default value of <typeparamref name="T"/>.</param>
        /// <returns><see langword="true"/> if the key was found; otherwise, <see langword="false"/>.</returns>
        public bool TryGet<T>(string key, ServerParameterParser<T> parser, out T value)
        {
            if (TryGetRaw(key, out string raw))
            {
                // True means only that the key exists. The parser runs on the stored value, which
                // may be null, its result is returned as is, and a parser exception propagates.
                value = parser(raw);
                return true;
            }

            value = default;
            return false;
        }

        /// <summary>
        /// Tries to get the boolean value for the specified key by retrieving its raw value and parsing it as a boolean.
        /// </summary>
        /// <param name="key">The key whose value should be parsed as a boolean.</param>
        /// <returns>The parsed boolean value if the key exists and can be converted; otherwise <see langword="null"/>.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="key"/> is <see langword="null"/>.</exception>
        public bool? TryGetBool(string key)
        {
            if (TryGetRaw(key, out string rawValue))
            {
                // A missing key gives null here without parsing; what a present but unreadable
                // value gives is decided by TryParseInvariantBool.
                return ServerSetHelpers.TryParseInvariantBool(rawValue);
            }
            return null;
        }

        /// <summary>
        /// Attempts to retrieve a raw URL parameter value for the specified key.
        /// If the parameter is not present or is empty, returns a provided fallback value (or <see langword="null"/> when no fallback is supplied).
        /// </summary>
        /// <param name="key">The name of the parameter to retrieve.</param>
        /// <param name="fallback">Optional value to return when the parameter does not exist or its value is empty.</param>
        /// <returns>
        /// The raw parameter value associated with <paramref name="key"/> if it exists and is non-empty; otherwise, <paramref name="fallback"/> (or <see langword="null"/>).
        /// </returns>
        /// <exception cref="ArgumentNullException"><paramref name="key"/> is <see langword="null"/>.</exception>
        public string TryGetUrl(string key, string fallback = null)
        {
            // Because values are trimmed on the way in, a whitespace-only value is empty here and
            // also yields the fallback.
            if (TryGetRaw(key, out string value) && string.IsNullOrEmpty(value) == false)
            {
                return value;
            }
            return fallback;
        }

        /// <summary>
        /// Merges additional key/parameter pairs into this <see cref="ServerParameterSet"/>.
        /// </summary>
        /// <param name="pairs">The key/parameter pairs to union with the existing set.</param>
        /// <param name="overrideExisting">
        /// If <see langword="true"/>, values from <paramref name="pairs"/> will overwrite existing parameters with the same key.
        /// If <see langword="false"/>, existing parameters are preserved and only missing keys will be added from <paramref name="pairs"/>.
        /// </param>
        public void UnionWith(IEnumerable<KeyValuePair<string, string>> pairs, bool overrideExisting = false)
        {
            // Defaults to keeping existing values; pass true to overwrite them as OverrideFrom
            // does, though only OverrideFrom returns early on a null sequence.
            AddValues(pairs, overrideExisting);
        }

        /// <summary>
        /// Updates the parameter set by overriding existing parameters with the provided values.
        /// For each parameter in <paramref name="parameters"/>, the corresponding existing parameter value is replaced.
        /// </summary>
        /// <param name="parameters">The sequence of parameter name/value pairs used to override the current parameter set.</param>
        public void OverrideFrom(IEnumerable<KeyValuePair<string, string>> parameters)
        {
            // A null sequence does nothing; otherwise every pair replaces or adds its key, trimmed
            // like the values passed to the constructor.
            if (parameters == null) { return; }
            foreach (var kvp in parameters)
            {
                _parameters[kvp.Key] = kvp.Value?.Trim();
            }
        }

        /// <summary>
        /// Produces a human-readable string dump of all server parameters.
        /// </summary>
        /// <param name="header">Optional header text to prefix the dump; defaults to "Server parameters" when <see langword="null"/>.</param>
        /// <returns>
        /// A multi-line string containing the header and each parameter key/value pair, or a header line with no parameters when the set is empty.
        /// </returns>
        public string Dump(string header)
        {
            if (header == null)
            {
                header = "Server parameters";
            }

            if (_parameters.Count == 0)
            {
                return header + ": <None>";
            }

            var sb = new StringBuilder(header);
            // Example: header "Server parameters" with two entries gives "Server parameters (2):",
            // then one tab-indented "key : value" line for each entry; a null value leaves the
            // text after the colon empty.
            sb.AppendLine($" ({_parameters.Count}):");
            foreach (var kvp in _parameters)
            {
                sb.Append('\t').Append(kvp.Key).Append(" : ").AppendLine(kvp.Value);
            }
            return sb.ToString();
        }


        /// <summary>
        /// Creates a <see cref="ServerParameterSet"/> from the given key/value pairs.
        /// </summary>
        /// <param name="pairs">The key/value pairs to initialize the server parameter set with.</param>
        /// <returns>An empty <see cref="ServerParameterSet"/> when <paramref name="pairs"/> contains no elements; otherwise, a new instance populated with the provided pairs.</returns>
        public static ServerParameterSet From(IEnumerable<KeyValuePair<string, string>> pairs)
        {
            // Every empty input returns a new empty object, so merging into it leaves Empty untouched.
            if (pairs.IsEmpty())
            {
                return new ServerParameterSet(EmptyEnumerable<KeyValuePair<string, string>>.Instance);
            }
            return new ServerParameterSet(pairs);
        }

        // Known parameters:
        public string OidcAuthority => GetParameterValue(ServerParameterSet.KnownKeys.OidcAuthority, "");

        /// <summary>
        /// These three fall back to built-in defaults only when the key is absent or its value is
        /// null; a present empty value is used as is.
        /// </summary>
        private string MvApiUrl => GetParameterValue(ServerParameterSet.KnownKeys.MvApiProxyUrl, "https://api-proxy.prod.example");
        private string SsoParametersPath => GetParameterValue(ServerParameterSet.KnownKeys.SsoParametersPath, "/ssoapi/v1/sso_parameters");
        private string AutoEnrollPath => GetParameterValue(ServerParameterSet.KnownKeys.AutoEnrollPath, "/ssoapi/v1/permissions/torririx/enrollment/principal");

        /// <summary>
        /// Trailing slashes are cut from the base only. A base ending in '/' plus the default path,
        /// which starts with '/', therefore gives exactly one slash, while a path without a leading
        /// '/' is appended directly.
        /// </summary>
        public string PublicParamsUrl => MvApiUrl.TrimEnd('/') + SsoParametersPath;
        public string AutoEnrollUrl => MvApiUrl.TrimEnd('/') + AutoEnrollPath;
        /// <summary>
        /// The value is compared ordinally with lowercase "true". A stored " true " counts after
        /// trimming, but "True" or "1" does not, and a missing key gives false.
        /// </summary>
        public bool ShouldAutoenroll => _parameters.Where(x => string.Compare(x.Key, ServerParameterSet.KnownKeys.RequiresCreation, ignoreCase: true) == 0).Select(x => x.Value).FirstOrDefault() == "true";

        /// <summary>
        /// Scans the entries with string.Compare ignoring case instead of using the dictionary
        /// lookup; a missing key or a null stored value returns defaultValue.
        /// </summary>
        private string GetParameterValue(string key, string defaultValue)
        {
            return _parameters
                    .Where(x => string.Compare(x.Key, key, ignoreCase: true) == 0)
                    .Select(x => x.Value)
                    .FirstOrDefault() ?? defaultValue;
        }

        /// <summary>
        /// Created once through the private constructor, so it uses the same case-insensitive
        /// dictionary as any other instance.
        /// </summary>
        public static ServerParameterSet Empty { get; } = new ServerParameterSet(EmptyEnumerable<KeyValuePair<string, string>>.Instance);
    }
}
