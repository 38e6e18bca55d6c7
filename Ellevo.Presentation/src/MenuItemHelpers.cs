/*
 * Menu item helpers. TryGetIcon wraps a Geometry in a Path whose Fill binds to the path's own
 * inherited TextElement.Foreground, so the icon follows the text colour; other content is returned
 * unchanged and null stays null. GetItemByTag scans only the Items of type TItem and uses
 * object.Equals, so a null tag matches the first such item with a null Tag, and no match gives
 * null.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Ellevo.Presentation
{
    public static class MenuItemHelpers
    {
        public static object TryGetIcon(object content)
        {
            if (content == null)
                return null;

            // Wraps the geometry in a path filled with the text foreground
            if (content is Geometry pathGeom)
            {
                var path = new Path { Data = pathGeom };

                path.SetBinding(
                    Shape.FillProperty,
                    new Binding
                    {
                        Path = new PropertyPath(TextElement.ForegroundProperty),
                        Source = path,
                        Mode = BindingMode.OneWay
                    });

                return path;
            }

            return content;
        }

        public static TItem GetItemByTag<TItem>(this ItemsControl itemsControl, object tag)
            where TItem : FrameworkElement
            => itemsControl.Items.OfType<TItem>().FirstOrDefault(x => object.Equals(tag, x.Tag));
    }
}
