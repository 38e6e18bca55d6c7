using System.Collections.Generic;
using System.Linq;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;

namespace Ellevo.Data.TorriRix;

/// <summary>
/// Converters and mappers between <see cref="FieldSpec" />, <see cref="Field" />
/// and <see cref="FieldSet" />.
/// Also wraps paired (FieldSpec, Field) sequences in <see cref="FieldWithSpec" />.
/// </summary>
public static class FieldsConversionHelpers
{
  /// <inheritdoc cref="GetHistoricFieldsPerAggregation(IEnumerable{FieldSpec}, AggregationType, FieldSpecPredicate)" />
  internal static IEnumerable<FieldWithSpec> GetHistoricFieldsPerAggregation(this FieldSet fields,
    AggregationType aggregation, FieldSpecPredicate? isHistoricKeyField = null) =>
    GetHistoricFieldsPerAggregation(fields.Fields, aggregation, isHistoricKeyField);

  /// <summary>
  /// Returns the supported fields for the aggregation, each paired with
  /// a Field instance created from its spec.
  /// </summary>
  internal static IEnumerable<FieldWithSpec> GetHistoricFieldsPerAggregation(
    IEnumerable<FieldSpec> fields, AggregationType aggregation, FieldSpecPredicate? isHistoricKeyField = null)
  {
    return fields.GetFieldsFor(aggregation.AsFieldQueryTypeSupport(), isHistoricKeyField)
      .Select(spec => new FieldWithSpec(
        spec,
        FidField.From(in spec)
      ));
  }

  /// <summary>
  /// Returns a default field for the given aggregation type.
  /// The default field is the primary field if available.
  /// </summary>
  internal static Field? GetDefaultHistoricFieldPerAggregation(
    IEnumerable<FieldWithSpec> fields, AggregationType aggregation)
  {
    var primaryStatus = aggregation.AsFieldPrimaryStatus();

    Field? defaultField = null;
    Field? defaultPrice = null;
    Field? defaultLast = null;

    foreach (var (field, spec) in fields)
    {
      if (spec.IsPrimaryFor(primaryStatus))
      {
        return field;
      }

      switch (field.DataType)
      {
        case FieldDataType.Real:
          defaultLast ??= field;
          defaultPrice ??= field;
          break;

        case FieldDataType.Binary:
          defaultLast ??= field;
          break;
      }

      if (defaultField == null && field.IsInRole(FieldRole.Value))
      {
        defaultField = field;
      }
    }

    return defaultField ?? defaultPrice ?? defaultLast;
  }

  /// <summary>
  /// Returns a default historic field spec for the given aggregation type.
  /// The default field is the primary field if available.
  /// </summary>
  /// <remarks>
  /// Mirror of <see cref="GetDefaultHistoricFieldPerAggregation(IEnumerable{FieldWithSpec}, AggregationType)" />
  /// that returns the underlying <see cref="FieldSpec" /> instead of the resolved <see cref="Field" />.
  /// </remarks>
  public static FieldSpec? GetDefaultHistoricFieldSpecPerAggregation(
    IEnumerable<FieldSpec> fields, AggregationType aggregation)
  {
    var primaryStatus = aggregation.AsFieldPrimaryStatus();

    FieldSpec? defaultField = null;
    FieldSpec? defaultPrice = null;
    FieldSpec? defaultLast = null;

    foreach (var spec in fields)
    {
      if (spec.IsPrimaryFor(primaryStatus))
      {
        return spec;
      }

      switch (spec.ValueType)
      {
        case FieldValueType.Real:
          defaultLast ??= spec;
          defaultPrice ??= spec;
          break;

        case FieldValueType.Binary:
          defaultLast ??= spec;
          break;
      }

      if (defaultField == null && spec.Role == FieldRole.Value)
      {
        defaultField = spec;
      }
    }

    return defaultField ?? defaultPrice ?? defaultLast;
  }

  /// <summary>
  /// Map a field set from a <see cref="FieldSet"/> with a set of currently supported fields
  /// and returns the historic fields associated with their corresponding field specs.
  /// </summary>
  /// <param name="fieldSet">
  /// The field set to map.
  /// </param>
  /// <param name="aggregationType">
  /// The requested aggregation type.
  /// </param>
  public static IEnumerable<Field> MapHistoricFields(this FieldSet fieldSet,
    AggregationType aggregationType, FieldSetId? fieldSetId = null) =>
    fieldSet.GetHistoricFieldsFromFieldSpecs(aggregationType, fieldSetId).Select(fieldAndSpec => fieldAndSpec.Field);

  /// <param name="fieldSpecs">
  /// The field specs to use.
  /// </param>
  /// <inheritdoc cref="MapHistoricFields(FieldSet, AggregationType, FieldSetId)"/>
  public static IEnumerable<Field> MapHistoricFields(IEnumerable<FieldSpec> fieldSpecs,
    AggregationType aggregationType, FieldSetId? fieldSetId = null) =>
    GetHistoricFieldsFromFieldSpecs(fieldSpecs, aggregationType, fieldSetId).Select(fieldAndSpec => fieldAndSpec.Field);

