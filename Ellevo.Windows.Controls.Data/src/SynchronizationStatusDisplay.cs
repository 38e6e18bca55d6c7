using System.Windows;
using System.Windows.Controls;
using Ellevo.Data;

namespace Ellevo.Windows.Controls.Data
{
    /// <summary>
    /// Shows the status and error message of a <see cref="WithSynchronizationStatus"/>: the one set as
    /// <see cref="StatusSource"/>, else the data context when that is one.
    /// </summary>
    public class SynchronizationStatusDisplay : Control
    {
        public static readonly DependencyProperty StatusSourceProperty =
            DependencyProperty.Register(nameof(StatusSource), typeof(WithSynchronizationStatus), typeof(SynchronizationStatusDisplay), new FrameworkPropertyMetadata(null));

        static SynchronizationStatusDisplay()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(SynchronizationStatusDisplay), new FrameworkPropertyMetadata(typeof(SynchronizationStatusDisplay)));
        }

        public SynchronizationStatusDisplay()
        {
            DataContextChanged += (s, e) =>
            {
                if (ReadLocalValue(StatusSourceProperty) == DependencyProperty.UnsetValue)
                    SetCurrentValue(StatusSourceProperty, e.NewValue as WithSynchronizationStatus);
            };
        }

        public WithSynchronizationStatus StatusSource
        {
            get => (WithSynchronizationStatus)GetValue(StatusSourceProperty);
            set => SetValue(StatusSourceProperty, value);
        }
    }
}
