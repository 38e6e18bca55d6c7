namespace Ellevo.Windows.Controls
{
    /// <summary>How Windows draws window frames.</summary>
    public enum ThemeRenderingState
    {
        /// <summary>No visual styles.</summary>
        Classic,
        /// <summary>Visual styles without desktop composition.</summary>
        Themed,
        /// <summary>Visual styles drawn by the desktop window manager.</summary>
        Composited,
    }
}
