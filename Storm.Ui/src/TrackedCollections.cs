/*
 * Keeps values in a dictionary that records, per entry, when it was last written or read through
 * tracked access, and writes it to JSON most recently used first within a size cap.
 * TrackedDictionary wraps each value in an Element holding a UTC timestamp. The indexer getter and
 * TryGetValue refresh that timestamp, while enumeration, Values, CopyTo and Contains do not. The
 * converter writes entries in OrderByUsage order and stops at the first entry that would reach
 * MaxSizeInBytes, so the least recently used entries are the ones dropped.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using JetBrains.Annotations;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;
using Newtonsoft.Json;

namespace Storm.Ui;

[SuppressMessage("ReSharper", "IdentifierTypo")]
internal class TrackedCollectionJsonConverter<V> : JsonConverter<TrackedDictionary<string, V>>
{
	public override TrackedDictionary<string, V> ReadJson(JsonReader reader, Type objectType,
		TrackedDictionary<string, V>? existingValue, bool hasExistingValue, JsonSerializer serializer)
	{
		// Each value is read back as an Element, the shape that WriteJson emits through
		// OrderByUsage.
		var objDict = serializer.Deserialize<Dictionary<string, TrackedDictionary<string, V>.Element>>(reader);
		return TrackedDictionary<string, V>.InitializeFrom(objDict);
	}

	public override void WriteJson(JsonWriter writer, TrackedDictionary<string, V>? value, JsonSerializer serializer)
	{
		writer.WriteStartObject();
		var records = value.OrderByUsage();
		long totalSize = 0;
		foreach (var kvp in records)
		{
			var elementStr = new StringWriter();
			serializer.Serialize(elementStr, kvp.Value);
			var serializedValue = elementStr.ToString();
			// Sizes are string lengths in characters, and JSON punctuation isn't counted. With a
			// cap of 100, 60 already counted, a 5-character key and a 35-character value give 100
			// >= 100, so writing stops here even if later entries are smaller.
			if (totalSize + kvp.Key.Length + serializedValue.Length >= value.MaxSizeInBytes) break;
			writer.WritePropertyName(kvp.Key);
			writer.WriteRawValue(serializedValue);
			totalSize += serializedValue.Length + kvp.Key.Length;
		}

		writer.WriteEndObject();
	}
}

internal class TrackedDictionary<K, V> : IDictionary<K, V>
{
	public const long DefaultMaxSizeInBytes = 150 * 1024 * 1024; // 150 MB

	public TrackedDictionary(long maxSizeInBytes = DefaultMaxSizeInBytes)
		: this(maxSizeInBytes, Comparer<V>.Default)
	{
	}

	public TrackedDictionary(long maxSizeInBytes, Comparer<V> comparer)
	{
		if (maxSizeInBytes < 0)
			ExceptionHelpers.ThrowArgumentOutOfRange(nameof(maxSizeInBytes), "File size can't be negative.");
		ExceptionHelpers.ThrowIfNull(comparer, nameof(comparer));

		MaxSizeInBytes = maxSizeInBytes;
		_comparer = comparer;
		_elements = new Dictionary<K, Element>();
	}

	/// <summary>
	/// Chains to the default constructor, so a dictionary built from JSON always has the default
	/// size cap and Comparer&lt;V&gt;.Default; the given elements are copied into a new Dictionary.
	/// </summary>
	private TrackedDictionary(IDictionary<K, Element> elements) : this()
	{
		_elements = new Dictionary<K, Element>(elements);
	}

	public long MaxSizeInBytes { get; }

	public int Count => _elements.Count;

	public V this[K key]
	{
		get => _elements[key].GetValueTracked();
		// Setting replaces the whole Element, so the entry's timestamp restarts at now.
		set => _elements[key] = new Element(value);
	}

	public bool IsReadOnly => false;
	public ICollection<K> Keys => _elements.Keys;
	/// <summary>
	/// A snapshot array read through Value, so it neither refreshes timestamps nor reflects later
	/// changes.
	/// </summary>
	public ICollection<V> Values => _elements.Values.Select(e => e.Value).ToArray();

	public static TrackedDictionary<K, V> InitializeFrom(IDictionary<K, Element> dict)
	{
		return new TrackedDictionary<K, V>(dict);
	}

	private static KeyValuePair<K, Element> Transform(KeyValuePair<K, V> kvp)
	{
		return new KeyValuePair<K, Element>(kvp.Key, new Element(kvp.Value));
	}

	public void Add(K key, V value)
	{
		_elements.Add(key, new Element(value));
	}

	public void Add(KeyValuePair<K, V> item)
	{
		var kvp = Transform(item);
		_elements.Add(kvp.Key, kvp.Value);
	}

	public void Clear()
	{
		_elements.Clear();
	}

	public bool Contains(KeyValuePair<K, V> item)
	{
		// Values match when the comparer's Compare returns 0, not by Equals, and the lookup leaves
		// the timestamp unchanged.
		return _elements.TryGetValue(item.Key, out var val) && _comparer.Compare(val.Value, item.Value) == 0;
	}

	public bool ContainsKey(K key)
	{
		return _elements.ContainsKey(key);
	}

	public void CopyTo(KeyValuePair<K, V>[] array, int arrayIndex)
	{
		foreach (var kvp in _elements)
			array[arrayIndex++] = new KeyValuePair<K, V>(kvp.Key, kvp.Value.Value);
	}

	public IEnumerator<KeyValuePair<K, V>> GetEnumerator()
	{
		return _elements.Select(kvp => new KeyValuePair<K, V>(kvp.Key, kvp.Value.Value)).GetEnumerator();
	}

	public IEnumerable<KeyValuePair<K, Element>> OrderByUsage()
	{
		// Newest LastUsedTimeUtc first, which lets the converter keep recently used entries when
		// it trims to the size cap.
		return _elements.OrderByDescending(kvp => kvp.Value.LastUsedTimeUtc);
	}

	public bool Remove(K key)
	{
		return _elements.Remove(key);
	}

	public bool Remove(KeyValuePair<K, V> item)
	{
		if (!_elements.TryGetValue(item.Key, out var val)) return false;
		if (_comparer.Compare(val.Value, item.Value) != 0) return false;
		return _elements.Remove(item.Key);
	}

	public bool TryGetValue(K key, out V value)
	{
		if (_elements.TryGetValue(key, out var val))
		{
			value = val.GetValueTracked();
			return true;
		}

		value = default(V);
		return false;
	}

	internal IEnumerable<Element> Elements => _elements.Values;

	internal sealed class Element
	{
		private V _value;

		public Element(V item)
		{
			_value = item;
			LastUsedTimeUtc = DateTime.UtcNow;
		}

		public DateTime LastUsedTimeUtc { get; private set; }

		/// <summary>
		/// Gets this element's value and updates the time it was last retrieved, trigerring <see cref="LastUsedTimeUtc"/>
		/// property update.
		/// </summary>
		public V GetValueTracked()
		{
			LastUsedTimeUtc = DateTime.UtcNow;
			return _value;
		}

		/// <summary>
		/// Gets or sets this element's value.
		/// </summary>
		/// <remarks>
		/// Setting triggers <see cref="LastUsedTimeUtc"/> property update, getting doesn't.
		/// </remarks>
		public V Value
		{
			get => _value;
			set
			{
				LastUsedTimeUtc = DateTime.UtcNow;
				_value = value;
			}
		}
	}


	System.Collections.IEnumerator IEnumerable.GetEnumerator()
	{
		return GetEnumerator();
	}

	private readonly Dictionary<K, Element> _elements;
	private readonly Comparer<V> _comparer;
}
