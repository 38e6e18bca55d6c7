/*
 * Makes a FrameworkElement's minimum width or height follow the largest actual size it has had, so
 * once shown at a size it will not be laid out smaller. Turning StickyWidth or StickyHeight on
 * raises MinWidth or MinHeight to the current actual size and subscribes to SizeChanged to keep
 * raising it. Turning it off unsubscribes and resets that minimum to 0.
 */
using System.Windows;
using QuadeRex;

namespace Ellevo.Presentation
{
    public static class StickySize
    {
        public static DependencyProperty StickyWidthProperty = DependencyProperty.RegisterAttached("StickyWidth", typeof(bool), typeof(StickySize), new PropertyMetadata(BooleanBoxes.FalseBox, OnStickyWidthChanged));
        public static DependencyProperty StickyHeightProperty = DependencyProperty.RegisterAttached("StickyHeight", typeof(bool), typeof(StickySize), new PropertyMetadata(BooleanBoxes.FalseBox, OnStickyHeightChanged));

        public static void SetStickyWidth(FrameworkElement el, bool val) =>
            el.SetValue(StickyWidthProperty, val.Box());

        public static bool GetStickyWidth(FrameworkElement el) =>
            (bool)el.GetValue(StickyWidthProperty);

        public static void SetStickyHeight(FrameworkElement el, bool val) =>
            el.SetValue(StickyHeightProperty, val.Box());

        public static bool GetStickyHeight(FrameworkElement el) =>
            (bool)el.GetValue(StickyHeightProperty);

        private static void OnStickyWidthChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var oldVal = (bool)e.OldValue;
            var newVal = (bool)e.NewValue;

            // Prevents subscribing or unsubscribing twice when the value did not actually change.
            if (oldVal == newVal)
                return;

            // The cast throws for any DependencyObject that is not a FrameworkElement.
            var c = (FrameworkElement)d;
            if (newVal)
            {
                c.SizeChanged += OnWidthChanged;

                // Example: an ActualWidth of 120 with a MinWidth of 0 gives a MinWidth of 120
                // straight away, before any SizeChanged arrives.
                if (c.MinWidth < c.ActualWidth)
                    c.MinWidth = c.ActualWidth;
            }
            else
            {
                c.SizeChanged -= OnWidthChanged;
                // Resets to 0, not to whatever MinWidth the element had before the property was
                // set.
                c.MinWidth = 0;
            }
        }

        private static void OnStickyHeightChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var oldVal = (bool)e.OldValue;
            var newVal = (bool)e.NewValue;

            if (oldVal == newVal)
                return;

            var c = (FrameworkElement)d;
            if (newVal)
            {
                c.SizeChanged += OnHeightChanged;

                if (c.MinHeight < c.ActualHeight)
                    c.MinHeight = c.ActualHeight;
            }
            else
            {
                c.SizeChanged -= OnHeightChanged;
                c.MinHeight = 0;
            }
        }

        /// <summary>
        /// Only ever raises MinWidth: growth to 150 sets it to 150, and a later attempt to size the
        /// element to 100 is held at 150 by layout.
        /// </summary>
        private static void OnWidthChanged(object sender, SizeChangedEventArgs e)
        {
            var c = (FrameworkElement)sender;
            var size = e.NewSize;
            if (c.MinWidth < size.Width)
                c.MinWidth = size.Width;
        }

        /// <summary>
        /// Same ratchet for height; the handler is static, so the -= in OnStickyHeightChanged
        /// removes the same delegate.
        /// </summary>
        private static void OnHeightChanged(object sender, SizeChangedEventArgs e)
        {
            var c = (FrameworkElement)sender;
            var size = e.NewSize;
            if (c.MinHeight < size.Height)
                c.MinHeight = size.Height;
        }
    }
}
