using System.Windows;

namespace Ellevo.Windows.Controls
{
    /// <summary>Shows the dialog in place of <see cref="Window.ShowDialog"/>.</summary>
    public delegate bool? ShowDialogOverrideCallback(Window dialog);
}
