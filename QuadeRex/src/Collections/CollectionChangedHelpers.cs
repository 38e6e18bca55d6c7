using System.Collections.Specialized;

namespace QuadeRex.Collections
{
    public static class CollectionChangedHelpers
    {
        /// <summary>
        /// Subscribes the handler, when there is a collection.
        /// </summary>
        public static void AddCollectionChangedHandler(this INotifyCollectionChanged collection, NotifyCollectionChangedEventHandler handler)
        {
            if (collection != null)
                collection.CollectionChanged += handler;
        }

        /// <summary>
        /// Unsubscribes the handler, when there is a collection.
        /// </summary>
        public static void RemoveCollectionChangedHandler(this INotifyCollectionChanged collection, NotifyCollectionChangedEventHandler handler)
        {
            if (collection != null)
                collection.CollectionChanged -= handler;
        }
    }
}
