using System.Runtime.InteropServices;

namespace Ellevo.Windows.Native;

/// <summary>Injects input through SendInput (user32.dll).</summary>
public static class InputSimulation
{
    private const uint INPUT_MOUSE = 0;

    /// <summary>INPUT holding its largest member, MOUSEINPUT.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct INPUT
    {
        public uint type;
        public MOUSEINPUT mi;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint nInputs, [In] INPUT[] pInputs, int cbSize);

    public static bool SimulateMouse(MOUSEINPUT mouseInput)
    {
        var inputs = new[] { new INPUT { type = INPUT_MOUSE, mi = mouseInput } };
        return SendInput(1, inputs, Marshal.SizeOf(typeof(INPUT))) == 1;
    }
}
