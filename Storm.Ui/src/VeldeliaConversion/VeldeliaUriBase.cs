#region using

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using WellaRio.MC.Common.Tools;

#endregion

namespace Storm.Ui.VeldeliaConversion
{
    /// <summary>
    /// Holds one parsed URI; the fragment array always has the same length as the defaults array,
    /// so each slot index lines up with its default.
    /// </summary>
    public class VeldeliaUriBase
    {
        /// <summary>
        /// Option bits combined into _Flags; each constant uses a separate bit so they can be
        /// OR-ed.
        /// </summary>
        protected internal const int URI_NONE = 0x00;
        protected internal const int URI_ISREADONLY = 0x01;
        protected internal const int URI_LFISPATH = 0x02;
        protected internal const int URI_SKIPMISSING = 0x04;
        protected internal const int URI_ESCAPEFRAGMENTS = 0x08;
        protected internal const int URI_ESCAPEPARAMETERS = 0x10;
        protected internal const int URI_SORTEDPARAMETERS = 0x20;

        /// <summary>
        /// 0x18 is URI_ESCAPEFRAGMENTS (0x08) plus URI_ESCAPEPARAMETERS (0x10).
        /// </summary>
        protected internal const int URI_ESCAPEALL = 0x18;

        public const char FRAGMENT_DELIMITER = '/';
        public const char PARAMETER_DELIMITER = '&';
        public const char PORT_SEPARATOR = ':';
        public const char IPADDRESS_SEPARATOR = '.';
        public const char COMPONENT_SEPARATOR = '?';
        public const char PARAMVALUE_SEPARATOR = '=';

        public const string PREFIX_DELIMITER = "://";

        private int _Flags;

        public const string URI_SCHEME = "uri";
        public const string HTTP_SCHEME = "http";
        public const string HTTPS_SCHEME = "https";
        public const string WS_SCHEME = "ws";
        public const string WSS_SCHEME = "wss";


        /// <summary>
        /// Matches a parameter key made of word characters or -.@#$% that is preceded by '?' and
        /// followed by '='; the lookarounds keep both delimiters out of the match.
        /// </summary>
        public const string REGEX_PARAMPARSER = @"(?<=\?)[-\w.@#$%]+(?==)";

        private string _Prefix;
        private string[] _Fragments;
        private string[] _Defaults;

        private ConcurrentDictionary<string, string> _Parameters;
        private static Regex _ParamParser;

        protected string Uri;

        protected internal VeldeliaUriBase(string prefix, int flags, params string[] defaults)
        {
            SetUriFormat(prefix, flags, defaults);
        }

        protected internal void SetUriFormat(string prefix, int flags, params string[] defaults)
        {
            Prefix = prefix;
            // With no defaults there is still one slot, holding null, so the fragment array is
            // never empty.
            _Defaults = defaults == null || defaults.Length == 0 ? new string[1] : defaults;
            _Fragments = new string[_Defaults.Length];
            // Reset runs before _Flags is assigned, but it only copies defaults and clears
            // parameters, so it does not read the flags.
            Reset();
            _Flags = flags;
        }

        /// <summary>
        /// Created on first access with an ordinal case-insensitive comparer, so "Key" and "key"
        /// name the same parameter.
        /// </summary>
        protected internal ConcurrentDictionary<string, string> Parameters => _Parameters ?? (_Parameters = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase));

        protected internal string Prefix
        {
            get => _Prefix;
            set
            {
                if (string.CompareOrdinal(_Prefix, value) == 0) return;
                value = GetPrefix(value).Replace(" ", string.Empty);
                if (string.IsNullOrWhiteSpace(value)) value = URI_SCHEME;
                _Prefix = value + PREFIX_DELIMITER;
            }
        }

        public static string GetPrefix(string uri)
        {
            if (uri == null) return null;
            int idx = uri.IndexOf(PREFIX_DELIMITER, StringComparison.Ordinal);
            return idx > -1 ? uri.Substring(0, idx) : uri;
        }

