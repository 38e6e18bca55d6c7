/*
 * Builds a mouse-move input from a point, relative unless absolute is requested, truncating its
 * coordinates to integers, and passes it to the native input simulation.
 */
using System.Windows;
using Ellevo.Windows.Native;

namespace Ellevo.Windows.Controls
{
    public static class InputSimulation
    {
        public static void SimulateMouseMove(Point point, bool absolute = false)
        {
            var minput = new MOUSEINPUT();
            minput.dx = (int) point.X;
            minput.dy = (int) point.Y;
            minput.dwFlags = MOUSEEVENTF.MOUSEEVENTF_MOVE | (absolute ? MOUSEEVENTF.MOUSEEVENTF_ABSOLUTE : 0);
            Native.InputSimulation.SimulateMouse(minput);
        }
    }
}
