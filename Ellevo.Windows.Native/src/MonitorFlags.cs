namespace Ellevo.Windows.Native;

/// <summary>MonitorFromWindow/Rect/Point flags (winuser.h).</summary>
public enum MonitorFlags : uint
{
    MONITOR_DEFAULTTONULL = 0,
    MONITOR_DEFAULTTOPRIMARY = 1,
    MONITOR_DEFAULTTONEAREST = 2,
}
