using System.Windows;
using Ellevo.Windows.Native;

namespace Ellevo.Windows.Controls
{
    public class PreviewNCHitTestEventArgs : HitTestEventArgs
    {
        public PreviewNCHitTestEventArgs(object source, Point screenCoordinate, HitTestValue hitTestResult)
            : base(WindowEx.PreviewNCHitTestEvent, source, screenCoordinate, hitTestResult)
        {
        }
    }
}
