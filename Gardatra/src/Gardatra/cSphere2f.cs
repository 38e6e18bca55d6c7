/*
 * Declares a class with only an empty constructor.
 */
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

namespace Gardatra
{
	class cSphere2f
	{
		public cSphere2f ()
		{
		}
	}
}
