/*
 * Adds INotifyCollectionChanged to a UIElementCollection by overriding each mutating member to
 * call the base first and then raise CollectionChanged with matching Add, Replace, Remove or Reset
 * arguments.
 */
using System;
using System.Windows;
using System.Collections.Specialized;
using System.Windows.Controls;

namespace Ellevo.Presentation
{
    public class ObservableUIElementCollection : UIElementCollection, INotifyCollectionChanged
    {
        public event NotifyCollectionChangedEventHandler CollectionChanged;

        public ObservableUIElementCollection(UIElement visualParent,
            FrameworkElement logicalParent) : base(visualParent, logicalParent)
        {
        }

        public override UIElement this[int index]
        {
            // Out-of-range reads, such as index -1 or an index equal to Count, return null instead
            // of reaching the base indexer.
            get => index < 0 || index >= Count ? null : base[index];
            set
            {
                var oldElement = base[index];
                base[index] = value;
                var args = new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, value, oldElement, index);
                CollectionChanged?.Invoke(this, args);
            }
        }

        public override int Add(UIElement element)
        {
            var added = base.Add(element);
            // Uses the index returned by base.Add as the event's starting index.
            var args = new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, element, added);
            CollectionChanged?.Invoke(this, args);
            return added;
        }

        public override void Clear()
        {
            base.Clear();
            // Reset carries no items, so listeners must rescan the collection.
            var args = new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset);
            CollectionChanged?.Invoke(this, args);
        }

        public override void Insert(int index, UIElement element)
        {
            base.Insert(index, element);
            var args = new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, element, index);
            CollectionChanged?.Invoke(this, args);
        }

        public override void Remove(UIElement element)
        {
            var lastCount = Count;
            base.Remove(element);
            // Raised only if the count dropped, so removing an element that is not in the
            // collection notifies nobody; these arguments carry no index.
            if (lastCount > Count)
            {
                var args = new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, element);
                CollectionChanged?.Invoke(this, args);
            }
        }

        public override void RemoveAt(int index)
        {
            // Reads the element before removal so the Remove event can report it together with its
            // former index.
            var element = this[index];
            base.RemoveAt(index);
            var args = new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, element, index);
            CollectionChanged?.Invoke(this, args);
        }

        public override void RemoveRange(int index, int count)
        {
            // Always throws, so range removal is unavailable on this type.
            throw new NotSupportedException();
        }
    }
}
