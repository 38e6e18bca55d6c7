/*
 * Extension helpers that decide which fields of a selected symbol apply to a query.
 * GetFieldStatesFor uses either the symbol's own field states or those of its underlying field
 * set. It keeps the states whose name is in the matching available-fields map and whose spec
 * passes IsSupportedFor. The GetFields and GetSelectedFields variants project that lazy sequence
 * to specs, optionally keeping only selected ones. GetMergedFieldState reduces one field's checked
 * state across many symbols to a single tri-state value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ellevo.Data;

namespace Storm.Layout
{
    public static class SelectedSymbolWithFieldsHelpers
    {
        /// <summary>
        /// Returns the available fields map for the specified symbol.
        /// </summary>
        public static FieldsMap GetFieldsMap(this ISelectedSymbolWithFields symbol, bool preferUnderlyingFieldSet = false)
        {
            // Falls back to the symbol's own map when there is no underlying set or it has no
            // available fields. GetFieldStatesFor yields nothing in that case instead.
            if (preferUnderlyingFieldSet)
            {
                var availableFields = symbol.UnderlyingFieldSet?.AvailableFields;

                if (availableFields != null)
                    return availableFields;
            }

            return symbol.AvailableFields;
        }

        /// <summary>
        /// Returns the field states of the specified symbol that are supported for the specified query context.
        /// </summary>
        public static IEnumerable<FieldState> GetFieldStatesFor(this ISelectedSymbolWithFields symbol, QueryContext queryContext, bool useUnderlyingFieldSet = false)
        {
            // As an iterator this body runs only when the result is enumerated. Iterators cannot
            // take in parameters, so the query context is passed by value here.
            if (symbol == null)
                yield break;

            // Asking for the underlying set when there is none gives an empty sequence rather than
            // the symbol's own fields.
            if (useUnderlyingFieldSet && symbol.UnderlyingFieldSet == null)
                yield break;

            var fieldsMap = useUnderlyingFieldSet ? symbol.UnderlyingFieldSet.AvailableFields : symbol.AvailableFields;

            if (fieldsMap == null)
                yield break;

            var fields = useUnderlyingFieldSet ? symbol.UnderlyingFieldSet.FieldStates : symbol.Fields;

            if (fields == null)
                yield break;

            foreach (var field in fields)
            {
                // The support check uses the spec found by name in the available-fields map, not
                // the state's own field. States whose name is missing from the map are dropped.
                if (fieldsMap.TryGet(field.Field.Name, out var spec) && IsSupportedFor(spec, queryContext))
                    yield return field;
            }
        }

        public static bool IsSupportedFor(in FieldSpec spec, in QueryContext queryContext)
        {
            // Timeframe-role fields get an extra query-type check in every context except the
            // quote context.
            if (spec.IsInRole(FieldRole.Timeframe) && queryContext != QueryContexts.Quote)
            {
                var queryType = queryContext.QueryType;
                if (!(queryType == FieldQueryTypeSupport.RequestLine && !spec.IsSupportedFor(queryType)))
                    return false;
            }

            // Under Weighted, Linear, Daily or Monthly aggregation a field needs both an
            // aggregation method and an aggregatable value type. For example, a Double field whose
            // method is None is rejected under Daily. Other aggregation types skip this check.
            if (queryContext.TryGetEffectiveAggregationType(out var aggregationType)
                && aggregationType is AggregationType.Weighted or AggregationType.Linear or AggregationType.Daily or AggregationType.Monthly)
            {
                return spec.AggregationMethod != FieldAggregationMethod.None && GetIsAggregatable(spec);
            }

            return true;
        }

        /// <summary>
        /// Returns the supported fields of the specified symbol for the specified query context.
        /// </summary>
        public static IEnumerable<FieldSpec> GetFieldsFor(this ISelectedSymbolWithFields symbol, in QueryContext queryContext, bool useUnderlyingFieldSet = false)
        {
            return symbol.GetFieldStatesFor(queryContext, useUnderlyingFieldSet).Select(f => f.Field);
        }

        /// <summary>
        /// Returns the supported quote fields of the specified symbol.
        /// </summary>
        public static IEnumerable<FieldSpec> GetFieldsForQuote(this ISelectedSymbolWithFields symbol, bool useUnderlyingFieldSet = false)
        {
            return symbol.GetFieldStatesFor(QueryContexts.Quote, useUnderlyingFieldSet).Select(f => f.Field);
        }

        /// <summary>
        /// Returns the selected supported fields of the specified symbol for the specified query context.
        /// </summary>
        public static IEnumerable<FieldSpec> GetSelectedFieldsFor(this ISelectedSymbolWithFields symbol, in QueryContext queryContext, bool useUnderlyingFieldSet = false)
        {
            return symbol.GetFieldStatesFor(queryContext, useUnderlyingFieldSet).Where(f => f.IsSelected).Select(f => f.Field);
        }

        /// <summary>
        /// Returns the selected supported quote fields of the specified symbol.
        /// </summary>
        public static IEnumerable<FieldSpec> GetSelectedFieldsForQuote(this ISelectedSymbolWithFields symbol, bool useUnderlyingFieldSet = false)
        {
            return symbol.GetFieldStatesFor(QueryContexts.Quote, useUnderlyingFieldSet).Where(f => f.IsSelected).Select(f => f.Field);
        }

        /// <summary>
        /// Returns the checked state shared by all qualifying symbols. It returns null when they
        /// disagree, when none qualify, or when symbols is null. Symbols without a field set id are
        /// skipped, and so are those whose sync status is NotSynced. Example: true, true gives
        /// true, while true then false returns null at the second symbol without looking further.
        /// </summary>
        public static bool? GetMergedFieldState(IEnumerable<ISelectedSymbolWithFields> symbols, string fieldName)
        {
            if (symbols == null)
                return null;

            // A separate flag is needed because result is null both before the first qualifying
            // symbol and as the answer for disagreement.
            bool initialized = false;
            bool? result = null;

            foreach (var symbol in symbols)
            {
                if (symbol.FieldSetId == null)
                    continue;

                if (symbol is WithSynchronizationStatus status
                    && (status.Status == SynchronizationStatus.NotSynced))
                {
                    continue;
                }

                bool isChecked = symbol[fieldName];

                if (initialized)
                {
                    if (result != isChecked)
                        return null;
                }
                else
                {
                    result = isChecked;
                    initialized = true;
                }
            }

            return result;
        }

        /// <summary>
        /// Lazily yields each field's name; a null sequence gives an empty one.
        /// </summary>
        public static IEnumerable<string> GetNames(this IEnumerable<FieldSpec> fields)
        {
            if (fields == null)
                yield break;

            foreach (var field in fields)
            {
                yield return field.Name;
            }
        }

        /// <summary>
        /// Only these six value types count as aggregatable; every other value type does not.
        /// </summary>
        internal static bool GetIsAggregatable(in FieldSpec spec)
        {
            return spec.ValueType switch
            {
                FieldValueType.Double => true,
                FieldValueType.Quotation => true,
                FieldValueType.Rational => true,
                FieldValueType.SessionTime => true,
                FieldValueType.Time => true,
                FieldValueType.TimeSpan => true,
                _ => false
            };
        }
    }
}
