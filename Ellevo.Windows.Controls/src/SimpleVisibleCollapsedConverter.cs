using System.Windows;

namespace Ellevo.Windows.Controls
{
    public static class SimpleVisibleCollapsedConverter
    {
        /// <returns>Visible when <paramref name="visible"/> differs from <paramref name="invert"/>, else Collapsed.</returns>
        public static Visibility Convert(bool visible, bool invert = false)
            => visible != invert ? Visibility.Visible : Visibility.Collapsed;
    }
}
