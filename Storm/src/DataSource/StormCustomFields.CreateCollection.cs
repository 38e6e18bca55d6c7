using System;
using System.Collections.Generic;
using Ellevo.Connectivity.IpcClient;
using QuadeRex.Collections;
using Ellevo.Data;
using Ellevo.Data.TorriRix;
using FieldMap = Ellevo.Connectivity.IpcClient.FieldMap<Ellevo.Connectivity.IpcClient.KnownFields>;

namespace Storm.DataSource
{
	static partial class StormCustomFields
	{
		#region Internal Helpers
		/// <summary>
		/// Creates field set collection data, applying supported field filtering appropriate for the specified
		/// aggregation type.
		/// </summary>
		/// <param name="fieldSet">The field set.</param>
		/// <param name="aggregationType">The aggregation type.</param>
		internal static StormFieldsCollection CreateFieldSetCollection(FieldSet fieldSet,
			AggregationType aggregationType)
		{
			// Get support check information
			FieldSetId fieldSetId = fieldSet.Id;
			var supportedFields = new List<FieldSpec>(16);
			var queryType = FieldsConversionHelpers.AsFieldQueryTypeSupport(aggregationType);
			var primaryStatus = FieldsConversionHelpers.AsFieldPrimaryStatus(aggregationType);

			// Build up the custom field set
			int highFieldIndex = -1;
			int lowFieldIndex = -1;
			int primaryFieldIndex = -1;
			FieldSpec? weightField = null;
			var anyField = false;
			foreach (FieldSpec fieldSpec in fieldSet.Fields)
			{
				FieldSpec field = fieldSpec;
				bool supported = LegacyFieldsSupportCheck(fieldSetId, field, queryType);
				if (!supported)
					continue;

				if (field.IsSupportedFor(queryType))
				{
					// Look up weight field early, as it can be used for filter matches
					if (field.IsInRole(FieldRole.WeightField, null))
					{
						weightField = field;
					}

					// Remember the primary field
					if (field.IsPrimaryFor(primaryStatus))
						primaryFieldIndex = supportedFields.Count;
				}

				// The display date/time field of the default field set is used in its display form for intraday queries
				if (FieldSetHelper.IsDefaultFieldSetId(fieldSetId) &&
					(queryType == FieldQueryTypeSupport.Intraday) &&
					FieldSpecHelper.IsDate(field) && FieldSpecHelper.MatchesFieldKey(field, AsyncQueryHelpers.DisplayDateTimeFid))
				{
					FieldValueType valueType = field.ValueType;
					if (valueType != FieldValueType.ForDisplay)
						field = CreateForDisplayField(field);
				}

				// Automatically identify the high field from the field set
				if ((highFieldIndex < 0) && field.IsInRole(FieldRole.High, null))
				{
					highFieldIndex = supportedFields.Count;
				}

				// Automatically identify the low field  from the field set
				if ((lowFieldIndex < 0) && field.IsInRole(FieldRole.Low, null))
				{
					lowFieldIndex = supportedFields.Count;
				}

				anyField |= (field.Name == "Mid Point") ||
					field.IsInRole(FieldRole.MidPoint, null);

				supportedFields.Add(field);
			}

			// Add a mid-point field if it doesn't exist, but high/low are available
			if (!anyField && (highFieldIndex >= 0) && (lowFieldIndex >= 0) &&
				((queryType & __dailyAndIntradayQuery) != 0))
			{
				FieldSpec highField = supportedFields[highFieldIndex];
				FieldSpec lowField = supportedFields[lowFieldIndex];
				if ((highField.ValueType == lowField.ValueType) &&
					FieldSpecHelper.IsNumeric(highField.ValueType))
				{
					FieldSpec midPoint = CreateMidPointField(highField.ValueType,
						highField.QueryTypes & lowField.QueryTypes);
					int midPointIndex = Math.Max(highFieldIndex, lowFieldIndex) + 1;
					supportedFields.Insert(midPointIndex, midPoint);
					if (primaryFieldIndex >= midPointIndex)
						primaryFieldIndex++;
				}
			}

			// Provide the collection
			return new(fieldSet.Id,
				supportedFields.ToReadOnlyArray(),
				StringMap.CaseInsensitive(MapFieldNames(supportedFields)),
				weightField, primaryFieldIndex);
		}

