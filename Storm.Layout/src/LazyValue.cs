/*
 * Defers building the wrapped value until Value is first read, then reuses that one instance. From
 * builds a deferred reference to one cell of a one-dimensional range.
 */
using System;

namespace Storm.Layout
{
	/// <summary>
	/// Represents a <see cref="WithValue"/> shared among multiple other instances.
	/// </summary>
	public class LazyValue : WithValue
	{
		private readonly Lazy<WithValue> _lazyValue;
		public LazyValue(Lazy<WithValue> lazyValue)
		{
			_lazyValue = lazyValue;
		}

		#region WithValue Members

		public string Value
		{
			get { return _lazyValue.Value.Value; }
		}

		public static LazyValue From(OneDimensionalRange range, int index, ReferenceType type = ReferenceType.Absolute)
		{
			// The range lookup runs on first read, so the cell at index only has to exist by then.
			return new LazyValue(new Lazy<WithValue>(() => new CellReference(range[index], type)));
		}
		#endregion
	}
}
