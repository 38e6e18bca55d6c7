/*
 * Declares a mesh class with only an empty constructor.
 */
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

namespace Gardatra
{
	class cMultiMesh
	{
		public cMultiMesh ()
		{
		}
	
	}
}
