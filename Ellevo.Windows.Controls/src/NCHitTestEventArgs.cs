using System.Windows;
using Ellevo.Windows.Native;

namespace Ellevo.Windows.Controls
{
    public class NCHitTestEventArgs : HitTestEventArgs
    {
        public NCHitTestEventArgs(object source, Point screenCoordinate, HitTestValue hitTestResult)
            : base(WindowEx.NCHitTestEvent, source, screenCoordinate, hitTestResult)
        {
        }
    }
}