		/// <summary>
		/// Creates a <c>MidPoint</c> field with the specified settings.
		/// </summary>
		/// <param name="valueType">The type of the value.</param>
		/// <param name="queryType">The query type.</param>
		/// <returns>
		/// The resulting Mid Point field.
		/// </returns>
		internal static FieldSpec CreateMidPointField(FieldValueType valueType, FieldQueryTypeSupport queryType)
		{
			return new(__midPointFid, "Mid Point", "Midpoint between high and low", valueType,
				null, FieldAggregationMethod.Average, FieldRole.MidPoint, null, null, queryType, 0, true);
		}

		/// <summary>
		/// Creates a <c>ForDisplay</c> field from another date-typed field.
		/// </summary>
		/// <param name="original">The original field.</param>
		/// <returns>
		/// The resulting date field.
		/// </returns>
		internal static FieldSpec CreateForDisplayField(in FieldSpec original)
		{
			return new(original.Key, original.Name, original.Description, FieldValueType.ForDisplay, original.SubscriptionGroup,
				original.AggregationMethod, original.Role, original.RoleGroup, original.WeightFieldKey, original.QueryTypes, original.PrimaryStatus, original.IsSimulated);
		}

		/// <summary>
		/// Maps the field names of the field specifications to corresponding indexes.
		/// </summary>
		/// <param name="data">The field specifications.</param>
		internal static IEnumerable<KeyValuePair<string, int>> MapFieldNames(IEnumerable<FieldSpec> data)
		{
			int index = 0;
			foreach (FieldSpec field in data)
				yield return new KeyValuePair<string, int>(field.Name, index++);
		}
		#endregion Internal Helpers
		#region Preserving legacy Storm APIs and behavior

		/// <summary>
		/// Checks whether the specified field spec is supported for the given field set ID.
		/// </summary>
		/// <param name="fieldSetId">The field set ID.</param>
		/// <param name="fieldSpec">The field spec.</param>
		/// <param name="queryType">Query type.</param>
		/// <returns>
		/// <see langword="true"/> if the field is supported; otherwise <see langword="false"/>.
		/// </returns>
		private static bool LegacyFieldsSupportCheck(FieldSetId fieldSetId, in FieldSpec fieldSpec,
			FieldQueryTypeSupport queryType)
		{
			if (fieldSpec.IsSupportedFor(queryType))
				return true;

			// The display date/time and expiration date fields of the default field set are supported for intraday queries
			if ((queryType == FieldQueryTypeSupport.Intraday) && FieldSetHelper.IsDefaultFieldSetId(fieldSetId) &&
				FieldSpecHelper.IsDate(fieldSpec) && (FieldSpecHelper.MatchesFieldKey(fieldSpec, AsyncQueryHelpers.DisplayDateTimeFid) ||
					FieldSpecHelper.MatchesFieldKey(fieldSpec, __expirationDateFid)))
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Factory function for custom field support checks. This produces the legacy field support check for the
		/// default field set ID.
		/// </summary>
		/// <param name="fieldSetId">The field set ID.</param>
		/// <param name="fields">The fields.</param>
		/// <param name="aggregationType">The aggregation type.</param>
		/// <param name="permitKeyFieldInList">Whether key fields are permitted in the list.</param>
		/// <returns>
		/// The field support check, or <see langword="null"/> if the field set is not the default field set.
		/// </returns>
		public static IsFieldSupportedCheckHandler? TryGetCustomFieldSupportChecker(FieldSetId fieldSetId,
			ReadOnlyArray<FieldSpec> fields, AggregationType aggregationType, bool permitKeyFieldInList)
		{
			if (FieldSetHelper.IsDefaultFieldSetId(fieldSetId))
				return LegacyFieldsSupportCheck;

			return null;
		}
		#endregion Preserving legacy Storm APIs and behavior
	}
}
