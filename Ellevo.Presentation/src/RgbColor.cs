/*
 * Packs and unpacks 32-bit ARGB integers as WPF Color values and range-checks separate channel
 * values. HsbColor and HslColor build on its FromArgb and VerifyValues.
 */
namespace Ellevo.Presentation {
	using System;
	using System.Windows.Media;

	public static class RgbColor {
        internal const int RgbMax = 255;
        /// <summary>
        /// Alpha is bits 24-31, red 16-23, green 8-15 and blue 0-7. Each channel is shifted down
        /// and masked to one byte.
        /// </summary>
        internal const int AOffset = 24;
        internal const int ROffset = 16;
        internal const int GOffset = 8;
		internal const int BOffset = 0;
		internal const int ByteMask = 255;

		public static Color FromArgb(uint argb) {
			// 0x80FF0000 unpacks to alpha 128, red 255, green 0 and blue 0.
			return Color.FromArgb((byte)((argb >> AOffset) & ByteMask),
				(byte)((argb >> ROffset) & ByteMask),
				(byte)((argb >> GOffset) & ByteMask),
				(byte)(argb & 0xFF));
		}

		/// <summary>
		/// Builds a fully opaque (Alpha = 255) Color from
		/// an RGB value (Alpha is ignored.)
		/// </summary>
		public static Color FromRgb(uint rgb) {
			// The top byte of rgb is never read, so the result is opaque whatever it holds.
			return Color.FromRgb((byte)((rgb >> ROffset) & ByteMask),
				(byte)((rgb >> GOffset) & ByteMask),
				(byte)(rgb & 0xFF));
		}

		/// <summary>
		/// Converts a specified Color to its 32-bit, ARGB equivalent.
		/// </summary>
		public static uint ToArgb(Color c) {
			// Does the reverse of FromArgb(uint), so FromArgb(ToArgb(c)) gives back the same
			// channel values.
			return ((uint)c.A << AOffset) |
				((uint)c.R << ROffset) |
				((uint)c.G << GOffset) |
				(uint)c.B;
		}

		/// <summary>
		/// Checks alpha, red, green and blue in that order, each from 0 to 255 inclusive. The
		/// exception names the first channel out of range.
		/// </summary>
		internal static void VerifyValues(int alpha, int red, int green, int blue) {
			if(alpha < 0 || alpha > RgbMax) {
				throw new ArgumentOutOfRangeException("alpha");
			}
			if(red < 0 || red > RgbMax) {
				throw new ArgumentOutOfRangeException("red");
			}
			if(green < 0 || green > RgbMax) {
				throw new ArgumentOutOfRangeException("green");
			}
			if(blue < 0 || blue > RgbMax) {
				throw new ArgumentOutOfRangeException("blue");
			}
		}
    }
}
