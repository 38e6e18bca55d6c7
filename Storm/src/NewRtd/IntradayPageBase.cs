/*
 * Holds the shared setup for an intraday page of one symbol: the constructor checks its arguments,
 * stores the settings, then maps every requested field to a query column and a value reader.
 * InitFields walks the requested fields once; each typed field takes the next slot from one
 * counter, and each dynamic field takes a slot from a separate counter. A simulated key-role field
 * is served by a mid-point reader built from the slots of the first numeric bid and ask fields.
 * Subclasses raise Updated through NotifyUpdated and release their own state in DisposeState,
 * which Dispose runs at most once.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading;
using Ellevo.Connectivity.IpcClient;
using static Ellevo.Connectivity.IpcClient.FieldValues;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;
using Ellevo.Data;
using Ellevo.Data.TorriRix;

namespace Storm.NewRtd
{
	using MapBuilder = MapBuilder<string, SlowReader>;

	internal abstract class IntradayPageBase : IDisposable
	{
		protected static readonly IComparer<DateTime?> RecordTimeComparer = new KeyComparer();
		
		protected readonly FieldSpec? KeySpec;
		protected readonly IList<FieldSpec> RequestedFields;
		protected IEnumerable<CustomField> QueryFields;
		protected StringMap<SlowReader> FieldReaders;

		public IntradayPageBase(
			string symbol, int compression, ISOParams isoParams, MissingBarOptions missingBarOptions,
			IList<FieldSpec> fields, FieldSpec? keyField)
		{
			if (symbol is null)
				ExceptionHelpers.ThrowArgumentNull(nameof(symbol));
			if (compression <= 0)
				ExceptionHelpers.ThrowArgumentOutOfRange(nameof(compression));

			Symbol = symbol;
			Compression = compression;
			ISOParams = isoParams;
			MissingBarOptions = missingBarOptions;
			RequestedFields = fields ?? EmptyArray<FieldSpec>.Instance;
			KeySpec = keyField;

			// Runs after RequestedFields is assigned, and that field is never null because a null
			// list is replaced with an empty array.
			InitFields();
		}

		public abstract DateTime? ReferenceDate { get; }
		public string Symbol { get; }
		public int Compression { get; }
		public ISOParams ISOParams { get; }
		public MissingBarOptions MissingBarOptions { get; }

		public string KeyField
			=> KeySpec is FieldSpec key ? key.Name : null;

		/// <summary>
		/// Falls back to the trade date-time fid when there is no key field or its Key is null.
		/// </summary>
		protected string KeyFid
			=> (KeySpec is FieldSpec key ? key.Key : null) ?? AsyncQueryHelpers.TradeDateTimeUtcFid;

		protected void NotifyUpdated(
			int startIndex, int endIndex, DateTime startDate, DateTime endDate)
			=> Updated?.Invoke(this, startIndex, endIndex, startDate, endDate);

		public bool IsDisposed
			=> _isDisposed != 0;

		public event PageUpdatedEventHandler Updated;
		private void InitFields()
		{
			var queryFields = new List<CustomField>();
			var fieldReaders = new MapBuilder(RequestedFields.Count);

			FieldSpec? rowEndField = null;
			FieldSpec? rowStartField = null;
			FieldSpec? midPointSimulated = null;
			// A value of -1 means no matching bid or ask field has been seen yet; only the first
			// match of each is kept.
			int midPointIndex = -1;
			int midPointIndexLast = -1;
			// Dynamic fields are counted here, apart from totalValueTypes, so their reader index
			// is independent of the typed slots.
			int multiValueType = 0;
			int totalValueTypes = 0;

			foreach (var requestedField in RequestedFields)
			{
				var field = requestedField;
				if (field.IsSimulated)
				{
					// Simulated field...
					if (field.IsInRole(FieldRole.Key))
					{
						midPointSimulated = field;
						continue;
					}

					// Unsupported simulated field.
					System.Diagnostics.Trace.TraceWarning($"Unsupported simulated field: {field.Name}");
					fieldReaders.Add(field.Name, FieldValues.GetDummyReader());
					continue;
				}
				
				// Prepare for mid-point simulated field.
				if (midPointIndex < 0
					&& field.IsInRole(FieldRole.Bid)
					&& field.IsNumeric())
				{
					rowEndField = field;
					// Records the slot counter before the switch below increments it. For example,
					// with fields Bid, Ask, Mid, Bid gets 0 and Ask gets 1.
					midPointIndex = totalValueTypes;
				}

				if (midPointIndexLast < 0
					&& field.IsInRole(FieldRole.Ask)
					&& field.IsNumeric())
				{
					rowStartField = field;
					midPointIndexLast = totalValueTypes;
				}

				// Actual field...
				switch (field.ValueType)
				{
					// Dynamic fields are queried as strings.
					case FieldValueType.Dynamic:
						queryFields.Add(new CustomField(field.Key, CustomFieldType.String));
						fieldReaders.Add(field.Name, FieldValues.GetSlowReader(typeof(string), multiValueType));
						multiValueType++;
						break;

					// Invalid fields are not queried and consume no slot; reading them goes
					// through a dummy reader.
					case FieldValueType.Invalid:
						fieldReaders.Add(field.Name, FieldValues.GetDummyReader());
						break;
					
					default:
						queryFields.Add(field.AsCustomField());
						fieldReaders.Add(field.Name, FieldReaderFor(field, totalValueTypes));
						totalValueTypes++;
						break;
				}
			}

			// Register mid-point.
			if (midPointSimulated is FieldSpec midField
				&& rowStartField is FieldSpec rowStart

				// All good so far...?
				&& rowEndField is FieldSpec rowEnd

				// Same types?
				&& rowStart.ValueType == rowEnd.ValueType
				&& rowEnd.ValueType == midField.ValueType)
			{
				// The mid-point reader combines the bid and ask slots. In the Bid, Ask, Mid
				// example it receives indices 0 and 1. It is registered only when the bid, the ask
				// and the simulated field share one value type.
				fieldReaders.Add(
					midField.Name,
					FieldReaderFor(midField, midPointIndex, midPointIndexLast));
			}
			else if (midPointSimulated != null)
			{
				// Fallback?
				fieldReaders.Add(midPointSimulated.Value.Name, FieldValues.GetDummyReader());

				System.Diagnostics.Trace.TraceError("Failed to confirm final prerequisites for simulated \"Mid Point\" field.");
			}
			
			QueryFields = queryFields;
			// Field names are matched with ordinal comparison.
			FieldReaders = new StringMap<SlowReader>(fieldReaders, default(StringMap.OrdinalComparer));
		}

		public IEnumerable<string> Fields
			=> GetFields(includeKey: true);

		public IEnumerable<string> GetFields(bool includeKey = true)
		{
			// The universal key name comes first, followed by every requested name in order,
			// including simulated and invalid fields.
			if (includeKey)
				yield return FieldResolver.UniversalKeyName;

			for (int i = 0; i < RequestedFields.Count; i++)
				yield return RequestedFields[i].Name;
		}

		protected FieldValueReader GetReaderFor(in FieldValues values)
			=> new FieldValueReader(values, FieldReaders);

		protected static LiveCollectionQueryWithPredicateCondition<KnownFields> ApplyDataFill(
			LiveCollectionQueryWithPredicateCondition<KnownFields> query, MissingBarOptions missingBarOptions)
		{
			// When any missing-bar option is set, rows with a nonzero FillGapsInt are excluded.
			return (missingBarOptions != MissingBarOptions.None)
				? query.Where(row => row.FillGapsInt == 0)
				: query;
		}

		internal static SlowReader FieldReaderFor(in FieldSpec fieldSpec, int index)
			=> FieldValues.GetSlowReader(FidField.GetFieldValueTypeMapping(fieldSpec.ValueType), index);

		internal static SlowReader FieldReaderFor(in FieldSpec fieldSpec, int minIndex, int maxIndex)
			=> FieldValues.GetMidPointSlowReader(FidField.GetFieldValueTypeMapping(fieldSpec.ValueType), minIndex, maxIndex);

		public override string ToString()
			=> $"{Symbol} c={Compression}, iso={ISOParams?.ToString() ?? "<null>"}";

		protected virtual void DisposeState()
		{
		}

		public void Dispose()
		{
			// The compare-exchange lets only the first call, even across threads, clear the
			// handlers and run DisposeState. Later calls do nothing.
			if (Interlocked.CompareExchange(ref _isDisposed, 1, 0) == 0)
			{
				// Prevent RTD update notifications.
				Updated = null;
				DisposeState();
			}
		}

		private int _isDisposed;
		
		#region Key Comparer

		private sealed class KeyComparer : IComparer<DateTime?>
		{
			public KeyComparer() : base()
			{
			}

			public int Compare(DateTime? x, DateTime? y)
			{
				// Make sure to always sort newest to oldest.
				return -Comparer<DateTime?>.Default.Compare(x, y);
			}
		}

        #endregion Key Comparer
    }
}
