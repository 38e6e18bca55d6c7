using System.Windows;
using Ellevo.Windows.Native;

namespace Ellevo.Windows.Controls
{
    /// <summary>The Windows theme or desktop composition of a <see cref="WindowEx"/> changed.</summary>
    public class ThemeChangedEventArgs : RoutedEventArgs
    {
        public ThemeChangedEventArgs(object source)
            : base(WindowEx.ThemeChangedEvent, source)
        {
            IsCompositionEnabled = Dwm.IsCompositionEnabled;
            ThemeRenderingState = GetThemeRenderingState(UxTheme.IsAppThemed, UxTheme.IsCompositionActive);
        }

        public bool IsCompositionEnabled { get; }

        public ThemeRenderingState ThemeRenderingState { get; }

        public static ThemeRenderingState GetThemeRenderingState(bool isAppThemed, bool isCompositionActive)
        {
            if (!isAppThemed)
                return ThemeRenderingState.Classic;
            return isCompositionActive ? ThemeRenderingState.Composited : ThemeRenderingState.Themed;
        }
    }
}
