/*
 * Presents a list of chain symbol infos as a read-only list of symbol entities by holding a
 * reference to it rather than copying it. Each indexer access and enumeration step wraps the
 * entry's Symbol in a new SingleSymbolEntity, so later changes to the backing list show through.
 */
using System.Collections;
using System.Collections.Generic;
using QuadeRex.Collections;

namespace Ellevo.Data.TorriRix
{
    class SymbolsView : IReadOnlyListEx<SymbolEntity>
    {
        readonly List<ChainSymbolInfo> _real;

        public SymbolsView(List<ChainSymbolInfo> real)
        {
            _real = real;
        }

        public bool Contains(SymbolEntity item)
        {
            foreach (var s in this)
                if (s == item)
                    return true;
            return false;
        }

        public int Count => _real.Count;

        public IEnumerator GetEnumerator() =>
            ((IEnumerable<SymbolEntity>)this).GetEnumerator();

        IEnumerator<SymbolEntity> IEnumerable<SymbolEntity>.GetEnumerator()
        {
            foreach (var entry in _real)
                yield return new SingleSymbolEntity(entry.Symbol);
        }

        public SymbolEntity this[int index] => new SingleSymbolEntity(_real[index].Symbol);

        /// <summary>
        /// Linear scan in enumeration order, returning the zero-based position of the first match
        /// by == or -1.
        /// </summary>
        public int IndexOf(SymbolEntity item)
        {
            int i = 0;
            foreach (var s in this)
            {
                if (s == item)
                    return i;

                i++;
            }

            return -1;
        }
    }
}