        protected virtual void SetUri(string uri)
        {
            Reset();
            if (string.IsNullOrWhiteSpace(uri)) return;
            Uri = uri;
            string fragments, parameters;
            StripComponents(uri, out fragments, out parameters);
            var values = StripFragments(fragments).Split(FRAGMENT_DELIMITER);
            int i;
            for (i = 0; i < values.Length && i < _Fragments.Length; i++)
                _Fragments[i] = values[i];

            if ((_Flags).HasFlag(URI_LFISPATH) && values.Length > _Fragments.Length)
            {
                for (i = _Fragments.Length; i < values.Length; i++)
                    _Fragments[_Fragments.Length - 1] = string.Concat(_Fragments[_Fragments.Length - 1], @"/", values[i]);
            }

            SetParameters(parameters);
            Validate();
        }

        public virtual void Reset()
        {
            for (int i = 0; i < _Fragments.Length; i++) _Fragments[i] = _Defaults[i];
            _Parameters = null;
        }

        public static bool StripComponents(string value, out string uri, out string parameters)
        {
            uri = string.Empty;
            parameters = string.Empty;
            if (string.IsNullOrWhiteSpace(value)) return false;
            // A '?' split by SplitInTwo wins; the checks below guess from the order of the first
            // '/' and the first '=', so "a/b" is treated as a path and "k=v&x=y" or "k=v/x" as
            // parameters.
            if (value.SplitInTwo(COMPONENT_SEPARATOR, out uri, out parameters)) return true;
            int uriIndex = value.IndexOf(FRAGMENT_DELIMITER);
            int paramIndex = value.IndexOf(PARAMVALUE_SEPARATOR);

            if (uriIndex == -1 && paramIndex == -1)
            {
                uri = value;
                return true;
            }

            if (uriIndex > -1)
            {
                if (paramIndex == -1 || uriIndex < paramIndex)
                {
                    uri = value;
                    return true;
                }
            }

            if (paramIndex > 0)
            {
                if (uriIndex == -1 || uriIndex > paramIndex)
                {
                    parameters = value;
                    return true;
                }
            }

            // Reached only when the text starts with '=', because every other mix of '/' and '='
            // positions is settled by the branches above.
            Match match = ParamParser.Match(value);
            if (match.Success)
            {
                // match.Index - 1 drops the '?' that the regex lookbehind required.
                uri = value.Substring(0, match.Index - 1);
                parameters = value.Substring(match.Index);
            }
            else
            {
                match = ParamParser.Match(COMPONENT_SEPARATOR + value);
                if (match.Success) parameters = value;
                else uri = value;
            }
            // False is returned only for null or whitespace input; every other input yields true.
            return true;
        }

        private static string StripFragments(string uri)
        {
            int idx = uri.IndexOf(PREFIX_DELIMITER, StringComparison.Ordinal);
            if (idx > -1) return uri.Substring(idx + PREFIX_DELIMITER.Length);
            while (uri.StartsWith(FRAGMENT_DELIMITER.ToString())) uri = uri.Substring(1);
            return uri;
        }

        public void SetParameters(string parameters)
        {
            string[] values = StripParameters(parameters).Split(PARAMETER_DELIMITER);
            if (values.Length == 0) return;
            for (int i = 0; i < values.Length; i++)
            {
                int posn = values[i].IndexOf(PARAMVALUE_SEPARATOR);
                // Each pair is split at its first '=', so "a=b=c" stores key "a" with value "b=c";
                // items with no '=' or with '=' at position 0 are skipped.
                if (posn > 0) SetParameter(values[i].Substring(0, posn), values[i].Substring(posn + 1));
            }
        }

        public static string StripParameters(string value)
        {
            StripComponents(value, out _, out string values);
            return values;
        }

