/*
 * Defines the abstract root of all symbol entities: an expression string, copying, and equality
 * that requires the same runtime type and the same expression compared ordinally. Subclasses
 * extend Equals with their own state, while the static Equals and DefaultComparer add null
 * handling on top. A small struct pairs an entity with a flag telling whether it was resolved.
 */
using System;
using System.Collections.Generic;
using QuadeRex;

namespace Ellevo.Data;

public struct SymbolEntityConvertibleResult
{
    public SymbolEntityConvertibleResult(SymbolEntity entity, bool isResolved)
    {
        this.Entity = entity;
        this.IsResolved = isResolved;
    }

    public readonly SymbolEntity Entity;
    public readonly bool IsResolved;

}

[Serializable]
public abstract class SymbolEntity : IEquatable<SymbolEntity>, IXSerializable
{
    #region Implementation of IEquatable<SymbolEntity>

    public abstract string Expression { get; }
    public abstract SymbolEntity Clone();

    public abstract SymbolEntity ReplaceExpression(string expression);

    public override string ToString() => this.Expression ?? string.Empty;

    public override int GetHashCode() => this.Expression?.GetHashCode() ?? 0;

    public override bool Equals(object obj) => this.Equals(obj as SymbolEntity);

    /// <summary>
    /// Two entities of different subclasses never compare equal, even with identical expressions.
    /// </summary>
    public virtual bool Equals(SymbolEntity other) => EqualTypes(this, other) &&
                                                      string.Equals(this.Expression, other.Expression, 
                                                          StringComparison.Ordinal);

    public static bool Equals(SymbolEntity entity1, SymbolEntity entity2)
    {
        // Two nulls are equal; a null and a non-null are not.
        if (entity1 is null)
        {
            return entity2 is null;
        }

        return entity1.Equals(entity2);
    }

    public static bool EqualTypes(SymbolEntity entity1, SymbolEntity entity2)
    {
        if (entity1 is null)
        {
            return entity2 is null;
        }

        if (entity2 is null)
        {
            return false;
        }

        return entity1.GetType() == entity2.GetType();
    }

    /// <summary>
    /// Uses ToString, so parametrized entities convert to text with their parameters appended; a
    /// null entity gives null.
    /// </summary>
    public static implicit operator string(SymbolEntity entity) => entity?.ToString();

    /// <summary>
    /// Equality goes through the static Equals, so a null entry compares equal only to another
    /// null.
    /// </summary>
    public static IEqualityComparer<SymbolEntity> DefaultComparer { get; } = new ComparerImpl();

    #endregion

    #region Nested Types

    private sealed class ComparerImpl : IEqualityComparer<SymbolEntity>
    {
        #region Implementation of IEqualityComparer<in SymbolEntity>
        public bool Equals(SymbolEntity x, SymbolEntity y) => SymbolEntity.Equals(x, y);

        public int GetHashCode(SymbolEntity obj) => 
            HashCodeUtils.GetHashCodeSafe(obj);
        #endregion
    }

    #endregion
}
