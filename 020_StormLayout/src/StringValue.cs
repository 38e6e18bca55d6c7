using QuadeRex;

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
			get { return _value == null ? null : _value.Quote(); }
		}

		public static StringValue From(string s)
		{
			return s == null ? null : new StringValue(s);
		}
		#endregion
	}
}
