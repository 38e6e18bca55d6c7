/*
 * Exposes uxtheme.dll checks for visual styles and desktop composition as properties that return
 * false if the native call throws, for example when the library or entry point cannot be loaded.
 * The composition check and the attribute setter first consult WinVersion.IsVistaOrNewer, so older
 * systems never reach those imports.
 */
using System;
using System.Runtime.InteropServices;

namespace Ellevo.Windows.Native;

public static class UxTheme
{
    #region P/Invoke UxTheme.dll

    [DllImport("uxtheme.dll", EntryPoint = "IsThemeActive")]
    private static extern int _isThemeActive();

    [DllImport("uxtheme.dll", EntryPoint = "IsAppThemed")]
    private static extern int _isAppThemed();

    [DllImport("uxtheme.dll", EntryPoint = "IsCompositionActive")]
    private static extern bool _isCompositionActive();

    /// <summary>
    /// PreserveSig false turns a failing HRESULT into an exception, and the public wrapper does not
    /// catch it, unlike the query properties.
    /// </summary>
    [DllImport("uxtheme.dll", EntryPoint = "SetWindowThemeAttribute", PreserveSig = false)]
    private static extern void _SetWindowThemeAttribute([In] IntPtr hWnd, [In] WTA eAttribute, [In] ref WTA_OPTIONS pvAttribute, [In] uint cbAttribute);

    #endregion // P/Invoke UxTheme.dll

    public static bool IsThemeActive
    {
        get
        {
            try
            {
                // The native result is an integer BOOL, so any nonzero value, not only 1, counts
                // as true.
                return (_isThemeActive() != 0);
            }
            catch
            {
                return false;
            }
        }
    }

    public static bool IsAppThemed
    {
        get
        {
            try
            {
                return (_isAppThemed() != 0);
            }
            catch
            {
                return false;
            }
        }
    }

    public static bool IsCompositionActive
    {
        get
        {
            if (WinVersion.IsVistaOrNewer)
            {
                try
                {
                    return _isCompositionActive();
                }
                catch
                {
                    return false;
                }
            }

            return false;
        }
    }

    public static void SetWindowThemeAttribute(IntPtr hWnd, WTA eAttribute, ref WTA_OPTIONS pvAttribute, uint cbAttribute)
    {
        if (WinVersion.IsVistaOrNewer)
        {
            _SetWindowThemeAttribute(hWnd, eAttribute, ref pvAttribute, cbAttribute);
        }
    }
}
