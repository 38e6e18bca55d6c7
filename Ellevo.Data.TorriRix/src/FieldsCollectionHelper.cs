/*
 * Builds FieldsCollection objects from a field set's field specs for one aggregation type. Each
 * public overload takes either a loaded FieldSet or an id plus a field array, with or without a
 * list of selected field names, and all of them lead into CreateFieldsCollectionInternal. That
 * method turns the aggregation type into a query-type support and a primary status. CollectFields
 * then filters the fields through SelectSupported, sets the key field aside and picks one primary
 * field. An optional delegate can replace the default support check and is passed down unchanged
 * through every layer.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;
using System.Linq;
using QuadeRex;
using QuadeRex.Diagnostics;
using QuadeRex.Collections;

namespace Ellevo.Data.TorriRix
{
    public static class FieldsCollectionHelper
    {
        /// <summary>
        /// Category written with the error traces for duplicate key or primary fields.
        /// </summary>
        private const string __traceCategory = "FieldsCollectionHelper";

        /// <summary>
        /// Created once when the type is first used, so every caller gets the same instance.
        /// </summary>
        public static FieldsCollection Empty { get; } = FieldsCollection.MakeEmpty();

        /// <summary>
        /// Passes null as the selection, so every supported non-key field is a candidate for the
        /// collection.
        /// </summary>
        public static FieldsCollection CreateFieldsCollection(
          FieldSet fieldSet,
          AggregationType aggregationType,
          out FieldSpec? keyFieldSpec,
          bool permitKeyFieldInList = false,
          IsFieldSupportedCheckHandler customIsSupportedCheck = null)
        {
            ExceptionHelpers.ThrowIfNull(fieldSet, "fieldSet");
            // Fields is read only after this check, so a FieldSet that is not yet Loaded fails
            // instead of yielding a partial collection.
            if (fieldSet.Status != SynchronizationStatus.Loaded)
            {
                ExceptionHelpers.ThrowInvalidOperation("FieldSet must be loaded before use.");
            }

            return CreateFieldsCollectionInternal(
              fieldSet.Id,
              fieldSet.Fields,
              aggregationType,
              null,
              out keyFieldSpec,
              permitKeyFieldInList,
              customIsSupportedCheck);
        }

        /// <summary>
        /// Does no null or status checks; the id and the array are used exactly as given.
        /// </summary>
        public static FieldsCollection CreateFieldsCollection(
          FieldSetId fieldSetId,
          ReadOnlyArray<FieldSpec> fields,
          AggregationType aggregationType,
          out FieldSpec? keyFieldSpec,
          bool permitKeyFieldInList = false,
          IsFieldSupportedCheckHandler customIsSupportedCheck = null)
        {
            return CreateFieldsCollectionInternal(
              fieldSetId,
              fields,
              aggregationType,
              null,
              out keyFieldSpec,
              permitKeyFieldInList,
              customIsSupportedCheck);
        }

        /// <summary>
        /// Throws on a null selection; names are matched against FieldSpec.Name, not Key.
        /// </summary>
        public static FieldsCollection CreateFieldsCollection(
          FieldSet fieldSet,
          AggregationType aggregationType,
          IEnumerable<string> selectedFields,
          out FieldSpec? keyFieldSpec,
          bool permitKeyFieldInList = false,
          IsFieldSupportedCheckHandler customIsSupportedCheck = null)
        {
            ExceptionHelpers.ThrowIfNull(fieldSet, "fieldSet");
            ExceptionHelpers.ThrowIfNull(selectedFields, "selectedFields");
            if (fieldSet.Status != SynchronizationStatus.Loaded)
            {
                ExceptionHelpers.ThrowInvalidOperation("FieldSet must be loaded before use.");
            }

            return CreateFieldsCollectionInternal(
              fieldSet.Id,
              fieldSet.Fields,
              aggregationType,
              selectedFields,
              out keyFieldSpec,
              permitKeyFieldInList,
              customIsSupportedCheck);
        }

        /// <summary>
        /// Unlike the FieldSet overload, selectedFields is not null-checked here, and a null value
        /// gets the same all-fields behaviour as the overload without a selection.
        /// </summary>
        public static FieldsCollection CreateFieldsCollection(
          FieldSetId fieldSetId,
          ReadOnlyArray<FieldSpec> fields,
          AggregationType aggregationType,
          IEnumerable<string> selectedFields,
          out FieldSpec? keyFieldSpec,
          bool permitKeyFieldInList = false,
          IsFieldSupportedCheckHandler customIsSupportedCheck = null)
        {
            return CreateFieldsCollectionInternal(
              fieldSetId,
              fields,
              aggregationType,
              selectedFields,
              out keyFieldSpec,
              permitKeyFieldInList,
              customIsSupportedCheck);
        }

        private static FieldsCollection CreateFieldsCollectionInternal(
          FieldSetId fieldSetId,
          ReadOnlyArray<FieldSpec> fields,
          AggregationType aggregationType,
          IEnumerable<string> selectedFields,
          out FieldSpec? keyFieldSpec,
          bool permitKeyFieldInList = false,
          IsFieldSupportedCheckHandler customIsSupportedCheck = null)
        {
            FieldQueryTypeSupport queryType = FieldsConversionHelpers.AsFieldQueryTypeSupport(aggregationType);
            FieldPrimaryStatus primaryStatus = FieldsConversionHelpers.AsFieldPrimaryStatus(aggregationType);
            IList<FieldSpec> selectedFieldSpecs = CollectFields(
              fieldSetId,
              fields,
              queryType,
              primaryStatus,
              selectedFields,
              out keyFieldSpec,
              out FieldSpec? primaryFieldSpec,
              permitKeyFieldInList,
              customIsSupportedCheck); // Pass custom delegate
            if (selectedFieldSpecs.IsEmpty() && primaryFieldSpec.HasValue)
            {
                selectedFieldSpecs.Add(primaryFieldSpec.Value);
            }

            // The collection stores the primary field's Key, not its Name, or null when no
            // included field was primary.
            return new FieldsCollection(fieldSetId, selectedFieldSpecs, aggregationType, primaryFieldSpec.HasValue ? primaryFieldSpec.GetValueOrDefault().Key : null);
        }

        /// <summary>
        /// Checks that the set is present and Loaded, then delegates to the id-and-array overload.
        /// </summary>
        public static IList<FieldSpec> CollectFields(
          FieldSet fieldSet,
          FieldQueryTypeSupport queryType,
          FieldPrimaryStatus primaryStatus,
          IEnumerable<string> selectedFields,
          out FieldSpec? keyFieldSpec,
          out FieldSpec? primaryFieldSpec,
          bool permitKeyFieldInList = false,
          IsFieldSupportedCheckHandler customIsSupportedCheck = null)
        {
            ExceptionHelpers.ThrowIfNull(fieldSet, "fieldSet");
            if (fieldSet.Status != SynchronizationStatus.Loaded)
            {
                ExceptionHelpers.ThrowInvalidOperation("FieldSet must be loaded before use.");
            }

            return CollectFields(
              fieldSet.Id,
              fieldSet.Fields,
              queryType,
              primaryStatus,
              selectedFields,
              out keyFieldSpec,
              out primaryFieldSpec,
              permitKeyFieldInList,
              customIsSupportedCheck); // Pass custom delegate
        }

        /// <summary>
        /// Walks the supported fields in input order. A key-role field becomes keyFieldSpec, and by
        /// default it is left out of the result. Every other field is added when selectedFields is
        /// null or contains its Name. Among the added fields, the first one that is primary for
        /// primaryStatus becomes primaryFieldSpec.
        /// </summary>
        public static IList<FieldSpec> CollectFields(
          FieldSetId fieldSetId,
          ReadOnlyArray<FieldSpec> fields,
          FieldQueryTypeSupport queryType,
          FieldPrimaryStatus primaryStatus,
          IEnumerable<string> selectedFields,
          out FieldSpec? keyFieldSpec,
          out FieldSpec? primaryFieldSpec,
          bool permitKeyFieldInList = false,
          IsFieldSupportedCheckHandler customIsSupportedCheck = null)
        {
            keyFieldSpec = new FieldSpec?();
            primaryFieldSpec = new FieldSpec?();
            // 16 is only a starting capacity; the list grows as needed.
            var selectedFieldSpecs = new List<FieldSpec>(16);
            foreach (var fieldSpec in SelectSupported(fieldSetId, fields, queryType, customIsSupportedCheck)) // Pass custom delegate
            {
                // IsSupportedFor is tested again here even when a custom delegate was used. A key
                // field that only the custom check accepts is therefore not taken as the key, and
                // it goes through selection like an ordinary field.
                if (fieldSpec.Role == FieldRole.Key && fieldSpec.IsSupportedFor(queryType))
                {
                    if (keyFieldSpec.HasValue)
                    {
                        // The first key is kept and later ones are only reported. For example,
                        // with key fields A then B, keyFieldSpec stays A and the trace names A and
                        // B by their Key.
                        TraceExt.TraceErrorWithDebugAssert(__traceCategory, "Duplicate historic key fields in field set '" + (fieldSetId?.ToString() ?? "unknown") + "': '" + keyFieldSpec.Value.Key + "' and '" + fieldSpec.Key + "'");
                    }
                    else
                    {
                        keyFieldSpec = fieldSpec;
                    }
                    // With the default false, the key field never reaches the list, even if its
                    // name is in selectedFields.
                    if (!permitKeyFieldInList)
                    {
                        continue;
                    }
                }
                // Contains uses default string equality, which is case-sensitive, and enumerates
                // selectedFields again for each field.
                if (selectedFields == null || selectedFields.Contains(fieldSpec.Name))
                {
                    // Only fields that pass the selection can become primary, so a primary field
                    // left out by selectedFields is neither picked nor reported.
                    if (fieldSpec.IsPrimaryFor(primaryStatus))
                    {
                        var fieldSpecNullable = primaryFieldSpec;
                        if (!fieldSpecNullable.HasValue)
                        {
                            primaryFieldSpec = fieldSpec;
                        }
                        else
                        {
                            // The second primary field is still added to the list below; only the
                            // first is recorded as primary.
                            TraceExt.TraceErrorWithDebugAssert(__traceCategory, "Duplicate primary fields in field set '" + (fieldSetId?.ToString() ?? "unknown") + "': '" + primaryFieldSpec.Value.Name + "' and '" + fieldSpec.Name + "'");
                        }
                    }
                    selectedFieldSpecs.Add(fieldSpec);
                }
            }
            return selectedFieldSpecs;
        }

        /// <summary>
        /// A lazy iterator, so neither the delegate defaulting nor any support check runs until the
        /// result is enumerated, and a null fields argument fails only at that point.
        /// </summary>
        public static IEnumerable<FieldSpec> SelectSupported(
      FieldSetId fieldSetId,
      IEnumerable<FieldSpec> fields,
      FieldQueryTypeSupport queryType,
      IsFieldSupportedCheckHandler isSupportedCheckDelegate = null)
        {
            // If no custom check is provided, use the default one.
            if (isSupportedCheckDelegate is null)
            {
                isSupportedCheckDelegate = __defaultSupportChecker;
            }

            foreach (var fieldSpec in fields)
            {
                // Call the (potentially custom) support check logic
                if (isSupportedCheckDelegate(fieldSetId, fieldSpec, queryType))
                {
                    yield return fieldSpec;
                }
            }
        }

        /// <summary>
        /// Ignores the field set id and uses the field's own IsSupportedFor; the spec is taken as
        /// an in parameter, which is a read-only reference.
        /// </summary>
        private static readonly IsFieldSupportedCheckHandler __defaultSupportChecker = (FieldSetId fieldSetId, in FieldSpec fieldSpec, FieldQueryTypeSupport queryType) => fieldSpec.IsSupportedFor(queryType);
    }
}
