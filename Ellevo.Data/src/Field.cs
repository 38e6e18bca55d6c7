/*
 * Describes data fields: an abstract base holds the name, CLR type, data type, role and role
 * group, and Field<T> fixes the CLR type from T. CustomField stores values passed to its
 * constructor, the aggregable variant adds an aggregation method and an optional weight field, and
 * MarkerField is a sealed kind with a fixed role. Equality is symmetric because both sides'
 * EqualsCore must accept each other, and hash codes combine the members that equality compares.
 */
using System;
using System.Diagnostics;
using QuadeRex;


namespace Ellevo.Data
{
	[DebuggerDisplay("{" + nameof(ToDebugString) + "()}")]
	public abstract class Field : WithFieldRole, IEquatable<Field>
	{
		public abstract Type Type { get; }
		public abstract string Name { get; }
		public abstract string DisplayName { get; }
		public abstract string Description { get; }
		public abstract FieldRole Role { get; }
		public abstract string? RoleGroup { get; }
		public FieldDataType DataType { get; }

		protected Field(FieldDataType dataType) => DataType = dataType;

		#region Equals & Hash-code

		/// <summary>
		/// Both EqualsCore checks must pass. An AggregableCustomField and a CustomField with the
		/// same name, types and role are therefore unequal, since the aggregable side rejects
		/// anything that is not an AggregableField.
		/// </summary>
		public override bool Equals(object? obj) => ReferenceEquals(this, obj) || obj is Field other && EqualsCore(other) && other.EqualsCore(this);
		
		public bool Equals(Field? other) => ReferenceEquals(this, other) || other is not null && EqualsCore(other) && other.EqualsCore(this);
		
		/// <summary>
		/// Description and DisplayName are not compared, so two fields that differ only in display
		/// text are equal.
		/// </summary>
		protected virtual bool EqualsCore(Field? other) => !ReferenceEquals(other, null) && ((Name, DataType, Type) == (other.Name, other.DataType, other.Type) && (Role, RoleGroup) == (other.Role, other.RoleGroup));

		/// <summary>
		/// Hashes the same five members that EqualsCore compares, so equal base fields hash alike.
		/// </summary>
		public override int GetHashCode() => HashCodeUtils.Combine(
			HashCodeUtils.Combine(Name, Type, DataType), HashCodeUtils.Combine(Role, RoleGroup));

		
		/// <summary>
		/// With a null left side the result is true only when right is also null; otherwise it
		/// defers to Equals.
		/// </summary>
		public static bool operator ==(Field? left, Field? right) => left?.Equals(right) ?? ReferenceEquals(null, right);
		public static bool operator !=(Field? left, Field? right) => !(left == right);
		
		#endregion
		
		#region ToString
		
		public override string ToString() => DisplayName;
		protected virtual string ToDebugString() => $"{Name} ({Type.Name}/{DataType})";
		
		#endregion
	}

	[DebuggerDisplay("{" + nameof(ToDebugString) + "()}")]
	public abstract class Field<T> : Field
	{
		/// <summary>
		/// Computed once per closed generic type, e.g. Field&lt;int&gt; reports typeof(int).
		/// </summary>
		private static readonly Type __type = typeof(T);
		public override Type Type => __type;
		protected Field(FieldDataType dataType) : base(dataType) { }
		
		public override int GetHashCode() => HashCodeUtils.Combine(
			HashCodeUtils.Combine(Name, Type, DataType), HashCodeUtils.Combine(Role, RoleGroup));
	}

	[DebuggerDisplay("{" + nameof(ToDebugString) + "()}")]
	public class CustomField<T> : Field<T>
	{
		public override string Name { get; }
		public override string Description { get; }
		public override string DisplayName { get; }
		public override FieldRole Role { get; }
		public override string? RoleGroup { get; }

		/// <summary>
		/// A null name throws; a null description or display name falls back to the name.
		/// </summary>
		public CustomField(string name, FieldDataType dataType = FieldDataType.General, string? description = null, FieldRole role = FieldRole.None, string? roleGroup = null, string? displayName = null) : base(dataType) => (Name, Description, DisplayName, Role, RoleGroup) =
			(name ?? throw new ArgumentNullException(nameof(name)), description ?? name, displayName ?? name, role, roleGroup);
	}

	[DebuggerDisplay("{" + nameof(ToDebugString) + "()}")]
	public class AggregableCustomField<T> : CustomField<T>, AggregableField
	{
		public FieldAggregationMethod AggregationMethod { get; }
		public Field? WeightField { get; }

		public AggregableCustomField(string name, FieldDataType dataType = FieldDataType.General, string? description = null, FieldRole role = FieldRole.None, string? roleGroup = null, FieldAggregationMethod aggregationMethod = FieldAggregationMethod.None, Field? weightField = null, string? displayName = null) : base(
			name, dataType, description, role, roleGroup, displayName) => (AggregationMethod, WeightField) = (aggregationMethod, weightField);
		
		/// <summary>
		/// Extends the base comparison with the aggregation method and the weight field, compared
		/// through FieldHelper.Equals.
		/// </summary>
		protected override bool EqualsCore(Field? other) => other is AggregableField agg && base.EqualsCore(other) && AggregationMethod == agg.AggregationMethod && FieldHelper.Equals(WeightField, agg.WeightField);
		
		/// <summary>
		/// A missing weight field contributes 0 to the hash.
		/// </summary>
		public override int GetHashCode() => HashCodeUtils.Combine((int) AggregationMethod, WeightField?.GetHashCode() ?? 0, base.GetHashCode());

		/// <summary>
		/// Appends the aggregation method, plus a colon and the weight field's name when one is
		/// set.
		/// </summary>
		protected override string ToDebugString() => WeightField is not null ? $"{Name} ({Type.Name}/{DataType}/{AggregationMethod}:{WeightField.Name})" : $"{Name} ({Type.Name}/{DataType}/{AggregationMethod})";
	}

	
	public sealed class MarkerField : Field
	{
		/// <summary>
		/// Defaults the CLR type to nullable double.
		/// </summary>
		public MarkerField(string name) : this(name, typeof(double?)){ }
		/// <summary>
		/// DisplayName falls back to the description, not the name, so with neither given both stay
		/// null.
		/// </summary>
		public MarkerField(string name, Type type, string? description = null, string? displayName = null) : base(FieldDataType.General) =>
			(Name, Type, Description, DisplayName) = (name ?? throw new ArgumentNullException(nameof(name)), type ?? throw new ArgumentNullException(nameof(type)), description, displayName ?? description);
		
		public override Type Type { get; }
		public override string Name { get; }
		public override string DisplayName { get; }
		public override string Description { get; }
		
		public override FieldRole Role => FieldRole.None;
		public override string? RoleGroup => null;

		/// <summary>
		/// Only the name, compared ordinally, and the CLR type are checked; role and data type are
		/// the same for every marker.
		/// </summary>
		protected override bool EqualsCore(Field? other) => other is MarkerField marker && string.Equals(Name, marker.Name) && Type == marker.Type;

		/// <summary>
		/// For example, new MarkerField("Total") prints "#Total (Nullable`1)".
		/// </summary>
		public override string ToString() => '#' + Name + " (" + Type.Name + ')';
	}
}
