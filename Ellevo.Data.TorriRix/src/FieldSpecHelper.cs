/*
 * Field-key matching and FieldSpec classification. FidEqualityComparer treats a key with the "gv."
 * prefix as equal to the same key without it, and its shared instance backs every MatchesFieldKey
 * overload and GvFieldMap's lookup table. The other helpers decide whether a spec is a historic
 * key, numeric or a date, and map FieldValueType to CustomFieldType when building CustomField
 * columns.
 */
using System;
using System.Collections.Generic;
using Ellevo.Connectivity.IpcClient;

namespace Ellevo.Data.TorriRix
{
  public sealed class FidEqualityComparer : IEqualityComparer<string>
  {
    /// <summary>
    /// Two prefixed keys, or two bare keys, compare by plain ordinal equality; only a mixed pair
    /// strips the prefix. So "gv.Bid" equals "Bid", but "gv.gv.Bid" equals neither of them.
    /// </summary>
    public bool Equals(string x, string y)
    {
      if (ReferenceEquals(x, y)) return true;
      if (x is null || y is null) return false;
      const string gvPrefix = "gv.";
      if (x.StartsWith(gvPrefix))
      {
        if (y.StartsWith(gvPrefix))
          return string.Equals(x, y);
        return EqualRemainder(y, x);
      }
      else if (y.StartsWith(gvPrefix))
      {
        return EqualRemainder(x, y);
      }
      return string.Equals(x, y);

      // The length test rules out a remainder of different length first; then s is compared
      // character by character with withGvPrefix, starting just after the prefix.
      bool EqualRemainder(string s, string withGvPrefix)
      {
        int i = gvPrefix.Length;
        if (s.Length != withGvPrefix.Length - i) return false;
        for (int p = 0; p < s.Length; p++)
          if (s[p] != withGvPrefix[i++])
            return false;
        return true;
      }
    }
    /// <summary>
    /// The hash must agree with Equals for "gv.X" and "X". Characters are XORed, with alternate
    /// ones shifted left 16 bits. Because the prefix length 3 is odd, the prefixed loop shifts odd
    /// indexes and the bare loop shifts even ones, so the same characters get shifted. Example:
    /// "Bid" shifts B and d at indexes 0 and 2, "gv.Bid" shifts them at indexes 3 and 5, and both
    /// give the same code.
    /// </summary>
    public int GetHashCode(string s)
    {
      const string gvPrefix = "gv.";
      int code = 0;
      if (s.StartsWith(gvPrefix))
      {
        for (int i = gvPrefix.Length; i < s.Length; i++)
          code ^= (i & 0x1) == 1 ? s[i] << 16
                         : s[i];
      }
      else
      {
        for (int i = 0; i < s.Length; i++)
          code ^= (i & 0x1) == 0 ? s[i] << 16
                         : s[i];
      }
      return code;
    }
  }

  public static class FieldSpecHelper
  {
    public static FidEqualityComparer FidComparerInstance { get; } = new FidEqualityComparer();
    
    /// <summary>
    /// Each property is set once, so it returns the same delegate instance on every call.
    /// </summary>
    public static class Predicates
    {
      public static FieldSpecPredicate All { get; } = AllImpl;
      public static FieldSpecPredicate None { get; } = NoneImpl;
      public static FieldSpecPredicate IsHistoricKey { get; } = FieldSpecHelper.IsHistoricKey;
      public static FieldSpecPredicate IsLegacyHistoricKey { get; } = FieldSpecHelper.IsLegacyHistoricKey;
      
      private static bool NoneImpl(in FieldSpec fieldSpec, FieldQueryTypeSupport queryTypes) => false;
      private static bool AllImpl(in FieldSpec fieldSpec, FieldQueryTypeSupport queryTypes) => true;
    }
    
    public static bool MatchesFieldKey(this in FieldSpec fieldSpec, string fieldKey)
    {
      return FidComparerInstance.Equals(fieldSpec.Key, fieldKey);
    }

    public static bool MatchesFieldKey(in FieldSpec spec1, in FieldSpec spec2)
    {
      return FidComparerInstance.Equals(spec1.Key, spec2.Key);
    }

    public static bool MatchesFieldKey(string key1, string key2)
    {
      return FidComparerInstance.Equals(key1, key2);
    }
    
