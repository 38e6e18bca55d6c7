/*
 * Decodes window-message parameters: packed 16-bit coordinate pairs in lParam, and the mouse
 * button a message refers to. Coordinates can optionally be scaled to logical units through
 * PixelConverter.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Ellevo.Windows.Native;

namespace Ellevo.Windows.Controls
{
    public static class WMHelpers
    {
        /// <summary>
        ///     Gets the <see cref="Point" /> that is encoded in <paramref name="lParam"/>.
        /// </summary>
        public static Point PointFromLParam(this IntPtr lParam, bool convertToLogical = false)
        {
            // Only the low 32 bits carry the packed pair, so the upper half of a 64-bit lParam is
            // discarded.
            uint unsigned = (uint) (lParam.ToInt64() & 0xFFFFFFFF);
            if (unsigned >= 0)
            {
                // These conversions from unsigned value to short are deliberate
                short x = (short)(unsigned & 0xFFFF);
                // The low word is X and the high word is Y, each read as signed, so 0xFFFF yields
                // -1; this is how positions left of or above the primary monitor arrive.
                short y = (short)(unsigned >> 16 & 0xFFFF);
                
                if (convertToLogical)
                    return PixelConverter.ToLogical(new Point(x, y));
                return new Point(x, y);
            }
            return new Point(-1, -1);
        }
        
        /// <summary>
        ///     Gets the <see cref="Size" /> (width and height/x and y) that is encoded in <paramref name="lParam"/>.
        /// </summary>
        public static Size SizeFromLParam(this IntPtr lParam, bool convertToLogical = false)
        {
            uint lParama = (uint) lParam.ToInt32();
            if (lParama >= 0)
            {
                // Width sits in the low word and height in the high word; e.g. 0x00C80190 gives
                // width 400 and height 200.
                short width = (short) (lParama & 0xFFFF);
                short height = (short) (lParama >> 16 & 0xFFFF);

                if (convertToLogical)
                    return PixelConverter.ToLogical(new Size(width, height));
                return new Size(width, height);
            }
            return new Size();
        }
        
        public static MouseButton GetMouseButton(int msg, IntPtr wParam)
        {
            switch (msg)
            {
                case (int) WM.RBUTTONDOWN:
                case (int) WM.RBUTTONUP:
                case (int) WM.RBUTTONDBLCLK:
                case (int) WM.NCRBUTTONDOWN:
                case (int) WM.NCRBUTTONUP:
                case (int) WM.NCRBUTTONDBLCLK:
                    return MouseButton.Right;
                case (int) WM.MBUTTONDOWN:
                case (int) WM.MBUTTONUP:
                case (int) WM.MBUTTONDBLCLK:
                case (int) WM.NCMBUTTONDOWN:
                case (int) WM.NCMBUTTONUP:
                case (int) WM.NCMBUTTONDBLCLK:
                    return MouseButton.Middle;
                case (int) WM.XBUTTONDOWN:
                case (int) WM.XBUTTONUP:
                case (int) WM.XBUTTONDBLCLK:
                case (int) WM.NCXBUTTONDOWN:
                case (int) WM.NCXBUTTONUP:
                case (int) WM.NCXBUTTONDBLCLK:
                    // XBUTTON messages carry the button number in the high word of wParam, e.g.
                    // 0x00020000 >> 16 = 2 gives XButton2; any other number gives XButton1.
                    int button = wParam.ToInt32() >> 16;
                    if (button == 2)
                        return MouseButton.XButton2;
                    return MouseButton.XButton1;
                // Left-button messages and any message not listed here map to Left.
                default:
                    return MouseButton.Left;
            }
        }
    }
}
