/*
 * Static extension helpers that filter, search and describe the FieldSpec entries of a FieldSet or
 * of any FieldSpec sequence. Most lookups first keep only the specs supported for a requested
 * FieldQueryTypeSupport. They then pick or drop a spec by role: the historic key, with an optional
 * caller-supplied legacy test as fallback, or a numeric default spec chosen by primary status.
 * Other members map wire field types to FieldValueType, tell whether a set id or symbol belongs to
 * the default fid group, build the FieldSetKey for a MarketSymbol, and project specs into
 * CustomField entries or into name and key string sequences. No member keeps state between calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;

namespace Ellevo.Data.TorriRix
{
	public static class FieldSetHelper
	{
		/// <summary>
		/// IsDefaultFidGroupName compares against this name ignoring case, so "Default" and
		/// "DEFAULT" match as well.
		/// </summary>
		public const string DefaultFidGroupName = @"default";

		#region Strings

		/// <summary>
		/// Returns the friendly name for the specified <see cref="FieldSetId"/>. For instance when the id is a <see cref="FormulaFieldSetHub.SetId"/> the string
		/// returned includes the prefix "Formula Fields: " and then the symbol, otherwise the ToString() from the default implementation is called.
		/// </summary>
		/// <param name="id">The <see cref="FieldSetId"/> to get (display) name for.</param>
		/// <returns>If id isn't null a value not null.</returns>
		public static string ToDisplayName( this FieldSetId id )
		{
			// Formula ids are tested before fid group ids. For example, a fid group "extra" yields
			// "extra Field Set". Any other id falls back to ToString, so a null id throws
			// NullReferenceException here.
			string result = id is FormulaFieldSetHub.SetId f
				? @"Formula Fields: " + f.FormulaSymbol
				: id is FidGroupFieldSetHub.SetId g
					? g.FidGroup + @" Field Set"
					: id.ToString( );
			return result;
		}
		#endregion // Strings

		#region FieldSpec-Filters-And-Queries

		#region GetFieldsFor

		/// <summary>
		/// Delegates to the sequence overload, so the same null-predicate handling applies.
		/// Inclusion depends on FieldSpec.IsSupportedFor, not on the bitwise overlap test that
		/// GetFieldsForAny uses.
		/// </summary>
		public static IEnumerable< FieldSpec > GetFieldsFor(this FieldSet fields, FieldQueryTypeSupport queryTypes, FieldSpecPredicate excludeKey = null)
		{
			return GetFieldsFor(fields.Fields, queryTypes, excludeKey);
		}

		public static IEnumerable< FieldSpec > GetFieldsFor(this IEnumerable< FieldSpec > fields,
			 FieldQueryTypeSupport queryTypes,
			 FieldSpecPredicate excludeKey = null)
		{
			// A null predicate is replaced by FieldSpecHelper.Predicates.None, so the filter can
			// call excludeKey unconditionally.
			if (excludeKey is null)
				excludeKey = FieldSpecHelper.Predicates.None;
			// The result is lazy: fields is enumerated and excludeKey is invoked again each time
			// the returned sequence is enumerated.
			return fields.Where(spec => spec.IsSupportedFor(queryTypes) && !excludeKey(in spec, queryTypes));
		}

		public static IEnumerable< FieldSpec > GetFieldsForAny(this FieldSet fields,
			 FieldQueryTypeSupport queryTypes,
			 FieldSpecPredicate excludeKey = null)
		{
			if (excludeKey is null)
				excludeKey = FieldSpecHelper.Predicates.None;
			// A spec qualifies when its QueryTypes shares at least one flag with queryTypes. For
			// example, a request for two flags keeps a spec that supports only one of them.
			return fields.Fields.Where(field => (field.QueryTypes & queryTypes) != FieldQueryTypeSupport.None && !excludeKey(in field, queryTypes));
		}

		#endregion // GetFieldsFor

		#region GetFieldsForExtract Historic Key

		/// <summary>
		/// Returns the fields within the given field set that supported the specified
		/// <see cref="FieldQueryTypeSupport"/> (<paramref name="queryType"/>). Also sets the
		/// value for <paramref name="historicKeyField"/> with the specified <see cref="FieldSpec"/> that
		/// has the <see cref="FieldRole.HistoricKey"/> or <c>null</c> if none of the fields
		/// are <see cref="FieldRole.HistoricKey"/> and supported for the query type.
		/// </summary>
		/// <param name="fields"></param>
		/// <param name="queryType"></param>
		/// <param name="historicKeyField"></param>
		/// <param name="permitKeyFieldInList">
		///     If <c>true</c> the is no special filtering of the <see cref="FieldRole.HistoricKey"/>
		///     on the return result; otherwise the key is skipped and the return result
		///     excludes the key field.
		/// </param>
		/// <returns>
		/// A new sequence with a subset of the fields from the
		/// <paramref name="fields"/> that supported <paramref name="queryType"/> while excluding
		/// the <see cref="FieldSpec"/> whose <see cref="FieldRole"/> is <see cref="FieldRole.HistoricKey"/>
		/// and sets <paramref name="historicKeyField"/> to the actual key field or <c>null</c>; however
		/// if the <paramref name="fields"/> doesn't contain a <see cref="FieldSpec"/> with the <see cref="FieldRole.HistoricKey"/>
		/// or if that field isn't supported for the <paramref name="queryType"/> then the return
		/// result includes all of the <paramref name="fields"/> fields and <paramref name="historicKeyField"/>
		/// is set to <c>null</c> (regardless of <paramref name="permitKeyFieldInList"/> value).
		/// </returns>
		public static IEnumerable< FieldSpec > GetFieldsFor(this FieldSet fields,
			 FieldQueryTypeSupport queryType,
			 out FieldSpec? historicKeyField,
			 bool permitKeyFieldInList = false)
		{
			return GetFieldsFor_Internal(fields.Fields, queryType, out historicKeyField, null, permitKeyFieldInList);
		}

		public static IEnumerable< FieldSpec > GetFieldsFor(this IEnumerable< FieldSpec > fields,
			 FieldQueryTypeSupport queryType,
			 out FieldSpec? historicKeyField,
			 bool permitKeyFieldInList = false)
		{
			return GetFieldsFor_Internal(fields, queryType, out historicKeyField, null, permitKeyFieldInList);
		}

		public static IEnumerable< FieldSpec > GetFieldsFor(this FieldSet fields,
			 FieldQueryTypeSupport queryType,
			 out FieldSpec? historicKeyField,
			 FieldSpecPredicate isLegacyHistoricKeyTest,
			 bool permitKeyFieldInList = false)
		{
			// Unlike the overloads above, the legacy test is required; a null test throws
			// ArgumentNullException before any field is read.
			return GetFieldsFor_Internal(fields.Fields, queryType, out historicKeyField, isLegacyHistoricKeyTest ?? throw new ArgumentNullException(nameof(isLegacyHistoricKeyTest)), permitKeyFieldInList);
		}

		public static IEnumerable< FieldSpec > GetFieldsFor(this IEnumerable< FieldSpec > fields,
			 FieldQueryTypeSupport queryType,
			 out FieldSpec? historicKeyField,
			 FieldSpecPredicate isLegacyHistoricKeyTest,
			 bool permitKeyFieldInList = false)
		{
			return GetFieldsFor_Internal(fields, queryType, out historicKeyField, isLegacyHistoricKeyTest ?? throw new ArgumentNullException(nameof(isLegacyHistoricKeyTest)), permitKeyFieldInList);
		}

		/// <summary>
		/// Copies the supported specs into a list while recording two positions: the first spec
		/// with the HistoricKey role and the first spec the legacy test accepts. For example,
		/// supported specs A, B (legacy match) and C (HistoricKey) give indices 1 and 2. C is
		/// chosen, and unless permitKeyFieldInList is set the result is A, B.
		/// </summary>
		private static IEnumerable< FieldSpec > GetFieldsFor_Internal(IEnumerable< FieldSpec > fields,
			 FieldQueryTypeSupport queryType,
			 out FieldSpec? historicKeyField,
			 FieldSpecPredicate? isLegacyHistoricKeyTest,
			 bool permitKeyFieldInList)
		{
			// The out parameter must be assigned on every path, including the early returns below.
			historicKeyField = null;
			// With no query type requested nothing can be supported, so the input is never
			// enumerated.
			if (queryType == FieldQueryTypeSupport.None)
				return EmptyEnumerable< FieldSpec >.Instance;
			List< FieldSpec >? result = null;
			// These indices are positions in result, not in the input, because nextIndex advances
			// only when a spec is added.
			int? idxOfHistoricKeyFieldInResult = null;
			int? idxOfLegacyHistoricKeyFieldInResult = null;
			var nextIndex = 0;
			foreach (var spec in fields)
			{
				if (spec.IsSupportedFor(queryType))
				{
					if (idxOfHistoricKeyFieldInResult is null && spec.Role == FieldRole.HistoricKey)
						idxOfHistoricKeyFieldInResult = nextIndex;
					// The legacy test stops being called after its first match and is never called
					// when the predicate is null.
					if (idxOfLegacyHistoricKeyFieldInResult is null && isLegacyHistoricKeyTest is not null && isLegacyHistoricKeyTest(in spec, queryType))
						idxOfLegacyHistoricKeyFieldInResult = nextIndex;
					// The list is created lazily, so an input with no supported spec allocates
					// nothing and gets the shared empty instance.
					if (result is null)
						result = new List< FieldSpec >();
					result.Add(spec);
					++nextIndex;
				}
			}
			if (result is null)
				return EmptyEnumerable< FieldSpec >.Instance;

			// A role match always wins; the legacy index is used only when no spec has the
			// HistoricKey role.
			idxOfHistoricKeyFieldInResult ??= idxOfLegacyHistoricKeyFieldInResult;
			if (idxOfHistoricKeyFieldInResult.HasValue)
			{
				historicKeyField = result[idxOfHistoricKeyFieldInResult.Value];
				// The key is removed after historicKeyField is read, so the out value still holds
				// the key spec when the spec is dropped from the list.
				if (!permitKeyFieldInList) {
 					result.RemoveAt(idxOfHistoricKeyFieldInResult.Value);
				}
			}
			return result;
		}

		#endregion // GetFieldsForExtract Historic Key

		#region TryGetHistoricKeyField

		public static FieldSpec? TryGetHistoricKeyField(this FieldSet fields, FieldQueryTypeSupport queryType)
		{
			// A default or empty Fields returns null without running the search.
			return fields.Fields.IsDefaultOrEmpty ? null : TryGetHistoricKeyField_Internal(fields.Fields, queryType, null);
		}

		public static FieldSpec? TryGetHistoricKeyField(this FieldSet fields, FieldQueryTypeSupport queryType, FieldSpecPredicate isLegacyHistoricKeyTest)
		{
			if (isLegacyHistoricKeyTest is null)
				throw new ArgumentNullException(nameof(isLegacyHistoricKeyTest));
			return fields.Fields.IsDefaultOrEmpty ? null : TryGetHistoricKeyField_Internal(fields.Fields, queryType, isLegacyHistoricKeyTest);
		}

		/// <summary>
		/// The sequence overloads have no emptiness shortcut; an empty sequence reaches null
		/// through the loop.
		/// </summary>
		public static FieldSpec? TryGetHistoricKeyField(this IEnumerable< FieldSpec > fields, FieldQueryTypeSupport queryType)
		{
			return TryGetHistoricKeyField_Internal(fields, queryType, null);
		}

		public static FieldSpec? TryGetHistoricKeyField(this IEnumerable< FieldSpec > fields, FieldQueryTypeSupport queryType, FieldSpecPredicate isLegacyHistoricKeyTest)
		{
			return TryGetHistoricKeyField_Internal(fields, queryType, isLegacyHistoricKeyTest ?? throw new ArgumentNullException(nameof(isLegacyHistoricKeyTest)));
		}

		/// <summary>
		/// Returns the first supported HistoricKey spec as soon as the loop meets it. Otherwise it
		/// returns the first supported spec the legacy test accepted, or null. Unlike
		/// GetFieldsFor_Internal, a SymbolicInformation query returns null at once. For example, B
		/// (legacy match) followed by C (HistoricKey) gives C, while B alone gives B.
		/// </summary>
		private static FieldSpec? TryGetHistoricKeyField_Internal(IEnumerable< FieldSpec > fields, FieldQueryTypeSupport queryType, FieldSpecPredicate? isLegacyHistoricKeyTest)
		{
			if (queryType == FieldQueryTypeSupport.None || queryType == FieldQueryTypeSupport.SymbolicInformation)
				return null;
			FieldSpec? historicKeyFieldFallback = null;
			foreach (var spec in fields)
			{
				if (spec.IsSupportedFor(queryType))
				{
					if (spec.Role == FieldRole.HistoricKey)
					{
						return spec; // ***** return here.
					}
					if (historicKeyFieldFallback is null && isLegacyHistoricKeyTest is not null && isLegacyHistoricKeyTest(in spec, queryType))
						historicKeyFieldFallback = spec;
				}
			}
			return historicKeyFieldFallback;
		}

		#endregion // TryGetHistoricKeyField

		#region GetHistoricKeySpec

		public static FieldSpec? GetHistoricKeySpec(this FieldSet fieldSet, AggregationType aggregation)
		{
			return GetHistoricKeySpec(fieldSet, aggregation.AsFieldQueryTypeSupport());
		}

		/// <summary>
		/// Only the role is matched here. Neither a legacy fallback nor the SymbolicInformation
		/// exclusion applies, so the answer can differ from TryGetHistoricKeyField for the same
		/// set.
		/// </summary>
		public static FieldSpec? GetHistoricKeySpec(this FieldSet fieldSet, FieldQueryTypeSupport queryTypeSupport)
		{
			return fieldSet.Fields.Where(spec => spec.IsSupportedFor(queryTypeSupport))
			   .FirstOrNull(spec => spec.Role == FieldRole.HistoricKey);
		}

		#endregion // GetHistoricKeySpec

		#region GetDefaultSpecFor

		public static FieldSpec? GetDefaultSpecFor(this FieldSet fieldSet, AggregationType aggregation, FieldPrimaryStatus status)
		{
			return GetDefaultSpecFor(fieldSet, aggregation.AsFieldQueryTypeSupport(), status);
		}

		public static FieldSpec? GetDefaultSpecFor(this FieldSet fieldSet, FieldQueryTypeSupport typeSupport, FieldPrimaryStatus status)
		{
			// Only a set for which IsStable is true is searched; any other set yields null
			// whatever fields it holds.
			if (fieldSet.IsStable())
				return GetDefaultFieldSpecFor(fieldSet.Fields, typeSupport, status);
			return null;
		}

		/// <summary>
		/// Only supported numeric specs are considered. The first spec that is primary for status
		/// returns at once. Otherwise the first DescribingPrimary spec is used, then the first
		/// numeric spec of any role. For example, X (numeric), Y (DescribingPrimary) and Z
		/// (primary) give Z; without Z they give Y; with only X they give X.
		/// </summary>
		public static FieldSpec? GetDefaultFieldSpecFor(IEnumerable< FieldSpec > fields, FieldQueryTypeSupport typeSupport, FieldPrimaryStatus status)
		{
			FieldSpec? fallbackDescribingField = null;
			FieldSpec? fallback = null;
			foreach (var spec in fields)
			{
				if (spec.IsSupportedFor(typeSupport) && spec.IsNumeric())
				{
					if (spec.IsPrimaryFor(status))
						return spec; // ***** return here.
					if (spec.Role == FieldRole.DescribingPrimary)
						fallbackDescribingField ??= spec;
					fallback ??= spec;
				}
			}
			return fallbackDescribingField ?? fallback; // ***** or here.
		}
		#endregion // GetDefaultSpecFor

		#region MapFieldValueType

		/// <summary>
		/// A null type gives null with a trace warning. Unknown is traced through
		/// TraceWarningWithDebugAssert. Values not listed in the switch throw
		/// InvalidEnumArgumentException. isQuantity matters only for Int, Double, Money and Float,
		/// which then become Quantity; for example, Double with isQuantity true gives Quantity.
		/// </summary>
		internal static FieldValueType? MapFieldValueType(string? fieldName, MvFieldType? fieldType, bool isQuantity = false)
		{
			if (fieldType is null)
			{
				TraceExt.TraceWarning(@"Field Sets", $"Received NULL field value type for field {fieldName ?? @"null"}.");
				return null;
			}
			switch (fieldType.Value)
			{
				case MvFieldType.Unknown:
					TraceExt.TraceWarningWithDebugAssert(@"Received 'UNKNOWN' field value type for field '" + (fieldName ?? @"null") + @"'.");
					return FieldValueType.Unknown;
				case MvFieldType.String:
					return FieldValueType.String;
				case MvFieldType.Int:
					return isQuantity ? FieldValueType.Quantity : FieldValueType.Int;
				case MvFieldType.Price:
					return FieldValueType.Price;
				case MvFieldType.Volume:
					return FieldValueType.Volume;
				case MvFieldType.Yield:
					return FieldValueType.Yield;
				case MvFieldType.Date:
					return FieldValueType.Date;
				case MvFieldType.Time:
					return FieldValueType.Time;
				case MvFieldType.DateTime:
					return FieldValueType.DateTime;
				case MvFieldType.Double:
					return isQuantity ? FieldValueType.Quantity : FieldValueType.Double;
				case MvFieldType.Money:
					return isQuantity ? FieldValueType.Quantity : FieldValueType.Money;
				case MvFieldType.Float:
					return isQuantity ? FieldValueType.Quantity : FieldValueType.Float;
				// Number shares Volume's value type.
				case MvFieldType.Number:
					return FieldValueType.Volume;
				case MvFieldType.Size:
					return FieldValueType.Size;
				// FieldArray maps to Unknown without the warning the Unknown case emits.
				case MvFieldType.FieldArray:
					return FieldValueType.Unknown;
				default:
					throw new InvalidEnumArgumentException($@"Unexpected {nameof(MvFieldType)} value '{fieldType.Value}' for field '{fieldName ?? @"null"}'.");
			}
		}
		#endregion // MapFieldValueType

		#region Identify Default Fields

		public static bool IsDefaultFieldSet(this FieldSet? fieldSet)
		{
			// A null fieldSet passes a null id, which matches neither test, so the result is
			// false.
			return IsDefaultFieldSetId(fieldSet?.Id);
		}

		public static bool IsDefaultFieldSetId(this FieldSetId? id)
		{
			// The id counts as default if it is a DefaultFieldSetId, or a fid group id whose group
			// name equals the default name in any letter case.
			if (id is DefaultFieldSetId)
				return true;
			return id is FidGroupFieldSetHub.SetId fidGroupId && IsDefaultFidGroupName(fidGroupId.FidGroup);
		}

		// 24-Jul-2019: FIDGROUP_NAME is no longer case sensitive.
		public static bool IsDefaultFidGroupName(string fidGroup)
		{
			// The comparison is ordinal and ignores case; a null fidGroup compares unequal and
			// gives false.
			return string.Equals(fidGroup, DefaultFidGroupName, StringComparison.OrdinalIgnoreCase);
		}
		#endregion // Identify Default Fields

		#region GetFieldSetKey

		public static FieldSetKey GetFieldSetKey(this MarketSymbol symbol)
		{
			// An explicit fid group on the symbol decides first. A default name, in any case, maps
			// to the shared DefaultFieldSetKey, and any other name maps to a fid group key.
			// Without an explicit group, formula symbols get a per-symbol key and every other
			// symbol gets the default key.
			if (symbol is null)
				throw new ArgumentNullException(nameof(symbol));
			var explicitFidGroup = symbol.TryGetFidGroup();
			if (explicitFidGroup is not null)
			{
				if (IsDefaultFidGroupName(explicitFidGroup))
					return DefaultFieldSetKey.Instance;
				return FidGroupFieldSetKey.From(explicitFidGroup);
			}
			if (FormulaUtilities.IsFormulaType(symbol.Symbol))
			{
				return SymbolFieldSetKey.From(new SingleSymbolEntity(symbol.Symbol));
			}
			return DefaultFieldSetKey.Instance;
		}
		#endregion // GetFieldSetKey

		#region MidPoint-Group

		private static readonly string __midPoint = KnownFieldsMap.GetFieldName("MidPoint");

		#endregion // MidPoint-Group

		#region GetQueryFields

		public static IEnumerable< CustomField > GetQueryFields(IEnumerable<FieldSpec> fields)
		{
			// This is an iterator, so a null fields throws only when enumeration starts, not at
			// the call. Each spec becomes one CustomField built from its Key and custom field
			// type.
			foreach (var spec in fields)
			{
				yield return new CustomField(spec.Key, spec.GetCustomFieldType());
			}
		}
		#endregion // GetQueryFields
		#endregion // FieldSpec-Filters-And-Queries

		#region GetAllFields

		public static IEnumerable< FieldSpec > GetAllFields(this FieldSet fields, FieldQueryTypeSupport queryTypes)
		{
			// Uses the same overlap test as GetFieldsForAny but applies no exclusion predicate.
			return fields.Fields.Where(field => (field.QueryTypes & queryTypes) != FieldQueryTypeSupport.None);
		}
		#endregion // GetAllFields

		#region FindField

		public static FieldSpec? FindField(this FieldSet fieldSet, string fieldName)
		{
			// A null set is reported through ExceptionHelpers.ThrowArgumentNull before Fields is
			// read.
			if (fieldSet is null)
				ExceptionHelpers.ThrowArgumentNull(nameof(fieldSet));
			return FindField(fieldSet.Fields, fieldName);
		}

		public static FieldSpec? FindField(this IEnumerable< FieldSpec > fields, string fieldName)
		{
			// A null sequence, or a null or empty name, returns null without searching.
			if (fields is null || string.IsNullOrEmpty(fieldName))
				return null;
			foreach (var fieldSpec in fields)
			{
				// String == is ordinal and case-sensitive, and the first match wins when names
				// repeat.
				if (fieldSpec.Name == fieldName)
					return fieldSpec;
			}
			return null;
		}

		#endregion // FindField

		#region ToBriefString / SelectNames / SelectKeys / ToCompactArray

		public static NameEnumerable SelectNames(this IEnumerable<FieldSpec>? fields)
		{
			// The fields are wrapped, not copied; a null argument throws ArgumentNullException
			// here despite the nullable parameter type.
			return new NameEnumerable(fields);
		}

		public static KeyEnumerable SelectKeys(this IEnumerable<FieldSpec>? fields)
		{
			return new KeyEnumerable(fields);
		}

		/// <summary>
		/// The public GetEnumerator returns the struct NameEnumerator, so foreach over this
		/// concrete type needs no boxed enumerator. The interface implementations return it boxed.
		/// </summary>
		public readonly struct NameEnumerable : IEnumerable< string >
		{
			private readonly IEnumerable< FieldSpec > _fields;

			public NameEnumerable(IEnumerable<FieldSpec> fields)
			{
				_fields = fields ?? throw new ArgumentNullException(nameof(fields));
			}

			public NameEnumerator GetEnumerator()
			{
				return new NameEnumerator(_fields.GetEnumerator());
			}

			IEnumerator< string > IEnumerable< string >.GetEnumerator()
			{
				return GetEnumerator();
			}

			IEnumerator IEnumerable.GetEnumerator()
			{
				return GetEnumerator();
			}
		}

		/// <summary>
		/// Movement, reset and disposal are forwarded to the wrapped FieldSpec enumerator, and each
		/// spec's Name is exposed. As with the inner enumerator, Current is valid only after
		/// MoveNext has returned true.
		/// </summary>
		public struct NameEnumerator : IEnumerator< string >
		{
			private readonly IEnumerator< FieldSpec > _fields;

			public NameEnumerator(IEnumerator< FieldSpec > fields)
			{
				_fields = fields ?? throw new ArgumentNullException(nameof(fields));
			}

			public string Current => _fields.Current.Name;
			object IEnumerator.Current => _fields.Current.Name;

			public bool MoveNext() => _fields.MoveNext();
			public void Reset() => _fields.Reset();
			public void Dispose() => _fields.Dispose();
		}

		/// <summary>
		/// Same shape as NameEnumerable, but it yields each spec's Key instead of its Name.
		/// </summary>
		public readonly struct KeyEnumerable : IEnumerable< string >
		{
			private readonly IEnumerable< FieldSpec > _fields;

			public KeyEnumerable(IEnumerable<FieldSpec> fields)
			{
				_fields = fields ?? throw new ArgumentNullException(nameof(fields));
			}

			public KeyEnumerator GetEnumerator()
			{
				return new KeyEnumerator(_fields.GetEnumerator());
			}

			IEnumerator< string > IEnumerable< string >.GetEnumerator()
			{
				return GetEnumerator();
			}

			IEnumerator IEnumerable.GetEnumerator()
			{
				return GetEnumerator();
			}
		}

		/// <summary>
		/// Mirrors NameEnumerator, reading Key from the wrapped enumerator's current spec.
		/// </summary>
		public struct KeyEnumerator : IEnumerator< string >
		{
			private readonly IEnumerator< FieldSpec > _fields;

			public KeyEnumerator(IEnumerator< FieldSpec > fields)
			{
				_fields = fields ?? throw new ArgumentNullException(nameof(fields));
			}

			public string Current => _fields.Current.Key;
			object IEnumerator.Current => _fields.Current.Key;

			public bool MoveNext() => _fields.MoveNext();
			public void Reset() => _fields.Reset();
			public void Dispose() => _fields.Dispose();
		}
		#endregion // ToBriefString / SelectNames / SelectKeys / ToCompactArray
	}
}
