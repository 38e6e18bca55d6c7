/*
 * Builds lookup tables for a quote type by reflecting over its public instance properties declared
 * on that type. Four property attributes supply the name override, role and role group,
 * aggregation method and weight field name that go into each field descriptor. CreateReaders works
 * in two passes: it first builds descriptors for properties that name no weight field, then wires
 * every property, creating descriptors for weighted properties so they can point at an
 * already-built weight field. The typed getters, boxed getters and name lookups end up in a
 * read-only CountedQuoteReaders value.
 */
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;
using QuadeRex.Reflection;
using QuadeRex.Text;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Ellevo.Data.TorriRix
{
	/// <summary>
	/// Holds the three tables filled by CreateReaders, converted with ToReadOnlyMap; any null
	/// argument throws ArgumentNullException.
	/// </summary>
	internal readonly struct CountedQuoteReaders<TQuote>
	{
		/// <summary>
		/// Each value is a Func&lt;TQuote, TProperty&gt; closed over that property's own type, so
		/// callers must cast it to the matching delegate type.
		/// </summary>
		public readonly ReadOnlyMap<Field, Delegate> FieldReaders;
		/// <summary>
		/// Same getters wrapped to return object, for callers that do not know the property type.
		/// </summary>
		public readonly ReadOnlyMap<Field, Func<TQuote, object>> SlowReaders;
		/// <summary>
		/// Keyed by the field's Name, which is the override name when the property has one.
		/// </summary>
		public readonly ReadOnlyMap<string, Field> NamesToFields;

		public CountedQuoteReaders(
			IDictionary<Field, Delegate> fieldReaders,
			IDictionary<Field, Func<TQuote, object>> slowReaders,
			IDictionary<string, Field> namesToFields)
		{
			FieldReaders = (fieldReaders ?? throw new ArgumentNullException(nameof(fieldReaders))).ToReadOnlyMap<Field, Delegate>();
			SlowReaders = (slowReaders ?? throw new ArgumentNullException(nameof(slowReaders))).ToReadOnlyMap<Field, Func<TQuote, object>>();
			NamesToFields = (namesToFields ?? throw new ArgumentNullException(nameof(namesToFields))).ToReadOnlyMap<string, Field>();
		}
	}

	/// <summary>
	/// Allows overriding the canonical field name of a quote property.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
	public sealed class NameOverrideAttribute : Attribute
	{
		public readonly string NameOverride;
		public NameOverrideAttribute(string nameOverride) { NameOverride = nameOverride; }
		/// <summary>
		/// Returns the override from the property itself, ignoring inherited attributes, or null
		/// when the property is null or unmarked.
		/// </summary>
		public static string GetFromProperty(PropertyInfo prop)
		{
			var attrs = prop?.GetCustomAttributes(typeof(NameOverrideAttribute), inherit: false);
			if (attrs != null) {
				foreach (var attr in attrs)
					if (attr is NameOverrideAttribute a)
						return a.NameOverride;
			}
			return null;
		}
	}

	/// <summary>
	/// Describes the usage of a quote property's field.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
	public sealed class FieldRoleAttribute : Attribute
	{
		public readonly FieldRole Role;
		public readonly string RoleGroup;
		public FieldRoleAttribute(FieldRole role)
		{
			Role = role;
			RoleGroup = null;
		}
		public FieldRoleAttribute(FieldRole role, string roleGroup)
		{
			Role = role;
			RoleGroup = roleGroup;
		}
		/// <summary>
		/// Falls back to (NotSpecified, null) when the property is null or carries no role
		/// attribute.
		/// </summary>
		public static (FieldRole Role, string RoleGroup) GetFromProperty(PropertyInfo prop)
		{
			var attrs = prop?.GetCustomAttributes(typeof(FieldRoleAttribute), inherit: false);
			if (attrs != null) {
				foreach (var attr in attrs)
					if (attr is FieldRoleAttribute a)
						return (a.Role, a.RoleGroup);
			}
			return (FieldRole.NotSpecified, null);
		}
	}

	/// <summary>
	/// Specifies the aggregation method of a quote property's field.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
	public sealed class FieldAggregationMethodAttribute : Attribute
	{
		public readonly FieldAggregationMethod Method;
		public FieldAggregationMethodAttribute(FieldAggregationMethod method) { Method = method; }
		/// <summary>
		/// None makes CreateField build a plain CustomField rather than an aggregable one.
		/// </summary>
		public static FieldAggregationMethod GetFromProperty(PropertyInfo prop)
		{
			var attrs = prop?.GetCustomAttributes(typeof(FieldAggregationMethodAttribute), inherit: false);
			if (attrs != null) {
				foreach (var attr in attrs)
					if (attr is FieldAggregationMethodAttribute a)
						return a.Method;
			}
			return FieldAggregationMethod.None;
		}
	}

	/// <summary>
	/// Specifies the corresponding "weight" field of a quote property.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
	public sealed class WeightFieldNameAttribute : Attribute
	{
		public readonly string WeightFieldName;
		public WeightFieldNameAttribute(string weightFieldName) { WeightFieldName = weightFieldName; }
		/// <summary>
		/// Null or empty means the property gets its field in the first pass of CreateReaders;
		/// otherwise it is deferred until its weight field exists.
		/// </summary>
		public static string GetFromProperty(PropertyInfo prop)
		{
			var attrs = prop?.GetCustomAttributes(typeof(WeightFieldNameAttribute), inherit: false);
			if (attrs != null) {
				foreach (var attr in attrs)
					if (attr is WeightFieldNameAttribute a)
						return a.WeightFieldName;
			}
			return null;
		}
	}

	internal static class CountedQuoteHelpers
	{
		public static FieldNameAndTypeComparer FieldComparer { get; } = new FieldNameAndTypeComparer();
		public sealed class FieldNameAndTypeComparer : IEqualityComparer<Field>
		{
			/// <summary>
			/// Fields match by ordinal name and Type, not by reference: two separate descriptors
			/// named "Price" with the same Type are one key, so adding the second throws.
			/// </summary>
			public bool Equals(Field x, Field y) => !ReferenceEquals(x, y) ? x is null || y is null ? false : string.Equals(x.Name, y.Name) && x.Type == y.Type : true;
			public int GetHashCode(Field obj) => HashCodeUtils.Combine(obj.Name.GetHashCode(), obj.Type.GetHashCode());
		}

		public static CountedQuoteReaders<TQuote> CreateReaders<TQuote>(MethodInfo genericSlowCreator)
		{
			var readerFuncType = typeof(Func<,>);
			var quoteType = typeof(TQuote);
			var genericFieldType = typeof(CustomField<>);
			// The order must match the constructor exactly, or GetConstructor returns null; the
			// argument arrays in CreateField follow this order.
			var fieldConstructorParams = new Type[] { typeof(string), typeof(FieldDataType), typeof(string), typeof(FieldRole), typeof(string), typeof(string), };
			var genericAggrFieldType = typeof(AggregableCustomField<>);
			// Same as the plain list, with the aggregation method and weight field inserted before
			// the display name.
			var aggrFieldConstructorParams = new Type[] { typeof(string), typeof(FieldDataType), typeof(string), typeof(FieldRole), typeof(string), typeof(FieldAggregationMethod), typeof(Field), typeof(string), };

			if (genericSlowCreator == null)
				throw new ArgumentNullException(nameof(genericSlowCreator));

			// DeclaredOnly keeps properties inherited from base types out of the tables.
			var properties = quoteType.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
			var fieldReaders = new Dictionary<Field, Delegate>(properties.Length, (FieldComparer));
			var slowReaders = new Dictionary<Field, Func<TQuote, object>>(properties.Length, (FieldComparer));
			var nameToFields = new Dictionary<string, Field>(properties.Length);
			// First pass: descriptors for unweighted properties, keyed by CLR property name.
			var fieldsByMemberName = new ReadOnlyMap<string, (Field Field, Type ReaderType)>(Process(properties));
			foreach (PropertyInfo prop in properties) {
				// Lookup uses the member name, so weight field attributes must name the property,
				// not its override.
				if (fieldsByMemberName.TryGetValue(prop.Name, out var o)) // found in member name?
					RoundTripField(o.Field, o.ReaderType, prop);
				else {
					var weightFieldName = WeightFieldNameAttribute.GetFromProperty(prop);
					// A weighted property is built now, passing the first-pass field of the
					// property it names as its weight.
					if (fieldsByMemberName.TryGetValue(weightFieldName, out o)) {
						(Field weightField, Type readerType) = CreateField(prop, weightField: o.Field);
						RoundTripField(weightField, readerType, prop);
					} else
						TraceExt.TraceWarningWithDebugAssert($"Weight field member \"{weightFieldName ?? "null"}\" referenced by member \"{prop.Name}\" was not found in the ${typeof(TQuote).Name} definition.");
				}
			}
			return new CountedQuoteReaders<TQuote>(fieldReaders, slowReaders, nameToFields);

			IEnumerable<KeyValuePair<string, (Field Field, Type ReaderType)>> Process(IEnumerable<PropertyInfo> propertyInfos)
			{
				foreach (var prop in propertyInfos) {
					string weightFieldName = WeightFieldNameAttribute.GetFromProperty(prop);
					if (string.IsNullOrEmpty(weightFieldName)) {
						var r = CreateField(prop);
						yield return new KeyValuePair<string, (Field Field, Type ReaderType)>(prop.Name, r);
					} else {
						continue;
					}
				}
			}
			(Field Field, Type ReaderType) CreateField(PropertyInfo prop, Field weightField = null)
			{
				// For a decimal property Price, this yields Func<TQuote, decimal>.
				Type readerType = readerFuncType.MakeGenericType(quoteType, prop.PropertyType);
				var nameOverride = NameOverrideAttribute.GetFromProperty(prop);
				var dnAttr = DisplayNameHelpers.TryGetDisplayName(prop);
				var (showInGridRole, roleGroup) = FieldRoleAttribute.GetFromProperty(prop);
				var fAggrMethod = FieldAggregationMethodAttribute.GetFromProperty(prop);
				Field field;
				// The weight field reaches the descriptor only on the aggregable branch; without
				// an aggregation method it is dropped.
				if (fAggrMethod == FieldAggregationMethod.None) {
					field = (Field)genericFieldType.MakeGenericType(prop.PropertyType).GetConstructor(fieldConstructorParams).Invoke(
						new object[] { nameOverride ?? prop.Name, FieldDataTypeAttribute.GetFromProperty(prop), dnAttr?.Description.NullIfEmpty(), showInGridRole, roleGroup, dnAttr?.DisplayName.NullIfEmpty(), });
					return (field, readerType);
				} else {
					field = (Field)genericAggrFieldType.MakeGenericType(prop.PropertyType).GetConstructor(aggrFieldConstructorParams).Invoke(
						new object[] { nameOverride ?? prop.Name, FieldDataTypeAttribute.GetFromProperty(prop), dnAttr?.Description.NullIfEmpty(), showInGridRole, roleGroup, fAggrMethod, weightField, dnAttr?.DisplayName.NullIfEmpty(), });
					return (field, readerType);
				}
			}
			void RoundTripField(Field field, Type readerType, PropertyInfo prop)
			{
				// Binding an instance getter to Func<TQuote, T> makes an open-instance delegate
				// whose argument is the quote to read; the property needs a public getter.
				var readerFnDel = Delegate.CreateDelegate(readerType, prop.GetGetMethod());
				fieldReaders.Add(field, readerFnDel);

				// Wrap the typed reader delegate in an untyped Func<TQuote, object>.
				var genericCreator = genericSlowCreator.MakeGenericMethod(new Type[] { prop.PropertyType });
				// genericSlowCreator is closed over the property type and invoked as a static
				// method that takes the typed delegate and returns the boxed one.
				var slowCreator = (Func<TQuote, object>)genericCreator.Invoke(null, (new object[] { readerFnDel }));
				slowReaders.Add(field, slowCreator);
				// Dictionary.Add throws on a repeated name, so two properties overridden to the
				// same name fail here.
				nameToFields.Add(field.Name, field);
			}
		}
	}
}
