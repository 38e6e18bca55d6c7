/*
 * Drawing visual whose edges render aliased, without anti-aliasing smoothing.
 */
using System.Windows;
using System.Windows.Media;

namespace Ellevo.Windows.Controls
{
    public class AliasedDrawingVisual : DrawingVisual
    {
        public AliasedDrawingVisual()
        {
            VisualEdgeMode = EdgeMode.Aliased;
        }
    }
}
