/*
 * Base for adorners that attach themselves on construction to a given AdornerLayer and take no hit
 * tests, input or focus. Remove detaches from that same layer. IsSameAdorner and IsSameAdornerList
 * compare by reference, to tell whether an existing adorner list already covers a list of elements
 * on a layer.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Documents;

namespace Ellevo.Windows.Controls {
    public abstract class ThunderBaseAdorner : Adorner {
        private readonly AdornerLayer _adornerLayer;

        protected ThunderBaseAdorner(UIElement adornedElement, AdornerLayer adornerLayer) : base(adornedElement) {
            _adornerLayer = adornerLayer;
            IsHitTestVisible = false;
            IsEnabled = false;
            Focusable = false;
            // The adorner joins the layer inside this base constructor, before a derived
            // constructor's body runs.
            _adornerLayer.Add(this);
        }

        protected AdornerLayer AdornerLayer => _adornerLayer;

        public void Remove() {
            _adornerLayer.Remove(this);
        }

        public bool IsSameAdorner(UIElement adornedElement, AdornerLayer adornerLayer) {
            return ReferenceEquals(AdornedElement, adornedElement) && ReferenceEquals(_adornerLayer, adornerLayer);
        }

        /// <summary>
        /// Pairs adorners with elements in order. Two null lists match, but only one null does not.
        /// Lists of different lengths fail; for example, two adorners against three elements fail
        /// on the final MoveNext.
        /// </summary>
        public static bool IsSameAdornerList(IEnumerable<ThunderBaseAdorner> adorners, IEnumerable<UIElement> elements, AdornerLayer adornerLayer) {
            if (adorners == null || elements == null) {
                return adorners == null && elements == null;
            }
            var enumerator = adorners.GetEnumerator();
            var elementsEnumerator = elements.GetEnumerator();
            while (enumerator.MoveNext()) {
                if (!elementsEnumerator.MoveNext()) {
                    return false;
                }
                if (!enumerator.Current.IsSameAdorner(elementsEnumerator.Current, adornerLayer)) {
                    return false;
                }
            }
            return !elementsEnumerator.MoveNext();
        }
    }
}
