namespace Ellevo.Windows.Native;

/// <summary>GetWindowLongPtr/SetWindowLongPtr indices (winuser.h).</summary>
public enum WindowLongParam
{
    GWL_WNDPROC = -4,
    GWL_HINSTANCE = -6,
    GWL_HWNDPARENT = -8,
    GWL_STYLE = -16,
    GWL_EXSTYLE = -20,
    GWL_USERDATA = -21,
    GWL_ID = -12,
}
