/*
 * Keeps a fixed array of five touch records and a separate count, and maps touch index t to system
 * button 1+t for just-pressed checks.
 */
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

namespace Gardatra
{
	class cTouches
	{
		public cTouches ()
		{
		}
		~cTouches()
		{
			aTouches = null;
		}
		
		public uint size ()
		{	
			return numTouches;
		}
		
		/// <summary>
		/// Index must be 0 to 4, the array size; other values throw.
		/// </summary>
		public bool isPressed(int t)
		{		
			return (aTouches[t].id != 0);
			
		}
		
		public bool isJustPressed(int t) 
		{		
			// Touch 0 maps to button 1.
			return GardatraSystem.IsButtonJustPressed((uint)(1+t));
		}
		
		public cTouchInfo get(int i)
		{
			return aTouches[i];
		}
		
		/// <summary>
		/// Linear search by id; with no match it returns a default record whose id 0 reads as not
		/// pressed.
		/// </summary>
		private cTouchInfo getFromID(int id)
		{	
			for (uint a=0; a<aTouches.Length; a++)
			{			
				if (aTouches[a].id == id)
				{				
					return aTouches[a];
				}
			}
			return new cTouchInfo();
		}	
	
		public uint numTouches;
		public cTouchInfo[] aTouches = new cTouchInfo[5];
	}
}
