using System.Runtime.InteropServices;

namespace Ellevo.Windows.Native;

/// <summary>WTA_OPTIONS (uxtheme.h).</summary>
[StructLayout(LayoutKind.Sequential)]
public struct WTA_OPTIONS
{
    public uint dwFlags;
    public uint dwMask;

    public WTA_OPTIONS(uint flags, uint mask)
    {
        dwFlags = flags;
        dwMask = mask;
    }
}
