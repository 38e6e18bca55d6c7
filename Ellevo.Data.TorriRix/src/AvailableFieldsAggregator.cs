using System;
using System.Collections.Generic;
using System.Linq;
using QuadeRex.Collections;


namespace Ellevo.Data.TorriRix
{
	// Given a collection of series, aggregates their available fields into a single dynamic collection.
	internal sealed class AvailableFieldsAggregator : IDisposable
	{
		public AvailableFieldsAggregator ()
		{
			_fieldsFilter = QuadeRex.Functional.Functions.Delegates<Field>.Tautology.Invoke;
		}

		public AvailableFieldsAggregator (Predicate<Field> fieldsFilter)
		{
			if (fieldsFilter == null)
				throw new ArgumentNullException ("fieldsFilter");

			_fieldsFilter = fieldsFilter;
		}

		public IEnumerable<TimeSeries> Underlying {
			get { return _underlying ?? QuadeRex.Collections.EmptyEnumerable<TimeSeries>.Instance; }
			set {
				var original = _underlying.ToArray ();
				_underlying.Clear ();

				if (value != null) {
					foreach (var series in value) {
						var existingIndex = Array.IndexOf (original, series);
						if (existingIndex >= 0) {
							// Do not remove handler since it was not known the series we are receiving - it is an
							// existing one and the handler is still attached.
							original [existingIndex] = null;
						} else {
							// Attach handler only if the handler is NOT yet attached. In the opposite case we will get
							// multiple notifications.
							series.FieldsChanged += OnUnderlyingFieldsChanged;
						}
						_underlying.Add (series);
					}
				}

				foreach (var series in original) {
					if (series != null)
						series.FieldsChanged -= OnUnderlyingFieldsChanged;
				}

				UpdateFields ();
			}
		}

		public event Action <AvailableFieldsAggregator> FieldsChanged;

		public int Count => _availableFields?.Length ?? 0;

		public IEnumerable<Field> AvailableFields => _availableFields ?? QuadeRex.Collections.EmptyEnumerable<Field>.Instance;

		public Field DefaultField => _defaultField;

		public WithFieldSetId IdHolder { get; private set; }

		private sealed class StaticWithFieldSetId: WithFieldSetId
		{
			public StaticWithFieldSetId (FieldSetId id)
			{
				Id = id ?? throw new ArgumentNullException ("id");
			}

			public FieldSetId Id { get; }
		}

		private void OnUnderlyingFieldsChanged (object sender, FieldsChangedEventArgs e)
		{
			if (_underlying.ContainsByRef ((TimeSeries)sender))
				UpdateFields ();
		}

		internal static IEnumerable<Field> Retain (HashSet<Field> fields, IEnumerable<TimeSeries> underlying)
		{
			foreach (var series in underlying) {
				using (var en = series.AvailableFields.GetEnumerator ()) {
					while (en.MoveNext ()) {
						var f = en.Current;
						if (fields.Contains (f)) {
							yield return f;
							fields.Remove (f);
							if (fields.Count <= 0)
								yield break;
						}
					}
				}
			}
		}

		internal static bool Update (ref Field [] current, Field [] newFields)
		{
			newFields = newFields.NullIfEmpty ();

			if (current == null) {
				if (newFields == null)
					return false; // No change.

				current = newFields;
				return true;
			}

			//
			// New may be null if all available fields are filtered out.
			//

			if (newFields == null) {
				current = newFields;
				return true;
			}

			//
			// Performance optimization: efficiently check if the arrays are identical most of the time.
			//
			if (current.Length == newFields.Length && current.SequenceEqual (newFields)) {
				// Arrays are identical.
				return false;
			}

			current = newFields;
			return true;
		}

		internal static bool Update (ref Field current, Field newField)
		{
			if (current == null) {
				if (newField == null)
					return false; // No change.

				current = newField;
				return true;
			}

			if (current.Equals (newField))
				return false; // No change.

			current = newField;
			return true;
		}

		private void UpdateFields ()
		{
			var ids = _underlying.Select (ts => ts.TryGetWithFieldSetId ());
			var first = ids.FirstOrDefault ();

			IdHolder = first?.Id != null && ids.All (x => first.Id.Equals (x?.Id)) ? new StaticWithFieldSetId (first.Id) : null;

			// Yields the fields accepted by the filter, starting from the current position of the enumerator.
			IEnumerable<Field> FilterFields (IEnumerator<Field> en)
			{
				do {
					if (_fieldsFilter (en.Current))
						yield return en.Current;
				} while (en.MoveNext ());
			}

			// Calculate intersection of fields across all time series.
			//
			// Simultaneously we calculate default field as a common default field across all series. If there is at least
			// one series that has difference default field, then overall default field is set to {empty};
			//
			HashSet<Field> fields = null;
			Field defaultField = null;
			foreach (var series in _underlying) {
				using (var en = series.AvailableFields?.GetEnumerator ()) {
					if (en == null || !en.MoveNext ()) {
						fields = null;
						break; // Series is uninitialized or no available fields, hence no intersection is possible.
					}

					if (fields == null)
						fields = new HashSet<Field> (FilterFields (en));
					else {
						fields.IntersectWith (FilterFields (en));
						if (fields.Count <= 0)
							break; // No intersection will be yielded.
					}

					// Check default field.
					if (defaultField == SpecialFields.Empty)
						continue; // Will be empty even if further check will succeed.

					var sd = series.DefaultField;
					if (_fieldsFilter (sd)) {
						if (defaultField == null)
							defaultField = sd; // Initial value.
						else if (!defaultField.Equals (sd))
							defaultField = SpecialFields.Empty;
					}
				}
			}

			if (fields == null || fields.Count <= 0) {
				//
				// Still null - none of underlying series is initialized or there is no intersection between series anyway.
				//
				SetFields (null, null);
			}
			else {
				SetFields (Retain (fields, _underlying).ToArray (), defaultField);
			}
		}

		private void SetFields (Field [] availableFields, Field defaultField)
		{
			var fieldsChanged = Update (ref _availableFields, availableFields);
			var defaultFieldChanged = Update (ref _defaultField, defaultField);

			if (fieldsChanged || defaultFieldChanged)
				FieldsChanged?.Invoke (this);
		}

		public void Dispose ()
		{
			var underlying = _underlying;
			while (underlying.Count > 0) {
				underlying [underlying.Count - 1].FieldsChanged -= OnUnderlyingFieldsChanged;
				underlying.RemoveAt (underlying.Count - 1);
			}

			_availableFields = null;
			_defaultField = null;
			FieldsChanged = null;
		}

		private readonly Predicate<Field> _fieldsFilter;
		private readonly List <TimeSeries> _underlying = new List <TimeSeries> ();
		private Field [] _availableFields;
		private Field _defaultField;
	}
}
