using QuadeRex.Diagnostics;
using System;

namespace Ellevo.Data
{
    /// <summary>
    /// The ID of a FieldSet.
    /// </summary>
    /// <seealso cref="FieldSetKey" />
    public abstract class FieldSetId : IEquatable<FieldSetId>
    {
        /// <summary>
        /// Converts to <see cref="FieldSetKey" />.
        /// </summary>
        protected abstract FieldSetKey ToFieldSetKey();

        /// <inheritdoc cref="IEquatable{T}.Equals(T)" />
        public abstract bool Equals(FieldSetId other);

        /// <inheritdoc />
        public abstract override int GetHashCode();

        /// <inheritdoc />
        public override bool Equals(object obj) => Equals(obj as FieldSetId);

        /// <summary>
        /// Equality comparison of two <see cref="FieldSetId" />.
        /// </summary>
        /// <param name="id1"><see cref="FieldSetId" /> to compare.</param>
        /// <param name="id2"><see cref="FieldSetId" /> to compare.</param>
        /// <seealso cref="IEquatable{T}.Equals(T)" />
        public static bool Equals(in FieldSetId id1, in FieldSetId id2)
        {
            if (ReferenceEquals(id1, id2))
            {
                return true;
            }

            if (id1 is not null)
            {
                return id1.Equals(id2);
            }

            return false;
        }

        /// <summary>
        /// Equality comparison of two <see cref="FieldSetId" />.
        /// </summary>
        /// <param name="x"><see cref="FieldSetId" /> to compare.</param>
        /// <param name="y"><see cref="FieldSetId" /> to compare.</param>
        /// <seealso cref="IEquatable{T}.Equals(T)" />
        public static bool operator ==(FieldSetId x, FieldSetId y) => Equals(x, y);

        /// <summary>
        /// Equality comparison of two <see cref="FieldSetId" />.
        /// </summary>
        /// <param name="x"><see cref="FieldSetId" /> to compare.</param>
        /// <param name="y"><see cref="FieldSetId" /> to compare.</param>
        /// <seealso cref="IEquatable{T}.Equals(T)" />
        public static bool operator !=(FieldSetId x, FieldSetId y) => !Equals(x, y);

        /// <summary>
        /// Implicit conversion to <see cref="FieldSetKey" />.
        /// </summary>
        /// <param name="fieldSetId"><see cref="FieldSetId" /> to convert.</param>
        public static implicit operator FieldSetKey(FieldSetId fieldSetId) => fieldSetId.ToFieldSetKey();
    }

    /// <summary>
    /// FieldSetID that represents the name of FID group. Note that we assume there is at most one active field set associated
    /// with a certain group.
    /// </summary>
    public sealed class DefaultFieldSetId : FieldSetId
    {
        /// <summary>
        /// Group name of FIDs. If there are multiple data sources which subscribes the same group of FIDs, then we rely on
        /// group name to recognize those sources.
        /// </summary>
        public string FidGroup { get; } = "default";

        /// <summary>
        /// Instance of <see cref="FieldSetId" />.
        /// </summary>
        public static FieldSetId Instance { get; } = new DefaultFieldSetId();

        /// <inheritdoc />
        protected override FieldSetKey ToFieldSetKey()
        {
            return DefaultFieldSetKey.Instance;
        }

        /// <inheritdoc />
        public override bool Equals(FieldSetId other)
        {
            return ReferenceEquals(this, other) || other is DefaultFieldSetId;
        }

        /// <inheritdoc />
        public override int GetHashCode() => 0;

        /// <inheritdoc />
        public override string ToString() => Name;

        /// <summary>
        /// Name of the <see cref="DefaultFieldSetKey" />.
        /// </summary>
        public static readonly string Name = "Default Field Set";
    }

    /// <summary>
    /// The key of a FieldSet.
    /// </summary>
    /// <seealso cref="FieldSetId" />
    public abstract class FieldSetKey : IEquatable<FieldSetKey>
    {
        /// <inheritdoc cref="IEquatable{T}.Equals(T)" />
        public abstract bool Equals(FieldSetKey other);
    }

    /// <summary>
    /// FID group <see cref="FieldSetKey" />.
    /// </summary>
    public class FidGroupFieldSetKey : FieldSetKey
    {
        /// <summary>
        /// Name of the FID group.
        /// </summary>
        public string GroupName { get; }

