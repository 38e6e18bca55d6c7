using Ellevo.Windows.Native;
using Xunit;

namespace Storm.Tests.EllevoWindowsNative
{
    public class NativeHitTestValueHelpersTests
    {
        // a 100 x 100 window with a 5 pixel resize frame whose corners reach 15 pixels along each edge
        private static HitTestValue At(int x, int y)
            => NativeHitTestValueHelpers.GetBorderFromPoint(x, y, 5, 5, 5, 5, 100, 100, 15);

        [Fact]
        public void PointsInTheFrameFindTheirEdgeOrCorner()
        {
            Assert.Equal(HitTestValue.HTNOWHERE, At(50, 50));
            Assert.Equal(HitTestValue.HTLEFT, At(2, 50));
            Assert.Equal(HitTestValue.HTTOP, At(50, 2));
            Assert.Equal(HitTestValue.HTRIGHT, At(95, 50));
            Assert.Equal(HitTestValue.HTBOTTOM, At(50, 99));
            Assert.Equal(HitTestValue.HTTOPLEFT, At(2, 10));
            Assert.Equal(HitTestValue.HTTOPLEFT, At(10, 2));
            Assert.Equal(HitTestValue.HTTOPRIGHT, At(90, 2));
            Assert.Equal(HitTestValue.HTBOTTOMLEFT, At(2, 90));
            Assert.Equal(HitTestValue.HTBOTTOMRIGHT, At(98, 98));
        }

        [Fact]
        public void DisabledResizeTurnsBordersIntoPlainBorderOrTheEdgeThatStillResizes()
        {
            Assert.Equal(HitTestValue.HTBORDER, HitTestValue.HTTOP.FilterResizableBorder(true, false));
            Assert.Equal(HitTestValue.HTLEFT, HitTestValue.HTTOPLEFT.FilterResizableBorder(true, false));
            Assert.Equal(HitTestValue.HTRIGHT, HitTestValue.HTBOTTOMRIGHT.FilterResizableBorder(true, false));
            Assert.Equal(HitTestValue.HTBORDER, HitTestValue.HTLEFT.FilterResizableBorder(false, true));
            Assert.Equal(HitTestValue.HTBOTTOM, HitTestValue.HTBOTTOMRIGHT.FilterResizableBorder(false, true));
            Assert.Equal(HitTestValue.HTBORDER, HitTestValue.HTTOPRIGHT.FilterResizableBorder(true, true));
            Assert.Equal(HitTestValue.HTTOPRIGHT, HitTestValue.HTTOPRIGHT.FilterResizableBorder(false, false));
            Assert.Equal(HitTestValue.Caption, HitTestValue.Caption.FilterResizableBorder(true, true));
        }
    }
}
