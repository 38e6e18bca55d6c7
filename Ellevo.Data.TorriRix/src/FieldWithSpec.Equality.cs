namespace Ellevo.Data.TorriRix
{
  // Equality of a field with its specification: the same field under the same specification.
  internal readonly partial struct FieldWithSpec
  {
    public bool Equals(in FieldWithSpec other) => Equals(Field, other.Field) && Spec.Equals(in other.Spec);

    public override int GetHashCode() => Field?.GetHashCode() ?? 0;
  }
}