        /// <summary>
        /// Constructor for creating a FieldSetKey instance for a FID Group.
        /// </summary>
        /// <param name="groupName">FID group name.</param>
        protected FidGroupFieldSetKey(string groupName)
        {
            GroupName = groupName ?? throw new ArgumentNullException(nameof(groupName));
        }

        /// <inheritdoc />
        public override bool Equals(FieldSetKey other)
        {
            if (other is not FidGroupFieldSetKey fidGroupFieldSetKey)
            {
                return false;
            }
            return ReferenceEquals(this, fidGroupFieldSetKey) ||
                string.Equals(GroupName, fidGroupFieldSetKey.GroupName);
        }

        /// <inheritdoc />
        public override bool Equals(object other)
        {
            return other is FidGroupFieldSetKey fidGroupFieldSetKey &&
                Equals(fidGroupFieldSetKey);
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            return GroupName.GetHashCode();
        }

        /// <inheritdoc />
        public override string ToString()
        {
            return $"FID Group '{GroupName}'";
        }

        /// <summary>
        /// Creates from the <see cref="FidGroupFieldSetKey.GroupName" />.
        /// </summary>
        /// <param name="groupName">FID group name.</param>
        public static FidGroupFieldSetKey From(string groupName) =>
            new FidGroupFieldSetKey(groupName);
    }

    /// <summary>
    /// Symbol <see cref="FieldSetKey" />.
    /// </summary>
    public class SymbolFieldSetKey : FieldSetKey
    {
        /// <summary>
        /// Name of the symbol name.
        /// </summary>
        public SymbolEntity Symbol { get; }

        /// <summary>
        /// Constructor for creating a FieldSetKey instance for a FID Symbol.
        /// </summary>
        /// <param name="symbolEntity">Symbol entity.</param>
        protected SymbolFieldSetKey(SymbolEntity symbolEntity)
        {
            Symbol = symbolEntity ?? throw new ArgumentNullException(nameof(symbolEntity));
        }

        /// <inheritdoc />
        public override bool Equals(FieldSetKey other)
        {
            if (other is not SymbolFieldSetKey symbolFieldSetKey)
            {
                return false;
            }
            return ReferenceEquals(this, symbolFieldSetKey) ||
                SymbolEntity.Equals(Symbol, symbolFieldSetKey.Symbol);
        }

        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            return obj is SymbolFieldSetKey symbolFieldSetKey && Equals(symbolFieldSetKey);
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            return Symbol.GetHashCode();
        }

        /// <inheritdoc />
        public override string ToString()
        {
            return $"Symbol '{Symbol}'";
        }

        /// <summary>
        /// Creates a new <see cref="SymbolFieldSetKey" /> from the <see cref="SymbolFieldSetKey.Symbol" />.
        /// </summary>
        /// <returns><see cref="SymbolFieldSetKey" />.</returns>
        /// <param name="symbol">Symbol entity.</param>
        public static SymbolFieldSetKey From(SymbolEntity symbol)
        {
            // Parametrized symbols are keyed without their parameters.
            if (symbol is ParametrizedSymbolEntity withParams)
            {
                return new SymbolFieldSetKey(withParams.StripParameters());
            }

            // Avoid implicit undesired mutation.
            return new SymbolFieldSetKey(symbol.Clone());
        }
    }

    /// <summary>
    /// This class does not have any information about the identity of the <see cref="FieldSet" />. It is used to return
    /// a <see cref="FieldSet" /> associated with the main page, or in cases where a reference is desired to
    /// <see cref="DefaultFieldSetId.Instance" />.
    /// </summary>
    public sealed class DefaultFieldSetKey : FieldSetKey
    {
        /// <summary>
        /// Default instance.
        /// </summary>
        public static DefaultFieldSetKey Instance { get; } = new DefaultFieldSetKey();

        private DefaultFieldSetKey()
        {
        }

        /// <inheritdoc />
        public override bool Equals(FieldSetKey other)
        {
            return ReferenceEquals(this, other);
        }

        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            return ReferenceEquals(this, obj);
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            return 0;
        }

        /// <inheritdoc />
        public override string ToString()
        {
            return "Default";
        }
    }
}
