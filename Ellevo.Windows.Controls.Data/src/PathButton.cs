/*
 * Defines content specifications and an attribute for populate handler methods. ContentSpec is an
 * empty serializable base with two subclasses. SymbolChain pairs an underlier with an optional ATM
 * range. SymbolEntityCollection is a read-only list of symbol entities with an optional
 * aggregation. PopulateHandlerAttribute may give a method a group name and rank, which
 * PopulateGroupInfo checks, and its TryGet finds the attribute on a MethodInfo.
 */
using QuadeRex.Reflection;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Ellevo.Windows.Controls.Data
{
    [Serializable]
    public abstract class ContentSpec
    {        
    }
    /// <summary>
    /// Immutable group and rank pair; the constructor rejects bad input, so every instance has a
    /// non-empty name and a rank of zero or more. For example, ("Main", 0) is accepted, while ("",
    /// 1) or ("Main", -1) throw.
    /// </summary>
    public class PopulateGroupInfo
    {
        public readonly string Group;
        public readonly int Rank;
        public PopulateGroupInfo(string group, int rank)
        {
            if (string.IsNullOrEmpty(group))
            {
                throw new ArgumentException("Group name must be a non-empty string.", "group");
            }
            if (rank < 0)
            {
                throw new ArgumentOutOfRangeException("rank");
            }
            Group = group; Rank = rank;
        }
        
    }
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
    public sealed class PopulateHandlerAttribute : Attribute
    {
        /// <summary>
        /// Null when the parameterless constructor is used, so readers must handle an attribute
        /// that has no group.
        /// </summary>
        public readonly PopulateGroupInfo GroupInfo;
        public PopulateHandlerAttribute()
        {
        }
        public PopulateHandlerAttribute(string group, int rank)
        {
            GroupInfo = new PopulateGroupInfo(group, rank);
        }
        /// <summary>
        /// Returns null when methodInfo is null or the attribute is absent. Inherited attributes
        /// are not searched, and since AllowMultiple is false, taking the first match is enough.
        /// </summary>
        public static PopulateHandlerAttribute TryGet(MethodInfo methodInfo)
        {
            var result = null as PopulateHandlerAttribute;
            if (methodInfo != null)
            {
                var attributes = methodInfo.GetCustomAttributes(typeof(PopulateHandlerAttribute), false);
                if (attributes != null && attributes.Length > 0)
                {
                    result = attributes[0] as PopulateHandlerAttribute;
                }
            }
            return result;
        }
    }
    [Serializable]
    [DisplayNameEx("Symbol Chain", "Symbol chain underlier")]
    public class SymbolChain : ContentSpec
    {
        private readonly Ellevo.Data.SymbolEntity _underlier;
        /// <summary>
        /// Nullable so that "no range given" (single-argument constructor) differs from an explicit
        /// range of 0.
        /// </summary>
        private readonly int? _atmRange;
        public SymbolChain(Ellevo.Data.SymbolEntity underlier)
        {
            _underlier = underlier;
            _atmRange = null;
        }
        /// <summary>
        /// Chains to the one-argument constructor, which sets the range to null, then replaces it
        /// with the given value.
        /// </summary>
        public SymbolChain(Ellevo.Data.SymbolEntity underlier, int atmRange) : this(underlier)
        {
            _atmRange = atmRange;
        }
        public Ellevo.Data.SymbolEntity Underlier
        {
            get { return _underlier; }
        }
        public int? AtmRange
        {
            get { return _atmRange; }
        }
        public override string ToString()
        {
            return _underlier.ToString();
        }
    }
    [Serializable]
    [DisplayNameEx("Symbols", "List of symbol entities")]
    public class SymbolEntityCollection : ContentSpec, QuadeRex.Collections.IReadOnlyListEx<Ellevo.Data.SymbolEntity>
    {
        private readonly IList<Ellevo.Data.SymbolEntity> _entities;
        private readonly Ellevo.Data.Aggregation _aggregation;        
        /// <summary>
        /// This constructor leaves the aggregation null.
        /// </summary>
        public SymbolEntityCollection(params Ellevo.Data.SymbolEntity[] entities)
        {
            _entities = QuadeRex.Collections.CollectionExtensions.ToArray<Ellevo.Data.SymbolEntity>(entities);
        }
        /// <summary>
        /// Copies the sequence into a new array, so later changes to the source enumerable do not
        /// show in this collection; the aggregation is optional and may stay null.
        /// </summary>
        public SymbolEntityCollection(IEnumerable<Ellevo.Data.SymbolEntity> entities, Ellevo.Data.Aggregation aggregation = null)
        {
            _entities = new List<Ellevo.Data.SymbolEntity>(entities).ToArray();
            _aggregation = aggregation;
        }
        public int Count
        {
            get { return _entities.Count; }
        }
        public Ellevo.Data.SymbolEntity this[int index]
        {
            get { return _entities[index]; }
        }
        public Ellevo.Data.Aggregation Aggregation
        {
            get { return _aggregation; }
        }
        /// <summary>
        /// Returns -1 when the item is absent; Contains depends on this to return false.
        /// </summary>
        public int IndexOf(Ellevo.Data.SymbolEntity item)
        {
            return _entities.IndexOf(item);
        }
        public bool Contains(Ellevo.Data.SymbolEntity item)
        {
            return IndexOf(item) >= 0;
        }
        public IEnumerator<Ellevo.Data.SymbolEntity> GetEnumerator()
        {
            return ((IEnumerable<Ellevo.Data.SymbolEntity>)_entities).GetEnumerator();
        }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }        
    }
}
