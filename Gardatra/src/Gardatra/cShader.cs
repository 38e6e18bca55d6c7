/*
 * Declares a class with only an empty constructor.
 */
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

namespace Gardatra
{
	class cShader
	{
		public cShader ()
		{
		}
	}
}
