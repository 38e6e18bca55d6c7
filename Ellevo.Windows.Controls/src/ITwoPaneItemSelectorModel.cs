using System.Collections;
using System.Collections.Generic;

namespace Ellevo.Windows.Controls
{
    /// <summary>The two item lists of a <see cref="TwoPaneItemSelector"/> and the moves between them.</summary>
    public interface ITwoPaneItemSelectorModel
    {
        /// <summary>The <see cref="TwoPaneItemSelectorItem"/>s that can be selected.</summary>
        IEnumerable SourceItems { get; }

        /// <summary>The selected <see cref="TwoPaneItemSelectorItem"/>s, in order.</summary>
        IEnumerable SelectedItems { get; }

        /// <summary>Moves items to the selection, at <paramref name="index"/> or at its end.</summary>
        void SelectItems(IEnumerable<TwoPaneItemSelectorItem> items, int? index = null);

        /// <summary>Moves items from the selection back to the source items.</summary>
        void RemoveItems(IEnumerable<TwoPaneItemSelectorItem> items);
    }
}
