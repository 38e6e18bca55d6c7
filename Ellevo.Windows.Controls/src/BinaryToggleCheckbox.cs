/*
 * A checkbox whose click always toggles between checked and unchecked; an indeterminate (null)
 * value becomes checked.
 */
using System.Windows.Controls;

namespace Ellevo.Windows.Controls
{
    public class BinaryToggleCheckbox : CheckBox
    {
        protected override void OnToggle()
        {
            var currentValue = IsChecked == true;
            IsChecked = !currentValue;
        }
    }
}
