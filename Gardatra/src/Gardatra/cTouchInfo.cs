/*
 * Describes one touch by id, position, movement delta and start tick; an id of zero means not
 * pressed.
 */
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

namespace Gardatra
{
	struct cTouchInfo
	{
		public int id;
		public cVec2f position;
		public cVec2f delta;
		public uint startTick;
		
		public bool isPressed()
		{
			return (id != 0);
		}
		
		public cVec2f getPosition()
		{	
			return position;
		}
		
		public cVec2f getDelta()
		{	
			return delta;
		}
	}
}
