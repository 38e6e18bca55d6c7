/*
 * Tests for a power of two: value & -value keeps the lowest set bit, so 12 gives 4 and fails; 0
 * passes too.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
namespace Gardatra
{
	internal static class cBits
	{
		public static bool IsPow2(int value)
		{
			return (value & -value) == value;
		}
	}
}
