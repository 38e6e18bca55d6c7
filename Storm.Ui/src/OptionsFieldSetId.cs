/*
 * Represents the options field set as a shared instance that compares equal only to itself and
 * converts to the shared options key.
 */
using Ellevo.Data;

namespace Storm.Ui
{
	internal sealed class OptionsFieldSetId : FieldSetId
	{
		public static FieldSetId Instance { get; } = new OptionsFieldSetId();


		protected override FieldSetKey ToFieldSetKey()
		{
			return OptionsFieldSetKey.Instance;
		}

		public override bool Equals(object other)
		{
			return object.ReferenceEquals(this, other);
		}

		public override bool Equals(FieldSetId other)
		{
			return object.ReferenceEquals(this, other);
		}

		public override int GetHashCode()
		{
			// A constant hash stays consistent with identity equality, since equal objects are the
			// same object.
			return 0;
		}

		public override string ToString()
		{
			return "Options Field Set";
		}
	}
}
