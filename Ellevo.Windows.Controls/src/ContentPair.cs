/*
 * Holds two untyped values, First and Second, as dependency properties on a framework content
 * element, so either can be bound or styled. Second is the XAML content property, so markup placed
 * inside the element sets Second, while First is set as an attribute or property element.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Markup;

namespace Ellevo.Windows.Controls
{
    [ContentProperty("Second"), DefaultProperty("Second")]
    public class ContentPair : FrameworkContentElement
    {
        public static DependencyProperty FirstProperty;
        public static DependencyProperty SecondProperty;

        static ContentPair()
        {
            FirstProperty = DependencyProperty.Register("First", typeof (object), typeof (ContentPair));
            SecondProperty = DependencyProperty.Register("Second", typeof (object), typeof (ContentPair));
        }

        public object First
        {
            get { return GetValue(FirstProperty); }
            set { SetValue(FirstProperty, value); }
        }

        public object Second
        {
            get { return GetValue(SecondProperty); }
            set { SetValue(SecondProperty, value); }
        }
    }
}
