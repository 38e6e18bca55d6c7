/*
 * Named column attributes, optionally carrying a typed value, and a collection that turns a fixed
 * set of those names into display settings for one column. Is, equality and hashing compare names
 * ignoring case, but the collection constructor matches exact upper-case names only. The
 * collection keeps the caller's array, interprets it once at construction into readonly fields,
 * and afterwards answers lookups by name or by name and value type. EmptyColumnAttributes and
 * SimpleColumnAttributes expose shared instances: an empty collection and the common value-less
 * attributes.
 */
using System;
using QuadeRex.Collections;

namespace Ellevo.Data
{
    public class ColumnAttribute : IEquatable<ColumnAttribute>
    {
        public string Name { get; }

        public ColumnAttribute(string name)
        {
            Name = name ?? throw new ArgumentNullException(nameof(name));
        }

        public bool Is(string attributeName)
        {
            return Name.Equals(attributeName, StringComparison.OrdinalIgnoreCase);
        }

        public override bool Equals(object? obj)
        {
            return obj is ColumnAttribute other && Equals(other);
        }

        bool IEquatable<ColumnAttribute>.Equals(ColumnAttribute? other) => Equals(other);

        public virtual bool Equals(ColumnAttribute? other)
        {
            // Only the name takes part, ignoring case, so a plain attribute equals any same-named
            // attribute, including one carrying a value.
            return Name.Equals(other!.Name, StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode()
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(Name);
        }

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// Adds a typed value. Equality then needs the same name, the same value type and values equal
    /// under the default comparer.
    /// </summary>
    public class ColumnAttribute<TValue> : ColumnAttribute
    {
        public TValue Value { get; }

        public ColumnAttribute(string name, TValue value)
            : base(name)
        {
            Value = value;
        }

        public override bool Equals(object? obj)
        {
            // Routes through the virtual Equals(ColumnAttribute) so that the value check below
            // applies.
            return obj is ColumnAttribute other && Equals(other);
        }

        public override bool Equals(ColumnAttribute? other)
        {
            return
                base.Equals(other) &&
                (other is ColumnAttribute<TValue> o) &&
                System.Collections.Generic.EqualityComparer<TValue>.Default.Equals(Value, o.Value)
            ;
        }

        public override int GetHashCode()
        {
            // XORs the case-insensitive name hash with the value hash; a null value contributes 0.
            return StringComparer.OrdinalIgnoreCase.GetHashCode(Name) ^ (Value?.GetHashCode() ?? 0);
        }

        public override string ToString()
        {
            // Example: name "FMT" with value "0.00" prints "FMT:0.00"; with a null value it prints
            // just "FMT".
            return Value == null ? Name : $"{Name}:{Value}";
        }
    }

    public readonly struct ColumnAttributeCollection : System.Collections.Generic.IEnumerable<ColumnAttribute>
    {
        /// <summary>
        /// The array is stored as given. Later changes to it show in lookups and enumeration, but
        /// not in the settings computed in the constructor.
        /// </summary>
        private readonly ColumnAttribute[] _attributes;

        public readonly bool IsHidden;
        public readonly ColumnHeaderStyle HeaderStyle;
        public readonly ElementStyle ElementStyle;
        public readonly TimeZoneApplicable TimeZoneApplicable;
        public readonly bool IsHeatMapSourceField;
        public readonly ColumnAttribute? Sign;
        public readonly ColumnAttribute? TickColored;
        public readonly bool CanFlash;
        public readonly ColumnAttribute? CustomFormatting;
        public readonly System.Collections.Generic.IDictionary<string, string>? MapValues;

        public ColumnAttributeCollection(ColumnAttribute[] attributes)
        {
            _attributes = attributes ?? throw new ArgumentNullException(nameof(attributes), "Invalid attributes collection.");
            // Every readonly field gets a default before the loop. Attributes missing from the
            // array therefore leave the column visible, left-aligned for both header and cells,
            // with no time-zone handling and no heat-map, sign, ticker, flash, formatting or value
            // map.
            IsHidden = false;
            HeaderStyle = ColumnHeaderStyle.Left;
            ElementStyle = ElementStyle.Left;
            TimeZoneApplicable = TimeZoneApplicable.Not;
            IsHeatMapSourceField = false;
            Sign = null;
            TickColored = null;
            CanFlash = false;
            CustomFormatting = null;
            MapValues = null;
            // The array is walked from last to first, so for conflicting attributes the earlier
            // one is applied last and wins. Example: with "LEFT" then "RIGHT", ElementStyle ends
            // as Left. Null entries have a null name, match no case and are skipped.
            for (int i = _attributes.Length - 1; i >= 0; i--)
            {
                var attribute = _attributes[i];
                // These labels match exactly and are case-sensitive, unlike Is, so "hidden" in
                // lower case does not set IsHidden.
                switch (attribute?.Name)
                {
                    case "HIDDEN": IsHidden = true; break;

                    case "HEADER_LEFT":
                        HeaderStyle = ColumnHeaderStyle.Left; break;
                    case "HEADER_RIGHT":
                        HeaderStyle = ColumnHeaderStyle.Right; break;
                    case "HEADER_CENTER":
                        HeaderStyle = ColumnHeaderStyle.Center; break;
                    case "HEADER_DATETIME":
                        HeaderStyle = ColumnHeaderStyle.DateTime; break;

                    case "LEFT": ElementStyle = ElementStyle.Left; break;
                    case "RIGHT": ElementStyle = ElementStyle.Right; break;
                    case "CENTER": ElementStyle = ElementStyle.Center; break;

                    case "TZ":
                        // TZ takes effect only when it carries a string value. A plain TZ
                        // attribute, or one with another value type, leaves the setting unchanged.
                        // "DEFAULT" or an empty string mean Default, and any unrecognised string
                        // means Not.
                        if (attribute is ColumnAttribute<string> sAttribute)
                        {
                            TimeZoneApplicable = sAttribute.Value switch
                            {
                                "DEFAULT" => TimeZoneApplicable.Default,
                                "" => TimeZoneApplicable.Default,
                                "JUST_DATE" => TimeZoneApplicable.JustDate,
                                "JUST_TIME" => TimeZoneApplicable.JustTime,
                                "JUST_INTUITIVE_DATE" => TimeZoneApplicable.JustIntuitiveDate,
                                _ => TimeZoneApplicable.Not,
                            };
                        }
                        break;

                    case "HMSRC": IsHeatMapSourceField = true; break;

                    // SIGN, TICKER and FMT store the attribute itself, so a caller can still read
                    // any value it carries.
                    case "SIGN": Sign = attribute; break;

                    case "TICKER": TickColored = attribute; break;

                    case "FLASH": CanFlash = true; break;

                    case "FMT": CustomFormatting = attribute; break;

                    // The value holds comma-separated key>value pairs, trimmed. Example: "1>Yes,
                    // 0>No" maps "1" to "Yes" and "0" to "No". A piece that does not split into
                    // exactly two parts, such as "a>b>c", is dropped, and a repeated key keeps its
                    // last value. A non-empty MAPVAL replaces any dictionary built earlier in the
                    // loop, so the first MAPVAL in the array wins.
                    case "MAPVAL":
                        if (attribute is ColumnAttribute<string> mapValues)
                        {
                            if (!string.IsNullOrEmpty(mapValues.Value))
                            {
                                MapValues = new System.Collections.Generic.Dictionary<string, string>();

                                var split = mapValues.Value.Split(',');
                                for (int j = 0; j < split.Length; j++)
                                {
                                    var keyAndValue = split[j];
                                    var keyValueSplit = keyAndValue.Split('>');
                                    if (keyValueSplit.Length == 2)
                                    {
                                        MapValues[keyValueSplit[0].Trim()] = keyValueSplit[1].Trim();
                                    }
                                }
                            }
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Counts every array entry, including ones the constructor did not interpret.
        /// </summary>
        public int Count => _attributes.Length;

        /// <summary>
        /// Returns the first attribute in array order whose name matches ignoring case. This agrees
        /// with the constructor, where the earliest conflicting entry also takes precedence.
        /// </summary>
        public ColumnAttribute? this[string name]
        {
            get
            {
                for (int i = 0; i < _attributes.Length; i++)
                {
                    if (_attributes[i].Is(name))
                        return _attributes[i];
                }

                return null;
            }
        }

        public bool Contains(string name)
        {
            for (int i = 0; i < _attributes.Length; i++)
            {
                if (_attributes[i].Is(name))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Both the name (ignoring case) and the exact value type must match. A same-named
        /// attribute with a different value type is skipped. On failure the out value is default.
        /// </summary>
        public bool TryGetValue<TValue>(string name, out TValue value)
        {
            for (int i = 0; i < _attributes.Length; i++)
            {
                if (_attributes[i] is ColumnAttribute<TValue> attribute)
                {
                    if (attribute.Is(name))
                    {
                        value = attribute.Value;
                        return true;
                    }
                }
            }

            value = default(TValue);
            return false;
        }

        /// <summary>
        /// Enumerates the underlying array in its stored order.
        /// </summary>
        public System.Collections.Generic.IEnumerator<ColumnAttribute> GetEnumerator()
        {
            return ((System.Collections.Generic.IEnumerable<ColumnAttribute>)_attributes).GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return _attributes.GetEnumerator();
        }
    }

    public static class EmptyColumnAttributes
    {
        /// <summary>
        /// Shared collection over an empty array, so every setting holds its constructor default.
        /// </summary>
        public static ColumnAttributeCollection Instance { get; } = new ColumnAttributeCollection(EmptyArray<ColumnAttribute>.Instance);
    }

    /// <summary>
    /// Shared value-less attributes whose names the collection constructor recognises.
    /// </summary>
    public static class SimpleColumnAttributes
    {
        public static ColumnAttribute Hidden { get; } = new ColumnAttribute("HIDDEN");
        public static ColumnAttribute HeaderLeft { get; } = new ColumnAttribute("HEADER_LEFT");
        public static ColumnAttribute HeaderRight { get; } = new ColumnAttribute("HEADER_RIGHT");
        public static ColumnAttribute HeaderCenter { get; } = new ColumnAttribute("HEADER_CENTER");
        public static ColumnAttribute HeaderDateTime { get; } = new ColumnAttribute("HEADER_DATETIME");
        public static ColumnAttribute LeftAlign {  get; } = new ColumnAttribute("LEFT");
        public static ColumnAttribute RightAlign {  get; } = new ColumnAttribute("RIGHT");
        public static ColumnAttribute CenterAlign {  get; } = new ColumnAttribute("CENTER");
        public static ColumnAttribute HeatMapSource { get; } = new ColumnAttribute("HMSRC");
        public static ColumnAttribute Flash { get; } = new ColumnAttribute("FLASH");
    }
}