  /// <summary>
  /// Associates each query <see cref="Field"/> with a corresponding historic <see cref="FieldSpec"/>
  /// to use when decoding its value.
  /// </summary>
  /// <remarks>
  /// When a field spec is configured with a weight field key that cannot be matched in the
  /// available unweighted fields, a warning is traced and the field is returned without a
  /// weight field, instead of throwing.
  /// </remarks>
  internal static IEnumerable<FieldWithSpec> GetHistoricFieldsFromFieldSpecs(this FieldSet fieldSet,
    AggregationType aggregationType, FieldSetId? fieldSetId = null) =>
    GetHistoricFieldsFromFieldSpecs(fieldSet.Fields, aggregationType, fieldSetId);

  /// <param name="fieldSpecs">
  /// The field specs to use.
  /// </param>
  /// <param name="aggregationType">
  /// The requested aggregation type (used only for diagnostics when a weight FID cannot be resolved).
  /// </param>
  /// <inheritdoc cref="GetHistoricFieldsFromFieldSpecs(FieldSet, AggregationType, FieldSetId)"/>
  internal static IEnumerable<FieldWithSpec> GetHistoricFieldsFromFieldSpecs(
    IEnumerable<FieldSpec> fieldSpecs,
    AggregationType aggregationType, FieldSetId? fieldSetId = null)
  {
    var nonWeightedFields = new ReadOnlyMap<string, Field>(UnweightedKeyedFields(fieldSpecs),
      FieldSpecHelper.FidComparerInstance);

    foreach (var spec in fieldSpecs)
    {
      if (nonWeightedFields.TryGetValue(spec.Key, out var field))
      {
        yield return new FieldWithSpec(spec, field);
      }
      else if (!string.IsNullOrEmpty(spec.WeightFieldKey) &&
               nonWeightedFields.TryGetValue(spec.WeightFieldKey, out var weightFieldRef))
      {
        // Weighted specs get their own Field instance carrying the matched weight field.
        yield return new FieldWithSpec(spec, FidField.From(in spec, null, weightFieldRef));
      }
      else
      {
        // Something we would generally throw for - we no longer
        // throw for robustness and provide a trace warning instead.
        if (fieldSetId != null)
        {
          TraceExt.TraceWarning("Field Sets",
            $"Weight FID \"{spec.WeightFieldKey ?? "null"}\" referenced by field \"{spec.Key}\" " +
            $"was not found in the Field Set {fieldSetId} for aggregation {aggregationType}.");
        }
        else
        {
          TraceExt.TraceWarning("Field Sets",
            $"Weight FID \"{spec.WeightFieldKey ?? "null"}\" referenced by field \"{spec.Key}\" " +
            $"was not found in list of available fields for aggregation {aggregationType}.");
        }

        yield return new FieldWithSpec(spec, FidField.From(in spec));
      }
    }
  }

  /// <summary>
  /// Conversion of an aggregation type to the most restrictive match with <see cref="FieldQueryTypeSupport"/>
  /// that includes this aggregation type.
  /// </summary>
  public static FieldQueryTypeSupport AsFieldQueryTypeSupport(this AggregationType aggregation) => aggregation switch
  {
    AggregationType.Any or AggregationType.Low or AggregationType.High or AggregationType.Open
      or AggregationType.Close => FieldQueryTypeSupport.Basic,
    AggregationType.Mid => FieldQueryTypeSupport.MidOnly,
    AggregationType.Off or AggregationType.Pre => FieldQueryTypeSupport.OffPre,
    AggregationType.Vwap => FieldQueryTypeSupport.Vwap,
    AggregationType.Daily or AggregationType.None => FieldQueryTypeSupport.Daily,
    AggregationType.Intraday => FieldQueryTypeSupport.Intraday,
    AggregationType.Tick => FieldQueryTypeSupport.Tick,
    AggregationType.ForwardCurve or AggregationType.Eod => FieldQueryTypeSupport.Curve,
    _ => FieldQueryTypeSupport.None,
  };

  /// <summary>
  /// Conversion of an aggregation type to the most closely matching <see cref="FieldPrimaryStatus"/>.
  /// </summary>
  public static FieldPrimaryStatus AsFieldPrimaryStatus(this AggregationType aggregation) => aggregation switch
  {
    AggregationType.Any or AggregationType.Low or AggregationType.High or AggregationType.Open
      or AggregationType.Close => FieldPrimaryStatus.Basic,
    AggregationType.Mid => FieldPrimaryStatus.MidOnly,
    AggregationType.Off or AggregationType.Pre => FieldPrimaryStatus.OffPre,
    AggregationType.Vwap => FieldPrimaryStatus.Vwap,
    AggregationType.Daily or AggregationType.None => FieldPrimaryStatus.Daily,
    AggregationType.Intraday => FieldPrimaryStatus.Intraday,
    AggregationType.Tick => FieldPrimaryStatus.Tick,
    AggregationType.ForwardCurve or AggregationType.Eod => FieldPrimaryStatus.Curve,
    _ => FieldPrimaryStatus.None
  };

  /// <summary>
  /// Returns a Field keyed by its spec key for every spec without a weight field.
  /// </summary>
  internal static IEnumerable<KeyValuePair<string, Field>> UnweightedKeyedFields(IEnumerable<FieldSpec> fieldSpecs)
  {
    foreach (var spec in fieldSpecs)
    {
      if (!string.IsNullOrEmpty(spec.WeightFieldKey))
      {
        continue;
      }

      yield return new KeyValuePair<string, Field>(spec.Key, FidField.From(in spec));
    }
  }
}
