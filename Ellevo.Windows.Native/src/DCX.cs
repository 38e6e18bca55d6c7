using System;

namespace Ellevo.Windows.Native;

/// <summary>GetDCEx flags (winuser.h).</summary>
[Flags]
public enum DCX : uint
{
    WINDOW = 0x00000001,
    CACHE = 0x00000002,
    CLIPCHILDREN = 0x00000008,
    CLIPSIBLINGS = 0x00000010,
    PARENTCLIP = 0x00000020,
    EXCLUDERGN = 0x00000040,
    INTERSECTRGN = 0x00000080,
    LOCKWINDOWUPDATE = 0x00000400,
}
