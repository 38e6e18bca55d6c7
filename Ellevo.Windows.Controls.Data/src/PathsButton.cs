using System.Windows;
using System.Windows.Controls;

namespace Ellevo.Windows.Controls.Data
{
    /// <summary>The button of a <see cref="PathControl"/>'s template (PART_PathsButton) shown when the path does not fit.</summary>
    public class PathsButton : Button
    {
        static PathsButton()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(PathsButton), new FrameworkPropertyMetadata(typeof(Button)));
        }
    }
}
