/*
 * Query helpers over FieldSet and FieldSpec. They filter a set's specs by query type, pick a
 * primary-key or default numeric spec, map MvFieldType codes to FieldValueType, recognise the
 * default field set and turn specs into CustomField columns. Each spec is tested with
 * IsSupportedFor. The AggregationType overloads convert to FieldQueryTypeSupport and then call the
 * FieldQueryTypeSupport versions.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Ellevo.Connectivity.IpcClient;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;

namespace Ellevo.Data.TorriRix
{
  internal static class FieldSetHelpers
  {
    /// <summary>
    /// This is a lazy iterator, so the Status and null checks run on the first enumeration, not at
    /// the call. An unstable set or a null Fields list yields an empty sequence instead of
    /// throwing.
    /// </summary>
    public static IEnumerable<FieldSpec> GetFieldsFor(this FieldSet fieldSet, FieldQueryTypeSupport queryType)
    {
      if (fieldSet.Status != SynchronizationStatus.Stable)
        yield break;
      var fields = fieldSet.Fields;
      if (fields == null) 
        yield break;
      foreach (var spec in fields)
      {
        if (spec.IsSupportedFor(queryType))
          yield return spec;
      }
    }
    /// <summary>
    /// Only the six listed types count as numeric here. HighPrecisionQuantity is not among them, so
    /// GetDefaultSpecFor never picks a quantity field.
    /// </summary>
    public static bool IsNumeric(FieldValueType valueType)
    {
      switch (valueType)
      {
      case FieldValueType.Int32:
      case FieldValueType.Int64:
      case FieldValueType.Double:
      case FieldValueType.Decimal:
      case FieldValueType.PrecisionPrice:
      case FieldValueType.LowPrecisionPrice:
        return true;
      default: 
        return false;
      }
    }
    
    public const string DefaultFidGroupName = "default";
    
    public static FieldSpec? GetPrimaryKeySpec(this FieldSet fieldSet, AggregationType aggregation)
    {
      return fieldSet.GetPrimaryKeySpec(aggregation.AsFieldQueryTypeSupport());
    }

    public static FieldSpec? GetDefaultSpecFor(this FieldSet fieldSet, AggregationType aggregation, FieldPrimaryStatus status)
    {
      FieldQueryTypeSupport queryTypeSupport = aggregation.AsFieldQueryTypeSupport();
      return GetDefaultSpecFor(fieldSet, queryTypeSupport, status);
    }

    /// <summary>
    /// Returns the first spec that supports the query type and has the PrimaryKey role. Unlike
    /// GetDefaultSpecFor, it does not check the set's stability first.
    /// </summary>
    public static FieldSpec? GetPrimaryKeySpec(this FieldSet fieldSet, FieldQueryTypeSupport queryTypeSupport)
    {
      return fieldSet.Fields.Where(spec => spec.IsSupportedFor(queryTypeSupport)).FirstOrNull(spec => spec.Role == FieldRole.PrimaryKey);
    }
    /// <summary>
    /// Only supported numeric specs are candidates. The first candidate that is primary for the
    /// status is returned at once; otherwise the first UsedForPricing candidate wins, then the
    /// first candidate of any role, else null. Example: with A (Int32, no role) and B
    /// (PrecisionPrice, UsedForPricing) and neither primary, A becomes the fallback and B the
    /// pricing choice, so B is returned.
    /// </summary>
    public static FieldSpec? GetDefaultSpecFor(this FieldSet fieldSet, FieldQueryTypeSupport typeSupport, FieldPrimaryStatus status)
    {
      if (!fieldSet.IsStable())
        return null;
      ReadOnlyArray<FieldSpec> fields = fieldSet.Fields;
      FieldSpec? specForPrimaryStatus = default;
      FieldSpec? specForPrimaryKey = default;
      foreach (var spec in fields)
      {
        if (spec.IsSupportedFor(typeSupport) && IsNumeric(spec.ValueType))
        {
          if (spec.IsPrimaryFor(status))
            return spec;
          else if (spec.Role == FieldRole.UsedForPricing)
            specForPrimaryKey = specForPrimaryKey ?? spec;
          // This also runs for pricing candidates, so it always holds the very first candidate as
          // the last resort.
          specForPrimaryStatus = specForPrimaryStatus ?? spec;
        }
      }
      return specForPrimaryKey ?? specForPrimaryStatus;
    }

    /// <summary>
    /// A null type logs a warning and returns null. UNKNOWN logs and returns Undefined, and any
    /// code not listed throws InvalidEnumArgumentException. isQuantity only redirects INT, FLOAT,
    /// DOUBLE and INT64 to HighPrecisionQuantity; QUANTITY maps there regardless.
    /// </summary>
    public static FieldValueType? MapFieldValueType(string fieldName, MvFieldType? fieldType, bool isQuantity = false)
    {
      if (fieldType is null)
      {
        TraceExt.TraceWarning("Field Sets", $"Received NULL field value type for field {fieldName ?? "null"}.");
        return null;
      }
      switch (fieldType.Value)
      {
      case MvFieldType.UNKNOWN:
        TraceExt.TraceWarningWithDebugAssert($"Received 'UNKNOWN' field value type for field '{fieldName ?? "null"}'.");
        return FieldValueType.Undefined;
      case MvFieldType.STRING:
        return FieldValueType.String;
      case MvFieldType.INT:
        return isQuantity? FieldValueType.HighPrecisionQuantity : FieldValueType.Int32;
      case MvFieldType.DECIMAL64:
        return FieldValueType.Decimal;
      case MvFieldType.PRICE:
        return FieldValueType.PrecisionPrice;
      case MvFieldType.TIME:
        return FieldValueType.HighPrecisionTimeSpan;
      case MvFieldType.DATETIME:
        return FieldValueType.HighPrecisionTimeStamp;
      case MvFieldType.UINT:
        return FieldValueType.UnsignedInt32;
      case MvFieldType.DATE:
        return FieldValueType.Date;
      case MvFieldType.FLOAT:
        return isQuantity ? FieldValueType.HighPrecisionQuantity : FieldValueType.LowPrecisionPrice;
      case MvFieldType.DOUBLE:
        return isQuantity ? FieldValueType.HighPrecisionQuantity : FieldValueType.Double;
      case MvFieldType.INT64:
        return isQuantity ? FieldValueType.HighPrecisionQuantity : FieldValueType.Int64;
      case MvFieldType.QUANTITY:
        return FieldValueType.HighPrecisionQuantity;
      case MvFieldType.TENF:
        return FieldValueType.HighPrecisionDate;
      // TIME and TSENF both become HighPrecisionTimeSpan.
      case MvFieldType.TSENF:
        return FieldValueType.HighPrecisionTimeSpan;
      default:
        throw new InvalidEnumArgumentException($"Unexpected {nameof(MvFieldType)} value '{fieldType.Value}' for field '{fieldName ?? "null"}'.");
      }
    }
    
    /// <summary>
    /// Returns true for a DefaultFieldSetId, or for a fid-group id whose group name equals
    /// "default" in any case, such as "DEFAULT". A null group name gives false.
    /// </summary>
    public static bool IsDefaultFieldSetId(this FieldSetId id)
    {
      if (id is DefaultFieldSetId)
        return true;
      return id is FidGroupFieldSetHub.SetId fidGroupId && IsDefaultFidGroupName(fidGroupId.FidGroup);
    }

    public static bool IsDefaultFidGroupName(string fidGroup)
    {
      return string.Equals(fidGroup, DefaultFidGroupName, StringComparison.OrdinalIgnoreCase);
    }

    private static readonly string MidPoint = KnownFieldsMap.GetFieldName("MidPoint");

    /// <summary>
    /// Lazily yields one CustomField per spec and skips the MidPoint key. The skip uses exact
    /// string inequality, not FidEqualityComparer, so a "gv."-prefixed MidPoint key is kept. An
    /// unmapped value type throws only when that element is enumerated.
    /// </summary>
    public static IEnumerable<CustomField> GetQueryFields(IEnumerable<FieldSpec> fields)
    {
      foreach (var field in fields)
      {
        if (field.Key != MidPoint)
          yield return new CustomField(field.Key, GetCustomFieldType(field));
      }
    }

    /// <summary>
    /// There are no cases for String, Int64, UnsignedInt32, LowPrecisionPrice or HighPrecisionDate,
    /// so those types throw ArgumentException.
    /// </summary>
    internal static CustomFieldType GetCustomFieldType(in FieldSpec field) => field.ValueType switch
    {
      FieldValueType.Decimal            => CustomFieldType.Decimal,
      FieldValueType.PrecisionPrice     => CustomFieldType.Decimal,
      FieldValueType.Int32              => CustomFieldType.Int,
      FieldValueType.Double             => CustomFieldType.Double,
      FieldValueType.HighPrecisionQuantity => CustomFieldType.Double,
      FieldValueType.HighPrecisionTimeStamp  => CustomFieldType.DateTime,
      FieldValueType.Date               => CustomFieldType.DateTime,
      FieldValueType.HighPrecisionTimeSpan => CustomFieldType.Time,
      _ => throw new ArgumentException($"Unsupported field type {field.ValueType}", nameof(field))
    };
  }
}
