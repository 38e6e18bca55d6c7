/*
 * Holds the connection settings for one named group of servers as a case-insensitive key/value
 * attribute list, with typed views over the known keys. The attribute constructor is the main
 * path: it drops duplicate keys, keeping the first, then parses each known key into fields and
 * keeps the rest for UnknownAttributes and the indexer. The typed constructor goes the other way
 * and turns its parameters into the same attribute list. Deserialize reads a ServerSet XML element
 * into a key/value dictionary and passes it to the attribute constructor.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Ellevo.Connectivity.IpcClient;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;

using Name_Type = System.String;


namespace Ellevo.Connectivity.IpcClient
{
	public class ServerSet
	{
		#region Static

		public static class KnownKeys
		{
			public const string Name                   = "NAME";
			public const string Mt                     = "MT";
			public const string Avalanche              = "AVALANCHE";
			public const string BootstrapAvalanche     = "BOOTSTRAP_AVALANCHE";
			public const string LocalSymbols           = "LOCAL_SYMBOLS";
			public const string LocalCurves            = "LOCAL_CURVES";
			public const string Environment            = "ENV";
			public const string AvalancheConnectionLimit = "AV_CONNECTION_LIMIT";
			public const string NewsPagesProvider      = "NEWS_PAGE_PROVIDER";
		}

		/// <summary>
		/// Case-insensitive lookup used only by UnknownAttributes; a key added to KnownKeys must
		/// also be yielded by GetKnownKeys, or its attributes are still reported as unknown.
		/// </summary>
		private static readonly HashSet<string> __knownKeys = new HashSet<string>(GetKnownKeys(), StringComparer.OrdinalIgnoreCase);

		private static IEnumerable<string> GetKnownKeys()
		{
			yield return "NAME";
			yield return "AVALANCHE";
			yield return "AV_CONNECTION_LIMIT";
			yield return "ENV";
			yield return "LOCAL_CURVES";
			yield return "LOCAL_SYMBOLS";
			yield return "MT";
			yield return "NEWS_PAGE_PROVIDER";
			yield return "BOOTSTRAP_AVALANCHE";
		}

		public const bool DefaultLocalSymbolsSupport = false;
		public const bool DefaultLocalCurvesSupport  = false;
		/// <summary>
		/// Mutable and read when an instance is constructed, so changing it affects only sets
		/// created afterwards.
		/// </summary>
		public static string DefaultNewsPageProvider = "http://newspages.example";

		/// <summary>
		/// Built by the private constructor: no attributes, no name, default source and both local
		/// flags off.
		/// </summary>
		public static ServerSet Empty
		{
			get;
		} = new ServerSet();

		#endregion

		private readonly ReadOnlyArray<Name_Type> _mtServerStrings;
		private readonly ReadOnlyArray<Name_Type> _avalancheServerStrings;
		private readonly String _avalancheBootstrapAddress;
		private readonly KeyValuePair<String, String>[] _attributes;
		/// <summary>
		/// This initializer runs before every constructor body; the typed and attribute
		/// constructors then set the field again.
		/// </summary>
		private readonly int _avalancheConnectionLimit = DefaultAvalancheConnectionLimit;

		/// <summary>
		/// Read from AvalancheSettings.Default on each access rather than cached.
		/// </summary>
		public static int DefaultAvalancheConnectionLimit
		{
			get { return AvalancheSettings.Default.ConnectionLimit; }
		}

		public string AvalancheDefaultAddress { get; set; } = AvalancheSettings.Default.DefaultAddress;
		public string NewsPageProvider        { get; set; } = DefaultNewsPageProvider;

		private ServerSet()
		{
			Source =                ServerSetSource.Default;
			LocalSymbolsSupported = DefaultLocalSymbolsSupport;
			LocalCurvesSupported =  DefaultLocalCurvesSupport;
			_attributes = EmptyArray<KeyValuePair<String, String>>.Instance;
		}

		public ServerSet(ServerSetSource source, Name_Type name,
			IEnumerable<Name_Type> mtServerStrings, IEnumerable<Name_Type> avalancheServerStrings,
			Name_Type newsPageProviderUrl, ServerEnvironment? environment,
			int? connectionLimit = null,
			bool? localSymbols = null, bool? localCurves = null)
		{
			// A null limit compares as false here, so only an explicit value below 1 is rejected;
			// any positive value is accepted, while the attribute constructor keeps only 1 through
			// 499.
			if (connectionLimit < 1)
				ExceptionHelpers.ThrowArgument("connectionLimit", "Positive number expected.");

			Name                  = name;
			Source                = source;
			LocalSymbolsSupported = localSymbols         ?? DefaultLocalSymbolsSupport;
			LocalCurvesSupported  = localCurves          ?? DefaultLocalCurvesSupport;
			NewsPageProvider      = newsPageProviderUrl  ?? DefaultNewsPageProvider;
			Environment           = environment;
			// Null server lists become empty arrays, but the attribute list below then has no MT
			// or AVALANCHE entry for them.
			_mtServerStrings           = mtServerStrings           != null ? mtServerStrings.             ToReadOnlyArray() : EmptyReadOnlyArray<Name_Type>.Instance;
			_avalancheServerStrings    = avalancheServerStrings    != null ? avalancheServerStrings.      ToReadOnlyArray() : EmptyReadOnlyArray<Name_Type>.Instance;
			_avalancheConnectionLimit  =  connectionLimit ?? DefaultAvalancheConnectionLimit;
			// Builds the attribute list from the parameters, so the indexer, Count and TryGetValue
			// see the same values that were set in the fields above.
			_attributes  = GetAttributesFromLegacyValues(Name, environment,
				mtServerStrings, avalancheServerStrings, _avalancheConnectionLimit,
				localSymbols, localCurves).                                                            ToArray();
		}

		public ServerSet(ServerSetSource source, IEnumerable<KeyValuePair<String, String>> attributes)
		{
			Source = source;
			// Deduplication happens before parsing, so when a key appears twice in any casing only
			// its first value is parsed and kept.
			_attributes = GetDistinctAttributes(attributes ?? throw new ArgumentNullException(nameof(attributes))).ToArray();
			_avalancheConnectionLimit = DefaultAvalancheConnectionLimit;

			// Parse known values.
			foreach (var attribute in _attributes)
			{
				string key = attribute.Key;

				if (IsKnownKey(key, KnownKeys.Name))
				{
					// An empty NAME value leaves Name null, and ToString then falls back to
					// "ServerSet".
					Name = String.IsNullOrEmpty(attribute.Value) ? null : attribute.Value;
				}
				else if (IsKnownKey(key, KnownKeys.Environment))
				{
					Environment = ParseEnvironmentStrings(attribute.Value);
				}
				else if (IsKnownKey(key, KnownKeys.Mt))
				{
					// A value such as " a ; ;b " parses to ["a","b"]; a value with no usable
					// entries gives an empty list instead of null.
					_mtServerStrings = ParseServersString(attribute.Value) ?? EmptyReadOnlyArray<Name_Type>.Instance;
				}
				else if (IsKnownKey(key, KnownKeys.Avalanche))
				{
					_avalancheServerStrings = ParseServersString(attribute.Value) ?? EmptyReadOnlyArray<Name_Type>.Instance;
				}
				else if (IsKnownKey(key, KnownKeys.LocalSymbols))
				{
					LocalSymbolsSupported = ServerSetHelpers.TryParseInvariantBool(attribute.Value) ?? DefaultLocalSymbolsSupport;
				}
				else if (IsKnownKey(key, KnownKeys.LocalCurves))
				{
					LocalCurvesSupported = ServerSetHelpers.TryParseInvariantBool(attribute.Value) ?? DefaultLocalCurvesSupport;
				}
				else if (IsKnownKey(key, KnownKeys.AvalancheConnectionLimit))
				{
					// Values that do not parse or fall outside 1 to 499, such as "0", "500" or
					// "abc", leave the default limit in place.
					if (int.TryParse(attribute.Value, out int value) && value > 0 && value < 500)
						_avalancheConnectionLimit = value;
				}
				else if (IsKnownKey(key, KnownKeys.NewsPagesProvider))
				{
					// Kept as given, so an empty or null value replaces the default provider.
					NewsPageProvider = attribute.Value;
				}
				else if (IsKnownKey(key, KnownKeys.BootstrapAvalanche))
				{
					_avalancheBootstrapAddress = String.IsNullOrEmpty(attribute.Value) ? null : attribute.Value;
				}
			}
		}

		public static ServerSet From(ServerSetSource source, params (String Key, String Value)[] attributes)
		{
			return new ServerSet(source, attributes.Select(attr => new KeyValuePair<String, String>(attr.Key, attr.Value)));
		}

		public static ServerSet From(ServerSetSource source, Name_Type name, params (String Key, String Value)[] attributes)
		{
			return new ServerSet(source, name, attributes.Select(attr => new KeyValuePair<String, String>(attr.Key, attr.Value)));
		}

		/// <summary>
		/// NAME is put first, so under first-wins deduplication the name argument overrides any
		/// NAME inside attributes.
		/// </summary>
		public ServerSet(ServerSetSource source, Name_Type name, IEnumerable<KeyValuePair<String, String>> attributes) :
			this(source, PrependedList(attributes, new KeyValuePair<String, String>("NAME", name ?? throw new ArgumentNullException(nameof(name)))))
		{
		}

		/// <summary>
		/// A null list yields only the prepended element.
		/// </summary>
		private static IEnumerable<KeyValuePair<String, String>> PrependedList(IEnumerable<KeyValuePair<String, String>> list, KeyValuePair<String, String> element)
		{
			yield return element;
			if (list != null)
			{
				foreach (var x in list)
					yield return x;
			}
		}

		/// <summary>
		/// Lazily filters the stored attributes, so each enumeration walks the whole array again.
		/// </summary>
		public IEnumerable<KeyValuePair<String, String>> UnknownAttributes
		{
			get
			{
				foreach (var attribute in _attributes)
				{
					if (!__knownKeys.Contains(attribute.Key))
						yield return attribute;
				}
			}
		}

		private static bool IsKnownKey(string key, string knownKey)
		{
			return string.Equals(key, knownKey, StringComparison.OrdinalIgnoreCase);
		}

		public ServerSetSource Source { get; }

		/// <param name="key">Case insensitive key.</param>
		public string this[string key]
		{
			get
			{
				return TryGetValue(key, out string value) ? value : null;
			}
		}

		public int Count
		{
			get { return _attributes.Length; }
		}

		public Name_Type Name { get; }

		public ServerEnvironment? Environment { get; set; }

		public IEnumerable<String> MtServerStrings
		{
			get { return _mtServerStrings.AsEnumerable(); }
		}

		public IEnumerable<String> AvalancheServerStrings
		{
			get
			{
				var serverStrings = _avalancheServerStrings.AsEnumerable();
				if (serverStrings != null)
					return serverStrings;

				return new[] { AvalancheDefaultAddress };
			}
		}

		public String AvalancheBootstrapAddress
		{
			get
			{
				return _avalancheBootstrapAddress ??
					AvalancheServerStrings.FirstOrDefault() ??
					AvalancheSettings.Default.BootstrapAddress;
			}
		}

		public int AvalancheConnectionLimit
		{
			get { return _avalancheConnectionLimit; }
		}

		public bool LocalSymbolsSupported { get; }
		public bool LocalCurvesSupported { get; }

		/// <summary>
		/// A linear case-insensitive scan over the stored attributes. A null key goes to
		/// ExceptionHelpers.ThrowArgumentNull before the scan.
		/// </summary>
		public bool TryGetValue(string key, out String value)
		{
			if (key == null)
				ExceptionHelpers.ThrowArgumentNull("key");

			foreach (var attribute in _attributes)
			{
				if (StringComparer.OrdinalIgnoreCase.Equals(key, attribute.Key))
				{
					value = attribute.Value;
					return true;
				}
			}

			value = null;
			return false;
		}

		public bool ContainsKey(string key)
		{
			return TryGetValue(key, out String value);
		}

		/// <summary>
		/// Name comes first, and the source is shown only when it is not Default. ": " comes before
		/// the first segment added and ", " before each later one. The connection limit and news
		/// page provider are always written. Example: "Prod: MT=a;b, AvalancheConnectionLimit=8,
		/// NewspageProvider=" followed by the provider.
		/// </summary>
		public override string ToString()
		{
			var builder = new StringBuilder(Name ?? "ServerSet");
			if (Source != ServerSetSource.Default)
				builder.Append(" (from ").Append(Source).Append(')');

			string separator = ": ";
			if (MtServerStrings?.Any() ?? false)
			{
				builder.Append(separator);
				builder.Append("MT=").Append(String.Join(";", MtServerStrings));
				separator = ", ";
			}

			if (AvalancheServerStrings?.Any() ?? false)
			{
				builder.Append(separator);
				builder.Append("Avalanche=").Append(String.Join(";", AvalancheServerStrings));
				separator = ", ";
			}

			builder.Append(separator);
			builder.Append("AvalancheConnectionLimit=").Append($"{AvalancheConnectionLimit}");
			separator = ", ";

			if (Environment.HasValue)
			{
				builder.Append(separator);
				builder.Append("Env=").Append(Environment.Value.GetSerialized());
				separator = ", ";
			}

			if (LocalSymbolsSupported)
			{
				builder.Append(separator);
				builder.Append("LocalSymbols=true");
				separator = ", ";
			}

			if (LocalCurvesSupported)
			{
				builder.Append(separator);
				builder.Append("LocalCurves=true");
				separator = ", ";
			}

			builder.Append(separator);
			builder.Append("NewspageProvider=").Append(NewsPageProvider);

			return builder.ToString();
		}

		#region Serialization

		private static bool NameEqualsIgnoreCase(XElement element, XName y)
		{
			return element != null && NameEqualsIgnoreCase(element.Name, y);
		}

		/// <summary>
		/// Compares local and namespace names case-insensitively. If either is null it falls back
		/// to ==, which is true when both are null.
		/// </summary>
		private static bool NameEqualsIgnoreCase(XName x, XName y)
		{
			if (x != null && y != null)
			{
				return
					string.Equals(x.LocalName, y.LocalName, StringComparison.OrdinalIgnoreCase) &&
					string.Equals(x.NamespaceName, y.NamespaceName, StringComparison.OrdinalIgnoreCase);
			}
			return x == y;
		}

		/// <summary>
		/// Returns false with a null set when xml is null or the root is not a ServerSet element
		/// without a namespace, matched in any casing. Otherwise it always returns true, even when
		/// no child is recognized.
		/// </summary>
		public static bool Deserialize(ServerSetSource source, XElement xml, out ServerSet serverSet)
		{
			if (xml == null)
			{
				serverSet = null;
				return false;
			}

			serverSet = null;
			if (!NameEqualsIgnoreCase(xml, XName.Get("ServerSet")))
				return false;

			// All keys are case insensitive, first one wins.
			var dict = new Dictionary<String, String>(StringComparer.OrdinalIgnoreCase);

			// Known element names are mapped to fixed keys. Any other element counts as a generic
			// attribute, either <Attribute Key="k" Value="v"/> or <k>v</k>. Because a key already
			// in the dictionary is skipped on both paths, the first element that supplies a key
			// wins.
			foreach (var element in xml.Elements())
			{
				if (NameEqualsIgnoreCase(element, XName.Get("Environment")) ||
					NameEqualsIgnoreCase(element, XName.Get("Environments")))
				{
					AddElementToDictionary("ENV", element, ref dict);
				}
				else if (NameEqualsIgnoreCase(element, XName.Get("ServerStrings")))
				{
					AddElementToDictionary("MT", element, ref dict);
				}
				else if (NameEqualsIgnoreCase(element, XName.Get("AvalancheServer")) ||
					     NameEqualsIgnoreCase(element, XName.Get("AvalancheServerStrings")))
				{
					AddElementToDictionary("AVALANCHE", element, ref dict);
				}
				else if (NameEqualsIgnoreCase(element, XName.Get("BootstrapServer")))
				{
					AddElementToDictionary("BOOTSTRAP_AVALANCHE", element, ref dict);
				}
				else if (NameEqualsIgnoreCase(element, XName.Get("AvalancheConnectionLimit")))
				{
					AddElementToDictionary("AV_CONNECTION_LIMIT", element, ref dict);
				}
				else if (NameEqualsIgnoreCase(element, XName.Get("LocalSymbolsSupported")))
				{
					AddElementToDictionary("LOCAL_SYMBOLS", element, ref dict);
				}
				else if (NameEqualsIgnoreCase(element, XName.Get("LocalCurvesSupported")))
				{
					AddElementToDictionary("LOCAL_CURVES", element, ref dict);
				}
				else
				{
					string key;
					String value;
					if (TryGetElementKey(element, out key, ref dict) &&
						TryGetElementValue(element, out value))
					{
						dict[key] = value;
					}
				}
			}

			serverSet = new ServerSet(source, dict);
			return true;
		}

		/// <summary>
		/// Folds empty strings to null, so callers can chain defaults with ??.
		/// </summary>
		private static String NullIfEmpty(String str)
		{
			return !String.IsNullOrEmpty(str) ? str : null;
		}

		private static IEnumerable<XElement> GetElements(XElement element, XName name)
		{
			name.ThrowIfNull(nameof(name));

			// Only direct children are matched, by name in any casing.
			foreach (XElement child in element?.Elements())
			{
				if (NameEqualsIgnoreCase(child, name))
					yield return child;
			}
		}

		/// <summary>
		/// Returns the first attribute whose name matches in any casing. An empty value gives null,
		/// the same as a missing attribute.
		/// </summary>
		private static String GetAttributeAsString(XElement element, String attributeName)
		{
			foreach (XAttribute attribute in element?.Attributes())
			{
				if (NameEqualsIgnoreCase(attribute?.Name, XName.Get(attributeName)))
					return attribute != null ? NullIfEmpty(attribute.Value) : null;
			}
			return null;
		}

		#endregion

		#region Legacy related stuff

		/// <summary>
		/// Trims the value and hands it to ServerSetHelpers.TryParseEnvironments. Only the first
		/// environment parsed is kept, and a failed parse gives null.
		/// </summary>
		private static ServerEnvironment? ParseEnvironmentStrings(String serializedEnvironment)
		{
			ServerEnvironment[] environments;
			if (ServerSetHelpers.TryParseEnvironments(serializedEnvironment?.Trim(), out environments))
			{
				return environments?.FirstOrDefault();
			}
			return null;
		}

		private static readonly char[] __itemSeparators = new char[] { ';' };

		/// <summary>
		/// Splits on ';' and trims each part, dropping parts that are empty after trimming. Returns
		/// null instead of an empty array when nothing remains.
		/// </summary>
		private static ReadOnlyArray<Name_Type>? ParseServersString(String serversString)
		{
			if (String.IsNullOrEmpty(serversString))
				return null;

			var serverStrings = serversString.Split(__itemSeparators, StringSplitOptions.RemoveEmptyEntries);
			if (serverStrings.Length > 0)
			{
				var list = new List<Name_Type>(serverStrings.Length);
				for (int i = 0; i < serverStrings.Length; i++)
				{
					Name_Type str = serverStrings[i].Trim();
					if (!String.IsNullOrEmpty(str))
						list.Add(str);
				}

				if (list.Count > 0)
					return new ReadOnlyArray<Name_Type>(list);
			}
			return null;
		}

		#region Legacy deserialization

		/// <summary>
		/// Returns early when the key is already present, which is how the first element for a key
		/// wins. An element that yields no value adds nothing, so a later element can still supply
		/// the key.
		/// </summary>
		private static void AddElementToDictionary(String key, XElement element, ref Dictionary<string, string> dict)
		{
			if (dict.ContainsKey(key))
				return;

			if (key == "MT" || key == "AVALANCHE")
			{
				// For MT and AVALANCHE, the non-blank <String> children are trimmed and joined
				// with ';'. For example, <ServerStrings><String> a
				// </String><String/><String>b</String></ServerStrings> stores "a;b".
				IEnumerable<String> strings =
					GetElements(element, XName.Get("String")).
						Where(e => !String.IsNullOrWhiteSpace(e.Value)).
							Select(e => e.Value.Trim()).
								ToArray_NullIfEmpty();
				if (strings == null)
					return;

				var builder = new StringBuilder();
				foreach (String str in strings)
				{
					if (builder.Length > 0)
						builder.Append(';');
					builder.Append(str);
				}
				dict[key] = builder.ToString();
			}
			else if (key == KnownKeys.Environment)
			{
				// Both Id and Name child elements must be non-empty. Name "Prod" with Id "7" is
				// stored as "Prod=7".
				string environmentId   = element.Element(XName.Get("Id"))?.Value?.Trim();
				string environmentName = element.Element(XName.Get("Name"))?.Value?.Trim();
				if (!String.IsNullOrEmpty(environmentId) && !String.IsNullOrEmpty(environmentName))
				{
					dict[key] = environmentName + "=" + environmentId;
				}
			}
			else
			{
				String value;
				if (TryGetElementValue(element, out value))
				{
					dict[key] = value;
				}
			}
		}

		/// <summary>
		/// An &lt;Attribute&gt; element takes its key from its Key attribute, and any other element
		/// uses its local name. It returns false when the key is empty or already present in the
		/// dictionary.
		/// </summary>
		private static bool TryGetElementKey(XElement element, out string key, ref Dictionary<string, string> dict)
		{
			if (NameEqualsIgnoreCase(element, XName.Get("Attribute")))
				key = GetAttributeAsString(element, "Key");
			else
				key = NullIfEmpty(element.Name.LocalName);

			if (key == null)
				return false;

			return !dict.ContainsKey(key);
		}

		internal static bool TryGetElementValue(XElement element, out String value)
		{
			// Element text, which in LINQ to XML joins all descendant text, is preferred over a
			// Value attribute. Neither is trimmed.
			value = NullIfEmpty(element.Value) ?? GetAttributeAsString(element, "Value");
			return value != null;
		}

		#endregion

		#region Legacy serialization

		/// <summary>
		/// Writes just the name when name and id are equal, and "Name=Id" otherwise.
		/// </summary>
		internal static string SerializeEnvironment(ServerEnvironment serverEnvironment)
		{
			if (serverEnvironment.Name == serverEnvironment.Id)
				return serverEnvironment.Name;

			return serverEnvironment.Name + "=" + serverEnvironment.Id;
		}

		/// <summary>
		/// The dictionary uses OrdinalIgnoreCase, so "mt" and "MT" count as one key, and the first
		/// value seen is the one kept.
		/// </summary>
		private static IEnumerable<KeyValuePair<String, String>> GetDistinctAttributes(IEnumerable<KeyValuePair<String, String>> attributes)
		{
			var attrs = new Dictionary<String, String>(StringComparer.OrdinalIgnoreCase);
			foreach (var attr in attributes)
			{
				if (attrs.ContainsKey(attr.Key) == false)
					attrs[attr.Key] = attr.Value;
			}
			return attrs;
		}

		/// <summary>
		/// Emits pairs only for the values that were given, apart from AV_CONNECTION_LIMIT, which
		/// is always written. The bool flags use bool.ToString, so they become "True" or "False".
		/// </summary>
		private static IEnumerable<KeyValuePair<String, String>> GetAttributesFromLegacyValues(
			Name_Type name, ServerEnvironment? environment,
			IEnumerable<Name_Type> mtServerStrings, IEnumerable<Name_Type> avalancheServerStrings, int avalancheConnectionLimit,
			bool? localSymbols, bool? localCurves)
		{
			if (name != null)
				yield return new KeyValuePair<String, String>("NAME", name);

			if (environment.HasValue)
				yield return new KeyValuePair<String, String>("ENV", String.Join(";", new[] { SerializeEnvironment(environment.Value) }));

			// An empty but non-null list still produces an MT entry with an empty string value.
			if (mtServerStrings != null)
				yield return new KeyValuePair<String, String>("MT", String.Join(";", mtServerStrings));

			if (avalancheServerStrings != null)
				yield return new KeyValuePair<String, String>("AVALANCHE", String.Join(";", avalancheServerStrings));

			yield return new KeyValuePair<string, string>("AV_CONNECTION_LIMIT", $"{avalancheConnectionLimit}");

			if (localSymbols.HasValue)
				yield return new KeyValuePair<String, String>("LOCAL_SYMBOLS", localSymbols.Value.ToString());

			if (localCurves.HasValue)
				yield return new KeyValuePair<String, String>("LOCAL_CURVES", localCurves.Value.ToString());
		}

		#endregion

		#endregion
	}
}
