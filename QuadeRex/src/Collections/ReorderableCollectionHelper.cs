/*
 * Adds a move to any reorderable collection where the target is an insertion gap from 0 to Count,
 * counted before the item is taken out, and turns it into the final index that Move expects.
 */
using QuadeRex.Diagnostics;

namespace QuadeRex.Collections
{
    public static class ReorderableCollectionHelper
    {
        public static bool MoveItem<T>(this IReorderableCollection<T> collection, int currentIndex, int insertIndex)
        {
            ExceptionHelpers.ThrowIfNull(collection, nameof(collection));

            // With zero or one item no move can change the order, so it returns false before
            // either index is checked.
            if (collection.Count <= 1)
                return false;

            ExceptionHelpers.ThrowIfOutOfRange(currentIndex, nameof(currentIndex), 0, collection.Count);

            if (insertIndex < 0 || insertIndex > collection.Count)
                ExceptionHelpers.ThrowArgumentOutOfRange(nameof(insertIndex), "Insert index is out of range.");

            if (insertIndex < currentIndex)
            {
                collection.Move(currentIndex, insertIndex);
                return true;
            }
            else
            {
                // Taking the item out shifts later positions down by one: with currentIndex 1 and
                // insertIndex 4, Move(1, 3) runs, while insertIndex 1 or 2 leaves the order as it
                // is and returns false.
                insertIndex--;
                if (insertIndex > currentIndex)
                {
                    collection.Move(currentIndex, insertIndex);
                    return true;
                }
            }
            return false;
        }
    }
}
