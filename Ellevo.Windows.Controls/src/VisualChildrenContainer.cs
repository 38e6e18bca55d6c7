/*
 * Keeps keyed visual children in a dictionary plus a list that serves WPF's index-based child
 * access. On each arrange the derived class's ArrangeInternal reports which keys must stay, every
 * other child is detached, and the list is rebuilt from the dictionary, so children added through
 * AddVisualChildInternal become reachable by index only after the next arrange.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace Ellevo.Windows.Controls
{
    /// <summary>
    /// This container uses a dictionary to store the visual children.
    /// This approach is some more efficient than a panel with many children,
    /// e.g. 10000 visual children.
    /// </summary>
    public abstract class VisualChildrenContainer<T, U> : FrameworkElement
        where T : struct
    {
        private Dictionary<T, VisualElement<U>> _visualChildren = new Dictionary<T, VisualElement<U>>();

        // This list is sorted as child index in the parent visual.
        private List<VisualElement<U>> _unorderedVisualChildren = new List<VisualElement<U>>();

        protected abstract HashSet<T> ArrangeInternal(Size finalSize);

        //---------
        // Property
        //---------

        protected override int VisualChildrenCount => _unorderedVisualChildren.Count;

        //-------------
        // VisualChild
        //-------------

        protected override Visual GetVisualChild(int index)
        {
            if (index >= _unorderedVisualChildren.Count)
            {
                throw new ArgumentException("Invalid child index");
            }

            return _unorderedVisualChildren[index];
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            HashSet<T> visibleKeys = ArrangeInternal(finalSize);

            // Keys are copied into a list first because removing from the dictionary while
            // enumerating its Keys would throw. Example: children 1, 2, 3 with visible set {2, 3,
            // 4} remove only child 1; key 4 has no entry and is ignored.
            List<T> invisibleKeys = _visualChildren.Keys
                .Where(key => !visibleKeys.Contains(key))
                .ToList();

            foreach (T key in invisibleKeys)
            {
                RemoveVisualChildInternal(key, _visualChildren[key]);
            }

            _unorderedVisualChildren = _visualChildren.Values.ToList();

            // The whole size offered is always taken.
            return finalSize;
        }

        protected bool TryGetVisualChild(T key, out VisualElement<U> visualChild)
        {
            return _visualChildren.TryGetValue(key, out visualChild);
        }

        protected void AddVisualChildInternal(T key, VisualElement<U> visualChild)
        {
            AddVisualChild(visualChild);

            _visualChildren[key] = visualChild;
        }

        protected void RemoveVisualChildInternal(T key, VisualElement<U> visualChild)
        {
            RemoveVisualChild(visualChild);

            _visualChildren.Remove(key);
        }

        /// <summary>
        /// Unlike the arrange pass, this empties the index list at once, so VisualChildrenCount
        /// drops to zero immediately.
        /// </summary>
        protected void Clear()
        {
            foreach (VisualElement<U> visualChild in _visualChildren.Values)
            {
                RemoveVisualChild(visualChild);
            }

            _visualChildren.Clear();
            _unorderedVisualChildren.Clear();
        }
    }
}
