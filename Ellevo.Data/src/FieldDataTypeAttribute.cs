/*
 * Marks a property with a FieldDataType and reads it back by reflection; a null or untagged
 * property yields FieldDataType.General instead of failing.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Ellevo.Data
{
	
	[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
	public sealed class FieldDataTypeAttribute : Attribute
	{
		public readonly FieldDataType DataType;
		
		private static readonly Type ThisType = typeof(FieldDataTypeAttribute);
		
		public FieldDataTypeAttribute(FieldDataType dataType) => DataType = dataType;
		
		public static FieldDataType GetFromProperty(PropertyInfo? prop) =>
			(prop?.GetCustomAttributes(ThisType, false).FirstOrDefault() as FieldDataTypeAttribute)?.DataType ?? FieldDataType.General;
	}
}
