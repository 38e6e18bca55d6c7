/*
 * Immutable holder for a menu, an arbitrary tag object and a brush. All three are set once in the
 * constructor and exposed through get-only properties.
 */
#region Using Directives

using System.Windows.Controls.Primitives;
using System.Windows.Media;

#endregion

namespace Ellevo.Windows.Controls
{
    public class ChangeColorCommandParam
    {
        public ChangeColorCommandParam(MenuBase owner, object tag, Brush color)
        {
            this.Owner = owner;
            this.Tag = tag;
            this.Color = color;
        }

        public MenuBase Owner { get; }
        public object Tag { get; }
        public Brush Color { get; }
    }
}
