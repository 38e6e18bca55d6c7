namespace Ellevo.Windows.Native;

/// <summary>WINDOWTHEMEATTRIBUTETYPE (uxtheme.h).</summary>
public enum WTA
{
    NONCLIENT = 1,
}