    /// <summary>
    /// Snapshot queries never have a historic key. For other query types the key is a
    /// PrimaryKey-role spec, provided it supports that query type.
    /// </summary>
    public static bool IsHistoricKey(in FieldSpec fieldSpec, FieldQueryTypeSupport queryTypes)
    {
      if (queryTypes == FieldQueryTypeSupport.Snapshot)
        return false;
      if (fieldSpec.Role == FieldRole.PrimaryKey && fieldSpec.IsSupportedFor(queryTypes))
        return true;
      return false;
    }
    
    /// <summary>
    /// StaticGraph queries match the DisplayDate key and every other query type matches
    /// TradeDateTimeUtc; a "gv." prefix on either side is ignored.
    /// </summary>
    public static bool IsLegacyHistoricKey(in FieldSpec fieldSpec, FieldQueryTypeSupport queryType)
    {
      if (queryType == FieldQueryTypeSupport.StaticGraph)
        return MatchesFieldKey(in fieldSpec, DefaultFieldSpecs.DisplayDate.Key);
      return MatchesFieldKey(in fieldSpec, DefaultFieldSpecs.TradeDateTimeUtc.Key);
    }
    
    public static bool IsPlottableFieldType(this in FieldSpec fieldSpec)
    {
      return fieldSpec.IsNumeric();
    }
    
    public static bool IsNumeric(this in FieldSpec fieldSpec)
    {
      return IsNumeric(fieldSpec.ValueType);
    }
    
    /// <summary>
    /// Seven types count as numeric here, HighPrecisionQuantity included, and IsPlottableFieldType
    /// uses this same list.
    /// </summary>
    public static bool IsNumeric(FieldValueType valueType) => valueType switch
    {
      FieldValueType.PrecisionPrice       => true,
      FieldValueType.Int32                => true,
      FieldValueType.HighPrecisionQuantity=> true,
      FieldValueType.Double               => true,
      FieldValueType.Decimal              => true,
      FieldValueType.Int64                => true,
      FieldValueType.LowPrecisionPrice    => true,
      _                                   => false
    };

    public static bool IsDate(this in FieldSpec fieldSpec)
    {
      return IsDate(fieldSpec.ValueType);
    }

    /// <summary>
    /// HighPrecisionDate counts as a date but HighPrecisionTimeSpan does not.
    /// </summary>
    public static bool IsDate(FieldValueType valueType) => valueType switch
    {
      FieldValueType.Date                  => true,
      FieldValueType.HighPrecisionTimeStamp => true,
      FieldValueType.HighPrecisionDate     => true,
      _                                    => false
    };

    /// <summary>The key of a historic key field that holds dates (Storm.Ui's trades watcher keys its bars by it), else null.</summary>
    public static string ValidateIsDateTimeField(this FieldSpec? field) => field is { } spec && spec.IsDate() ? spec.Key : null;
    
    /// <summary>
    /// Throws ArgumentException for any value type that GetCustomFieldType does not map.
    /// </summary>
    public static CustomField AsCustomField(in FieldSpec spec)
    {
      return new CustomField(spec.Key, GetCustomFieldType(spec.ValueType));
    }
    
    public static CustomFieldType GetCustomFieldType(this in FieldSpec fieldSpec)
    {
      return GetCustomFieldType(fieldSpec.ValueType);
    }

    /// <summary>
    /// String maps to CustomFieldType.String here. Int64, LowPrecisionPrice, UnsignedInt32,
    /// HighPrecisionDate and any other unlisted type throw ArgumentException.
    /// </summary>
    public static CustomFieldType GetCustomFieldType(FieldValueType fieldValueType) => fieldValueType switch
    {
      FieldValueType.Decimal            => CustomFieldType.Decimal,
      FieldValueType.PrecisionPrice     => CustomFieldType.Decimal,
      FieldValueType.Int32              => CustomFieldType.Int,
      FieldValueType.Double             => CustomFieldType.Double,
      FieldValueType.HighPrecisionQuantity   => CustomFieldType.Double,
      FieldValueType.HighPrecisionTimeStamp  => CustomFieldType.DateTime,
      FieldValueType.Date               => CustomFieldType.DateTime,
      FieldValueType.HighPrecisionTimeSpan => CustomFieldType.Time,
      FieldValueType.String             => CustomFieldType.String,
      _ => throw new ArgumentException($"Unsupported field type: {fieldValueType}", nameof(fieldValueType))
    };
  }
}
