/*
 * Wraps any value and reports it through ToString, passing null through as null rather than an
 * empty string.
 */
namespace Storm.Layout
{
	public class PrimitiveValue<T> : WithValue
	{
		private readonly T _value;

		public PrimitiveValue(T value)
		{
			_value = value;
		}

		#region WithValue Members

		public string Value
		{
			get { return _value == null ? null : _value.ToString(); }
		}
		#endregion
	}
}
