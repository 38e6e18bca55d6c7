namespace Ellevo.Windows.Native;

/// <summary>Lets the DWM draw the shadow of a window without a standard frame.</summary>
public static class DwmHelpers
{
    public static bool TryExtendFrameIntoClientArea(nint hWnd)
    {
        var margins = new MARGINS(1, 1, 1, 1);
        return Dwm.ExtendFrameIntoClientArea(hWnd, ref margins) == 0;
    }

    public static bool TryRemoveFrameFromClientArea(nint hWnd)
    {
        var margins = new MARGINS(0, 0, 0, 0);
        return Dwm.ExtendFrameIntoClientArea(hWnd, ref margins) == 0;
    }

    public static bool SetDropShadow(nint hWnd)
    {
        if (!Dwm.IsCompositionEnabled)
            return false;
        int renderingPolicy = (int)Dwm.DwmNCRP.ENABLED;
        Dwm.SetWindowAttribute(hWnd, Dwm.WA.NCRENDERING_POLICY, ref renderingPolicy, sizeof(int));
        return TryExtendFrameIntoClientArea(hWnd);
    }
}
