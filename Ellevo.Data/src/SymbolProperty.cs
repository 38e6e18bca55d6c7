/*
 * Pairs a string key with an optional object value; ValueAsString gives an empty string for a null
 * value, otherwise the value's ToString().
 */
namespace Ellevo.Data
{
	public class SymbolProperty
	{
		private readonly string _key;
		private object _value;

		public SymbolProperty(string key, object value = null)
		{
			_key = key;
			_value = value;
		}

		public string Key => _key;

		public string ValueAsString
		{
			get
			{
				if (_value == null)
					return "";
				return _value.ToString();
			}
		}

		public object Value => _value;
	}
}