        public void SetParameter(string key, string value)
        {
            // An empty value is ignored and leaves any earlier value for the key in place.
            if (string.IsNullOrEmpty(value)) return;
            if (_Flags.HasFlag(URI_ESCAPEPARAMETERS)) value = Escape(value);
            if (Parameters.ContainsKey(key)) Parameters[key] = value;
            else Parameters.TryAdd(key, value);
        }

        public static string Escape(string value)
        {
            try
            {
                // Text that looks like a full URI keeps its reserved characters through
                // EscapeUriString; any other text is escaped as data. If escaping throws, the
                // input is returned unchanged.
                return IsUri(value) ? System.Uri.EscapeUriString(value) : System.Uri.EscapeDataString(value);
            }
            // ReSharper disable once EmptyGeneralCatchClause
            catch
            {
            }
            return value;
        }

        public static bool IsUri(string uri)
        {
            return uri != null && uri.IndexOf(PREFIX_DELIMITER, StringComparison.Ordinal) > 1;
        }

        public static bool IsUri(string uri, string prefix)
        {
            return prefix == null ? IsUri(uri) : uri != null && uri.StartsWith(GetEmptyUri(prefix), StringComparison.OrdinalIgnoreCase);
        }

        public static string GetEmptyUri(string uri)
        {
            if (uri == null) return null;
            int idx = uri.IndexOf(PREFIX_DELIMITER, StringComparison.Ordinal);
            if (idx < 0) return uri + PREFIX_DELIMITER;
            return uri.Length != idx + PREFIX_DELIMITER.Length ? uri.Substring(0, idx + PREFIX_DELIMITER.Length) : uri;
        }

        public virtual void Validate()
        {
            for (int i = 0; i < _Fragments.Length; i++) if (string.IsNullOrWhiteSpace(_Fragments[i])) _Fragments[i] = _Defaults[i];
        }

        public static string[] GetFragments(string uri)
        {
            if (string.IsNullOrWhiteSpace(uri)) return new string[0];
            // Unlike SetUri, no defaults or slot count apply: every path segment is returned, and
            // blank input or an empty path gives an empty array.
            uri = StripFragments(StripUri(uri));
            return string.IsNullOrWhiteSpace(uri) ? new string[0] : uri.Split(VeldeliaUriBase.FRAGMENT_DELIMITER);
        }

        protected internal string GetFragment(int index)
        {
            // The index is not checked, so an index outside the slot count throws
            // IndexOutOfRangeException.
            return (_Flags.HasFlag(URI_ESCAPEFRAGMENTS) ? Unescape(_Fragments[index]) : _Fragments[index]);
        }

        public static string StripUri(string value)
        {
            StripComponents(value, out string uri, out _);
            return uri;
        }

        public static string Unescape(string value)
        {
            try
            {
                return System.Uri.UnescapeDataString(value);
            }
            // ReSharper disable once EmptyGeneralCatchClause
            catch
            {
            }
            return value;
        }

        public string GetParameter(string key)
        {
            // Returns null for an absent key; values stored escaped under URI_ESCAPEPARAMETERS are
            // unescaped here, so the caller gets back the original text.
            return _Parameters != null && _Parameters.ContainsKey(key)
                ? _Flags.HasFlag(URI_ESCAPEPARAMETERS) ? Unescape(Convert.ToString(_Parameters[key])) : Convert.ToString(_Parameters[key])
                : null;
        }

        /// <summary>
        /// Built on first use and then reused for every later parse.
        /// </summary>
        private static Regex ParamParser => _ParamParser ?? (_ParamParser = new Regex(REGEX_PARAMPARSER, RegexOptions.IgnoreCase | RegexOptions.Singleline));

        public bool HasParameter(string key)
        {
            // Reads the field rather than the Parameters property, so checking a key never creates
            // the dictionary.
            return _Parameters != null && _Parameters.ContainsKey(key);
        }
    }
}
