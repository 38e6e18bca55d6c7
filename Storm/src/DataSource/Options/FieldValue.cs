using System;
using System.Collections.Generic;

namespace Storm.DataSource.Options
{
	/// <summary>
	/// The value of a field at one date of a series; <see cref="IsNull"/> when the bar holds no value.
	/// </summary>
	public readonly struct FieldValue<T> : IEquatable<FieldValue<T>>
	{
		public FieldValue(DateTime date, T value)
		{
			Date = date;
			Value = value;
		}

		public DateTime Date { get; }

		public T Value { get; }

		public bool IsNull => Value is null;

		public bool Equals(FieldValue<T> other) => Date == other.Date && EqualityComparer<T>.Default.Equals(Value, other.Value);

		public override bool Equals(object obj) => obj is FieldValue<T> other && Equals(other);

		public override int GetHashCode() => HashCode.Combine(Date, Value);

		public override string ToString() => $"{Date:G}: {Value}";
	}
}
