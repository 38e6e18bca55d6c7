/*
 * Defines a framework element with a Foreground brush that reuses TextElement's foreground
 * dependency property instead of a separate one. It is registered with the Inherits and
 * AffectsRender options, so the brush can come from an ancestor and a change redraws the element.
 * Subclasses react to changes by overriding OnForegroundChanged.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

using Ellevo.Presentation;

using PropertyHelper = Ellevo.Presentation.PropertyHelper<Ellevo.Windows.Controls.ElementWithForeground>;

namespace Ellevo.Windows.Controls
{
    public class ElementWithForeground : FrameworkElement
    {
        public static readonly DependencyProperty ForegroundProperty;

        static ElementWithForeground()
        {
            // The registration passes SystemColors.ControlTextBrush as the default. The static
            // callback casts the sender and forwards to the instance hook, so every change reaches
            // OnForegroundChanged.
            default(PropertyHelper).AddOwner<SolidColorBrush>(ref ForegroundProperty, TextElement.ForegroundProperty, SystemColors.ControlTextBrush, FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.Inherits, OnForegroundPropertyChanged);
        }

        private static void OnForegroundPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            ((ElementWithForeground)obj).OnForegroundChanged(args);
        }

        protected virtual void OnForegroundChanged(DependencyPropertyChangedEventArgs args)
        {
        }

        [Bindable(true), Category("Appearance")]
        public Brush Foreground
        {
            get { return (Brush)GetValue(ForegroundProperty); }
            set { SetValue(ForegroundProperty, value); }
        }
    }
}
