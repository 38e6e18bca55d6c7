/*
 * Shared key for the options field set, equal only to itself, which OptionsFieldSetId converts to.
 */
using Ellevo.Data;

namespace Storm.Ui
{
	internal sealed class OptionsFieldSetKey : FieldSetKey
	{
		public static OptionsFieldSetKey Instance { get; } = new OptionsFieldSetKey();


		public override bool Equals(FieldSetKey other)
		{
			return object.ReferenceEquals(this, other);
		}
	}
}
