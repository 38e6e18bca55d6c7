using System.Windows;

namespace Ellevo.Presentation
{
    public static class BooleanVisibilityConverter
    {
        public static Visibility FromBool(bool value) => value ? Visibility.Visible : Visibility.Collapsed;
    }
}
