/*
 * Abstract base types for column derivations over fields; the single- and dual-field variants
 * throw ArgumentNullException for a null field at construction.
 */
using System;

namespace Ellevo.Data
{
    /// <summary>
    /// Declares no members; it only groups the derivation kinds under one type.
    /// </summary>
    public abstract class TabularViewDerivation
    {
    }

    public abstract class SingleFieldDerivation : TabularViewDerivation
    {
        public Field Field { get; }

        public SingleFieldDerivation(Field field)
        {
            Field = field ?? throw new ArgumentNullException(nameof(field));
        }
    }

    public abstract class DualFieldDerivation : TabularViewDerivation
    {
        private Field Field1 { get; }
        private Field Field2 { get; }

        public DualFieldDerivation(Field field1, Field field2)
        {
            Field1 = field1 ?? throw new ArgumentNullException(nameof(field1));
            Field2 = field2 ?? throw new ArgumentNullException(nameof(field2));
        }
    }
}
