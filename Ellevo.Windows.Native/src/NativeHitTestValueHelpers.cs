namespace Ellevo.Windows.Native;

public static class NativeHitTestValueHelpers
{
    /// <summary>
    /// The resize border for each combination of the edges a point lies in,
    /// indexed by left = 1, top = 2, right = 4, bottom = 8. Opposite edges at once
    /// (a frame wider than the window) resolve to the left and top ones.
    /// </summary>
    public static readonly HitTestValue[] BorderMapping =
    {
        HitTestValue.HTNOWHERE,       // none
        HitTestValue.HTLEFT,          // left
        HitTestValue.HTTOP,           // top
        HitTestValue.HTTOPLEFT,       // left top
        HitTestValue.HTRIGHT,         // right
        HitTestValue.HTLEFT,          // left right
        HitTestValue.HTTOPRIGHT,      // top right
        HitTestValue.HTTOPLEFT,       // left top right
        HitTestValue.HTBOTTOM,        // bottom
        HitTestValue.HTBOTTOMLEFT,    // left bottom
        HitTestValue.HTTOP,           // top bottom
        HitTestValue.HTTOPLEFT,       // left top bottom
        HitTestValue.HTBOTTOMRIGHT,   // right bottom
        HitTestValue.HTBOTTOMLEFT,    // left right bottom
        HitTestValue.HTTOPRIGHT,      // top right bottom
        HitTestValue.HTTOPLEFT,       // all
    };

    /// <summary>Whether the value is one of the eight resize borders.</summary>
    public static bool IsBorder(HitTestValue value)
        => value >= HitTestValue.HTLEFT && value <= HitTestValue.HTBOTTOMRIGHT;

    /// <summary>
    /// The resize border under a point (x, y) of a width x height area whose frame is
    /// left/top/right/bottom pixels wide; a point in a frame within cornerSize of an
    /// end takes that corner. HTNOWHERE when the point is inside the frame.
    /// </summary>
    public static HitTestValue GetBorderFromPoint(int x, int y,
        int left, int top, int right, int bottom, int width, int height, int cornerSize)
    {
        bool includesLeft = x < left;
        bool includesTop = y < top;
        bool includesRight = x >= width - right;
        bool includesBottom = y >= height - bottom;

        if (includesLeft || includesRight)
        {
            includesTop = y < cornerSize;
            includesBottom = y >= height - cornerSize;
        }
        else if (includesTop || includesBottom)
        {
            includesLeft = x < cornerSize;
            includesRight = x >= width - cornerSize;
        }

        return BorderMapping[
            (includesLeft ? 1 : 0) |
            (includesTop ? 1 : 0) << 1 |
            (includesRight ? 1 : 0) << 2 |
            (includesBottom ? 1 : 0) << 3];
    }

    /// <summary>
    /// Turns the borders that would resize in a disabled direction into HTBORDER,
    /// and corners into the edge that still resizes.
    /// </summary>
    public static HitTestValue FilterResizableBorder(this HitTestValue value,
        bool isVerticalResizeDisabled, bool isHorizontalResizeDisabled)
    {
        if (!IsBorder(value) || (!isVerticalResizeDisabled && !isHorizontalResizeDisabled))
            return value;
        if (isVerticalResizeDisabled && isHorizontalResizeDisabled)
            return HitTestValue.HTBORDER;

        switch (value)
        {
            case HitTestValue.HTTOP:
            case HitTestValue.HTBOTTOM:
                return isVerticalResizeDisabled ? HitTestValue.HTBORDER : value;
            case HitTestValue.HTLEFT:
            case HitTestValue.HTRIGHT:
                return isHorizontalResizeDisabled ? HitTestValue.HTBORDER : value;
            case HitTestValue.HTTOPLEFT:
                return isVerticalResizeDisabled ? HitTestValue.HTLEFT : HitTestValue.HTTOP;
            case HitTestValue.HTTOPRIGHT:
                return isVerticalResizeDisabled ? HitTestValue.HTRIGHT : HitTestValue.HTTOP;
            case HitTestValue.HTBOTTOMLEFT:
                return isVerticalResizeDisabled ? HitTestValue.HTLEFT : HitTestValue.HTBOTTOM;
            default: // HTBOTTOMRIGHT
                return isVerticalResizeDisabled ? HitTestValue.HTRIGHT : HitTestValue.HTBOTTOM;
        }
    }
}
