/*
 * Holds raw text and reports it enquoted for use as a string literal, with null staying null.
 * Empty and NoValue are shared instances for empty text and for no text.
 */
using QuadeRex;
using QuadeRex.Text;

namespace Storm.Layout
{
	public class StringValue : WithValue
	{
		private readonly string _value;

		public StringValue(string value)
		{
			_value = value;
		}

		#region WithValue Members

		public string Value
		{
			get { return _value == null ? null : _value.Enquote(); }
		}

		public static StringValue From(string s)
		{
			return s == null ? null : new StringValue(s);
		}
		public static StringValue Empty { get; } = new StringValue(string.Empty);

		public static StringValue NoValue { get; } = new StringValue(null);

		public StringValue Append(string s)
		{
			// Concatenates onto the raw text, so the combined result is quoted once as a whole. A
			// null raw value acts as empty here.
			return new StringValue(_value + s);
		}
		#endregion
	}
}
