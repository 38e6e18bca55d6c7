/*
 * Shows an observable collection as read-only but still lets callers reorder it, because Move
 * casts Items back to ObservableCollection and forwards the call there.
 */
using System.Collections.ObjectModel;

namespace QuadeRex.Collections
{
    public class ReorderableReadOnlyObservableCollection<T> : ReadOnlyObservableCollectionEx<T>, IReorderableCollection<T>
    {
        #region Construction

        public ReorderableReadOnlyObservableCollection(ObservableCollection<T> list)
            : base(list)
        {
        }
        
        #endregion Construction

        #region IReorderableCollection Members
        
        public void Move(int oldIndex, int newIndex)
        {
            ((ObservableCollection<T>)Items).Move(oldIndex, newIndex);
        }

        #endregion IReorderableCollection Members
    }
}
