/*
 * ComboBox that looks up its own default style through an overridden style key. It adds a
 * SelectedItemTemplate dependency property, a DataTemplate with a null default, that styles or
 * callers can set.
 */
using System.Windows;
using System.Windows.Controls;

namespace Ellevo.Windows.Controls
{
    public class DiscreteCombo : System.Windows.Controls.ComboBox
    {
        public static DependencyProperty SelectedItemTemplateProperty = DependencyProperty.Register("SelectedItemTemplate", typeof(DataTemplate), typeof(DiscreteCombo));

        static DiscreteCombo()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(DiscreteCombo), new FrameworkPropertyMetadata(typeof(DiscreteCombo)));
        }

        public DataTemplate SelectedItemTemplate
        {
            get { return (DataTemplate) GetValue(SelectedItemTemplateProperty); }
            set { SetValue(SelectedItemTemplateProperty, value); }
        }
    }
}
