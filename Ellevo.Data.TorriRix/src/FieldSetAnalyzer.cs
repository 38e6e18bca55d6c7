using System.Collections.Generic;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;

namespace Ellevo.Data.TorriRix;

/// <summary>
/// Analyzer of a given field set definition. After analyzing a given
/// <see cref="FieldSet"/> against a specific <see cref="AggregationType"/>,
/// the analyzer communicates the validity of the set, and if valid, the
/// available fields with the corresponding key field, primary field,
/// and minimum and maximum fields.
/// </summary>
public sealed class FieldSetAnalyzer
{
  /// <summary>
  /// The most relevant key field to use (if applicable)
  /// </summary>
  /// <remarks>
  /// Should match one of the <see cref="AvailableFieldSpecs"/>.
  /// </remarks>
  public FieldSpec? KeySpec { get; }

  /// <summary>
  /// The most relevant primary field to use (if applicable)
  /// </summary>
  /// <remarks>
  /// Should match one of the <see cref="AvailableFieldSpecs"/>.
  /// </remarks>
  public FieldSpec? PrimarySpec { get; }

  /// <summary>
  /// The most relevant minimum field to use (if applicable)
  /// </summary>
  /// <remarks>
  /// Should match one of the <see cref="AvailableFieldSpecs"/>.
  /// </remarks>
  public FieldSpec? MinSpec { get; }

  /// <summary>
  /// The most relevant maximum field to use (if applicable)
  /// </summary>
  /// <remarks>
  /// Should match one of the <see cref="AvailableFieldSpecs"/>
  /// </remarks>
  public FieldSpec? MaxSpec { get; }

  /// <summary>
  /// Indicates if the set has a calculated midpoint.
  /// </summary>
  public bool HasMidPoint { get; }

  /// <summary>
  /// The available fields (if applicable). Gathers fields
  /// supported for the analyzed aggregation type,
  /// including the role fields (PrimarySpec, MinSpec and MaxSpec)
  /// and the MidPoint.
  ///
  /// Will be an empty array of fields if
  /// <see cref="IsValidStableSet"/> indicates <c>false</c>.
  /// </summary>
  /// <remarks>
  /// Should include <see cref="PrimarySpec"/>,
  /// <see cref="MinSpec"/> and <see cref="MaxSpec"/>.
  /// </remarks>
  public ReadOnlyArray<FieldSpec> AvailableFieldSpecs { get; }

  /// <summary>
  /// Indicates if the set is valid and that there
  /// are some fields available for streaming in the
  /// <see cref="AvailableFieldSpecs"/>.
  /// </summary>
  public bool IsValidStableSet { get; private set; }

  /// <summary>
  /// If <c>null</c>, the analysis succeeded.
  /// Otherwise the analysis provides an error condition.
  /// </summary>
  /// <remarks>
  /// A non-<c>null</c> value here will hence coincide
  /// with <see cref="IsValidStableSet"/> indicating <c>false</c>.
  /// </remarks>
  public string? ErrorMessage { get; private set; }

