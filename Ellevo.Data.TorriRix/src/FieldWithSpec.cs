/*
 * Pairs a Field with its FieldSpec as an immutable value. The constructor rejects a null Field, so
 * IsEmpty is true only for the default value, which AsNullable turns into null. Both equality
 * entry points go through Equals(in FieldWithSpec).
 */
using System;

namespace Ellevo.Data.TorriRix
{
  internal readonly partial struct FieldWithSpec : IEquatable<FieldWithSpec>, WithFieldRole
  {
    public readonly Field Field;
    
    public readonly FieldSpec Spec;
    
    public FieldWithSpec(FieldSpec spec, Field field)
    {
      Field = field ?? throw new ArgumentNullException(nameof(field));
      Spec = spec;
    }

    public string Name => Field.Name;
    
    public FieldRole Role => Field.Role;
    
    public string RoleGroup => Field.RoleGroup;
    
    public bool IsEmpty => Field is null;

    public FieldWithSpec? AsNullable => IsEmpty ? null : this;

    bool IEquatable<FieldWithSpec>.Equals(FieldWithSpec other) => Equals(in other);
    
    public override bool Equals(object obj)
    {
      if (obj is FieldWithSpec other)
        return Equals(in other);
      return false;
    }

    public override string ToString() => $"{Field}/{Spec}";

    public void Deconstruct(out Field field, out FieldSpec spec)
    {
      field = Field;
      spec = Spec;
    }
  }
}
