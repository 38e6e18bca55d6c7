using System;

namespace Ellevo.Windows.Native;

public static class RECTHelpers
{
    public static int AbsWidth(RECT rect) => Math.Abs(rect.Right - rect.Left);

    public static int AbsHeight(RECT rect) => Math.Abs(rect.Bottom - rect.Top);
}
