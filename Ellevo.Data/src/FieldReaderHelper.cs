/*
 * Two FieldReaderHelper implementations wrap a typed field and forward its name, role, role group,
 * type and data type unchanged. The plain one returns the reader's value for that field as it is.
 * The adapter passes that value through a converter, so callers can read a Field<TField> as TVal.
 */
using System;

namespace Ellevo.Data
{
	public class FieldReaderHelperImpl<TField> : FieldReaderHelper<TField>
	{
		
		private readonly Field<TField> _field;
		
		#region ctor
		
		/// <summary>
		/// A null field is rejected here, so the forwarding properties below never have to check
		/// for null.
		/// </summary>
		public FieldReaderHelperImpl(Field<TField> field) =>
			_field = field ?? throw new ArgumentNullException(nameof(field));
		
		#endregion
		
		#region WithFieldRole
		
		public Field Field => _field;
		public string Name => _field.Name;
		public FieldRole Role => _field.Role;
		public string? RoleGroup => _field.RoleGroup;
		public Type Type => _field.Type;
		public FieldDataType DataType => _field.DataType;
		
		#endregion
		
		public TField? Get(FieldValueReader reader) => reader.Get(_field);
	}
	
	public class FieldReaderHelperAdapterImpl<TField, TVal> : FieldReaderHelper<TVal>
	{
		
		private readonly Field<TField> _field;
		private readonly Converter<TField?, TVal> _converter;
		
		#region ctor
		
		public FieldReaderHelperAdapterImpl(Field<TField> field, Converter<TField?, TVal> converter)
		{
			_field = field ?? throw new ArgumentNullException(nameof(field));
			_converter = converter;
		}
		
		#endregion
		
		#region WithFieldRole
		
		public Field Field => _field;
		public string Name => _field.Name;
		public FieldRole Role => _field.Role;
		public string? RoleGroup => _field.RoleGroup;
		public Type Type => _field.Type;
		public FieldDataType DataType => _field.DataType;
		
		#endregion
		
		/// <summary>
		/// The converter receives whatever the reader returns for the field, including null, and
		/// its result is returned unchanged.
		/// </summary>
		public TVal Get(FieldValueReader reader) => _converter(reader.Get(_field));
	}
}