  /// <summary>
  /// Analyze the given field set for an aggregation type.
  /// </summary>
  public FieldSetAnalyzer(FieldSet fieldSet, AggregationType aggregationType)
  {
    ExceptionHelpers.ThrowIfNull(fieldSet, nameof(fieldSet));

    var traceCategory = $"{nameof(FieldSetAnalyzer)}({fieldSet.Id?.ToString() ?? "unknown_field_set_id"}_{aggregationType})";

    AvailableFieldSpecs = EmptyReadOnlyArray<FieldSpec>.Instance;

    if (fieldSet.Status != SynchronizationStatus.Normal)
    {
      InvalidFieldSetDefinition(fieldSet.Status == SynchronizationStatus.Error ? fieldSet.ErrorMessage : string.Empty,
        fieldSet: fieldSet, traceCategory: traceCategory);

      return;
    }

    var availableSpecs = new List<FieldSpec>();
    var queryTypeSupport = aggregationType.AsFieldQueryTypeSupport();
    var primaryStatus = aggregationType.AsFieldPrimaryStatus();

    foreach (var fieldSpec in fieldSet.Fields)
    {
      if (!fieldSpec.IsSupportedFor(queryTypeSupport))
      {
        // Some role fields (Mid, Primary, Key) may not be supported for
        // the given aggregation - in this case we'll continue and they'll
        // be filtered out and will not be used.
        continue;
      }

      if (fieldSpec.MatchesFieldKey(DefaultFieldSpecs.MidPoint.Key))
      {
        if (HasMidPoint)
        {
          InvalidFieldSetDefinition("Multiple MidPoint fields detected.", fieldSet: fieldSet,
            traceCategory: traceCategory);

          return;
        }

        HasMidPoint = true;
      }

      if (fieldSpec.IsPrimaryFor(primaryStatus))
      {
        if (PrimarySpec.HasValue)
        {
          InvalidFieldSetDefinition(
            $"Multiple primary fields detected ({PrimarySpec.Value.Key} and {fieldSpec.Key}).",
            fieldSet: fieldSet,
            traceCategory: traceCategory);

          return;
        }

        if (fieldSpec.IsNumeric())
        {
          PrimarySpec = fieldSpec;
        }
        else
        {
          InvalidFieldSetDefinition(
            $"Field that is marked as primary - {fieldSpec} is not numeric.",
            fieldSet: fieldSet,
            traceCategory: traceCategory);

          return;
        }
      }

      switch (fieldSpec.Role)
      {
        case FieldRole.Key:
          if (KeySpec != null)
          {
            InvalidDuplicateOrConflict(FieldRole.Key, KeySpec.Value, fieldSpec, fieldSet: fieldSet,
              traceCategory: traceCategory);

            return;
          }

          KeySpec = fieldSpec;

          continue;

        case FieldRole.Min:
          if (!string.IsNullOrEmpty(fieldSpec.SubscriptionGroup))
          {
            break;
          }

          if (MinSpec != null)
          {
            InvalidDuplicateOrConflict(FieldRole.Min, MinSpec.Value, fieldSpec, fieldSet: fieldSet,
              traceCategory: traceCategory);

            return;
          }

          MinSpec = fieldSpec;
          break;

        case FieldRole.Max:
          if (!string.IsNullOrEmpty(fieldSpec.SubscriptionGroup))
          {
            break;
          }

          if (MaxSpec != null)
          {
            InvalidDuplicateOrConflict(FieldRole.Max, MaxSpec.Value, fieldSpec, fieldSet: fieldSet,
              traceCategory: traceCategory);

            return;
          }

          MaxSpec = fieldSpec;
          break;
      }

      availableSpecs.Add(fieldSpec);
    }

    if (availableSpecs.Count > 0)
    {
      AvailableFieldSpecs = availableSpecs.ToReadOnlyArray();
      IsValidStableSet = true;
    }
    else
    {
      var reason = $"No fields are available for {aggregationType} subscription.";
      InvalidFieldSetDefinition(reason, reason, fieldSet: fieldSet, traceCategory: traceCategory);
    }
  }

  void InvalidDuplicateOrConflict(FieldRole role, FieldSpec first, FieldSpec second,
    FieldSet fieldSet, string traceCategory) =>
    InvalidFieldSetDefinition(
      $"Multiple fields ({first.Key} and {second.Key}) with {role} role detected.",
      fieldSet: fieldSet, traceCategory: traceCategory);

  void InvalidFieldSetDefinition(string technicalError, string? userMessage = null,
    FieldSet? fieldSet = null, string traceCategory = null!)
  {
    IsValidStableSet = false;

    var idText = fieldSet?.Id == null ? string.Empty : $" for {fieldSet.Id}";
    ErrorMessage = userMessage ?? $"Invalid data set definition{idText}.";

    TraceExt.TraceErrorWithDebugAssert(traceCategory, technicalError);
  }
}
