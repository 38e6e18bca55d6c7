using System;

namespace Ellevo.Windows.Native;

/// <summary>Menu item flags (winuser.h).</summary>
[Flags]
public enum MF : uint
{
    ENABLED = 0x0000,
    BYCOMMAND = 0x0000,
    GRAYED = 0x0001,
    DISABLED = 0x0002,
    BYPOSITION = 0x0400,
}
