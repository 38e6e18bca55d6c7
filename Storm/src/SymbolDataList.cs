/*
 * Holds a set of SymbolData values, kept in the element type's sort order with duplicates removed,
 * and gives the set value equality: two lists are equal when they hold equal items, whatever order
 * they were built from.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuadeRex.Collections;
using Ellevo.Data;

namespace Storm
{
    public class SymbolDataList
    {
        /// <summary>
        /// SortedSet keeps the items ordered, so the arrays compared in Equals line up index by
        /// index.
        /// </summary>
        private readonly SortedSet<SymbolData> _symbols;
        public SymbolDataList(IEnumerable<SymbolData> symbols) => _symbols = new SortedSet<SymbolData>(symbols);

        public override bool Equals(object obj)
        {
            return obj is SymbolDataList ? Equals(obj as SymbolDataList) : base.Equals(obj);
        }

        public bool Equals(SymbolDataList obj)
        {
            if (_symbols.Count != obj._symbols.Count)
            {
                return false;
            }
            SymbolData[] items = _symbols.ToArray();
            SymbolData[] otherItems = obj._symbols.ToArray();
            for (int i = 0; i < items.Length; i++)
            {
                if (!items[i].Equals(otherItems[i]))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// XOR is order-independent, so equal sets always produce the same hash.
        /// </summary>
        public override int GetHashCode() => _symbols.Aggregate(0, (int seed, SymbolData sym) => seed ^ sym.GetHashCode());
    }
}
