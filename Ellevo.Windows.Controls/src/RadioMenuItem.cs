/*
 * Inheritable attached Margin and VerticalAlignment properties, defaulting to 6,2,6,2 and Center,
 * that descendants pick up from an ancestor, and a MenuItem with its own default style whose click
 * does nothing when it is checkable and already checked.
 */
using System.Windows;
using System.Windows.Controls;

namespace Ellevo.Windows.Controls
{
    public static class RadioMenuItemProperties
    {
        /// <summary>
        /// Inherits makes a value set on a menu flow down to every element below it that doesn't
        /// set its own.
        /// </summary>
        public static readonly DependencyProperty MarginProperty =
            DependencyProperty.RegisterAttached("Margin", typeof(Thickness), typeof(RadioMenuItemProperties),
                new FrameworkPropertyMetadata(new Thickness(6, 2, 6, 2), FrameworkPropertyMetadataOptions.Inherits));

        public static void SetMargin(DependencyObject obj, Thickness margin) => obj.SetValue(MarginProperty, margin);
        public static Thickness GetArrowMargin(DependencyObject obj) => (Thickness)obj.GetValue(MarginProperty);

        public static readonly DependencyProperty VerticalAlignmentProperty =
            DependencyProperty.RegisterAttached("VerticalAlignment", typeof(VerticalAlignment), typeof(RadioMenuItemProperties),
                new FrameworkPropertyMetadata(VerticalAlignment.Center, FrameworkPropertyMetadataOptions.Inherits));

        public static void SetVerticalAlignment(DependencyObject obj, VerticalAlignment arrowVerticalAlignment) => obj.SetValue(VerticalAlignmentProperty, arrowVerticalAlignment);
        public static VerticalAlignment GetVerticalAlignment(DependencyObject obj) => (VerticalAlignment)obj.GetValue(VerticalAlignmentProperty);
    }

    public class RadioMenuItem : MenuItem
    {
        static RadioMenuItem()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(RadioMenuItem), new FrameworkPropertyMetadata(typeof(RadioMenuItem)));
        }

        protected override void OnClick()
        {
            // only act on radio-select if the item is not already selected
            if (IsCheckable && IsChecked)
                return;

            // Reached only for unchecked or non-checkable items; base.OnClick toggles a checkable
            // item and raises Click, so a checked radio item cannot be unchecked by clicking it
            // again.
            base.OnClick();
        }
    }
}
