/*
 * A context menu that colours the border edge facing its placement target with the target's
 * Background, so the menu appears joined to the element that opens it. Callbacks registered in the
 * static constructor send changes of Placement or PlacementTarget on this type into
 * UpdateBorderColorBindings. That method binds one edge brush and clears the other, or clears
 * both.
 */
namespace Ellevo.Windows.Controls
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Data;
    using System.Windows.Media;
    using Ellevo.Presentation;

    public class DropDownMenu : ContextMenu
    {
        public static readonly DependencyProperty TopBorderBrushProperty;
        public static readonly DependencyProperty BottomBorderBrushProperty;

        static DropDownMenu()
        {
            // Makes the theme look up a style keyed by DropDownMenu instead of the ContextMenu
            // one.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(DropDownMenu), new FrameworkPropertyMetadata(typeof(DropDownMenu)));

            TopBorderBrushProperty =
                DependencyProperty.Register("TopBorderBrush", typeof(Brush), typeof(DropDownMenu),
                                            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));
            BottomBorderBrushProperty =
                DependencyProperty.Register("BottomBorderBrush", typeof(Brush), typeof(DropDownMenu),
                                            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

            // Attaches change callbacks to the inherited Placement and PlacementTarget properties
            // for this type only; each callback calls the matching virtual On…Changed method.
            OverridePropertyHelpers.OverrideMetadata(PlacementProperty, typeof(DropDownMenu), PlacementPropertyChangedCallback);
            OverridePropertyHelpers.OverrideMetadata(PlacementTargetProperty, typeof(DropDownMenu), PlacementTargetPropertyChangedCallback);
        }

        public Brush TopBorderBrush
        {
            get { return (Brush)GetValue(TopBorderBrushProperty); }
            set { SetValue(TopBorderBrushProperty, value); }
        }

        public Brush BottomBorderBrush
        {
            get { return (Brush)GetValue(BottomBorderBrushProperty); }
            set { SetValue(BottomBorderBrushProperty, value); }
        }

        /// <summary>
        /// Placement Top puts the menu above the target, so its bottom edge touches the target and
        /// BottomBorderBrush follows the target's background. Bottom does the reverse with
        /// TopBorderBrush. Any other placement, or a null target, clears both bindings.
        /// </summary>
        protected void UpdateBorderColorBindings(UIElement target, PlacementMode placement)
        {
            if (target != null)
            {
                if (placement == PlacementMode.Top)
                {
                    BindingOperations.ClearBinding(this, TopBorderBrushProperty);
                    // Panel.BackgroundProperty is the property that Control.Background shares by
                    // AddOwner, so a control target such as DropDownButton resolves it as well as
                    // a Panel.
                    SetBinding(BottomBorderBrushProperty, new Binding { Source = target, Path = new PropertyPath(Panel.BackgroundProperty), Mode = BindingMode.OneWay });
                    return;
                }

                if (placement == PlacementMode.Bottom)
                {
                    SetBinding(TopBorderBrushProperty, new Binding { Source = target, Path = new PropertyPath(Panel.BackgroundProperty), Mode = BindingMode.OneWay });
                    BindingOperations.ClearBinding(this, BottomBorderBrushProperty);
                    return;
                }
            }

            // Reached for a null target and for placements other than Top and Bottom.
            BindingOperations.ClearBinding(this, TopBorderBrushProperty);
            BindingOperations.ClearBinding(this, BottomBorderBrushProperty);
        }

        protected virtual void OnPlacementTargetChanged(UIElement oldValue, UIElement newValue)
        {
            // Each change handler passes the current value of the other property, so both
            // properties always decide the bindings together.
            UpdateBorderColorBindings(newValue, Placement);
        }

        protected virtual void OnPlacementChanged(PlacementMode oldValue, PlacementMode newValue)
        {
            UpdateBorderColorBindings(PlacementTarget, newValue);
        }

        #region Bindings

        private static void PlacementPropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var oldValue = (PlacementMode) e.OldValue;
            var newValue = (PlacementMode) e.NewValue;
            // Calls OnPlacementChanged only when the mode really differs.
            if (oldValue != newValue)
            {
                ((DropDownMenu) d).OnPlacementChanged(oldValue, newValue);
            }
        }

        private static void PlacementTargetPropertyChangedCallback(DependencyObject d,
                                                                   DependencyPropertyChangedEventArgs e)
        {
            ((DropDownMenu) d).OnPlacementTargetChanged((UIElement)e.OldValue, (UIElement)e.NewValue);

        }
        #endregion // Bindings
    }
}
