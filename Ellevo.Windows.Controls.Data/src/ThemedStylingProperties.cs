/*
 * Defines an inheritable attached brush property for secondary text. An element without its own
 * value takes the nearest ancestor's value, or the theme's dim foreground brush when no ancestor
 * sets one.
 */
using Ellevo.Theming;
using System.Windows;
using System.Windows.Media;

namespace Ellevo.Windows.Controls.Data
{
    public static class ThemedStylingProperties
    {
        /// <summary>
        /// The default is the brush object obtained from the theme when this class is initialized,
        /// and that same object is reused afterwards.
        /// </summary>
        public static readonly DependencyProperty SubTextForegroundProperty =
            DependencyProperty.RegisterAttached("SubTextForeground", typeof(Brush), typeof(ThemedStylingProperties),
                new FrameworkPropertyMetadata(Theme.DimForeground.Brush, FrameworkPropertyMetadataOptions.Inherits));

        public static void SetSubTextForeground(DependencyObject obj, Brush color)
        {
            obj.SetValue(SubTextForegroundProperty, color);
        }

        public static Brush GetSubTextForeground(DependencyObject obj)
        {
            return (Brush)obj.GetValue(SubTextForegroundProperty);
        }
    }
}
