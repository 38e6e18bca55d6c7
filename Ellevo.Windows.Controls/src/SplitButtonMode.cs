namespace Ellevo.Windows.Controls
{
    public enum SplitButtonMode
    {
        /// <summary>A button with a separate part that opens the menu.</summary>
        Split,
        /// <summary>A plain button.</summary>
        Button,
        /// <summary>The whole button opens the menu.</summary>
        Dropdown,
    }
}
