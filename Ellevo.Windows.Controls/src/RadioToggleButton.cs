/*
 * A toggle button that, like a radio button, turns on with a click but not off. While
 * IsTogglingEnabled is false, clicks change nothing. A virtual hook lets subclasses react when
 * that flag changes.
 */
using System.Windows;
using System.Windows.Controls.Primitives;

namespace Ellevo.Windows.Controls
{
    public class RadioToggleButton : ToggleButton
    {
        public static DependencyProperty IsTogglingEnabledProperty =
            DependencyProperty.Register("IsTogglingEnabled", typeof(bool),
                                        typeof(RadioToggleButton),
                                        new FrameworkPropertyMetadata(true,
                                                                      IsTogglingEnabledPropertyChangedCallback));

        public bool IsTogglingEnabled
        {
            get => (bool) GetValue(IsTogglingEnabledProperty);
            set => SetValue(IsTogglingEnabledProperty, value);
        }

        protected override void OnToggle()
        {
            if (IsTogglingEnabled)
            {
                // Only an unchecked (false or null) button passes to the base toggle; a checked
                // one stays checked, and IsChecked set in code is unaffected.
                if (!IsChecked.GetValueOrDefault())
                {
                    base.OnToggle();
                }
            }
        }

        /// <summary>
        /// Hook for subclasses; the callback below calls it only when the value actually changes.
        /// </summary>
        protected virtual void OnIsTogglingEnabledChanged(bool newValue) {}

        private static void IsTogglingEnabledPropertyChangedCallback(DependencyObject d,
                                                                     DependencyPropertyChangedEventArgs e)
        {
            var newValue = (bool) e.NewValue;

            // Guards against calls where old and new values are equal, so the hook sees only real
            // transitions.
            if (newValue != (bool) e.OldValue)
            {
                var button = (RadioToggleButton) d;
                button.OnIsTogglingEnabledChanged(newValue);
            }
        }
    }
}
