/*
 * Declares a class with no state and an empty public constructor.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

namespace Gardatra
{
	class cQuatf
	{
		public cQuatf ()
		{
		}
	}
}
