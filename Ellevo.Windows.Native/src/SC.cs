namespace Ellevo.Windows.Native;

/// <summary>WM_SYSCOMMAND commands (winuser.h).</summary>
public enum SC
{
    SIZE = 0xF000,
    MOVE = 0xF010,
    MINIMIZE = 0xF020,
    MAXIMIZE = 0xF030,
    CLOSE = 0xF060,
    KEYMENU = 0xF100,
    RESTORE = 0xF120,
}
