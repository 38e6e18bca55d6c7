/*
 * Holds a 2D point list with matching per-point colors and a looping flag.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Gardatra
{
	class cPoints2D
	{
		/// <summary>
		/// Left null by the parameterless constructor; the sized one only reserves capacity, so
		/// both lists start empty.
		/// </summary>
		public List<cVec2f> verts;
		public List<Color> colors;
		public bool bLooping;
	
		public cPoints2D()
		{
			bLooping = false;
		}
		
		public cPoints2D(uint size)  // constructor
		{
			verts = new List<cVec2f>((int)size);
			colors = new List<Color>((int)size);
			bLooping = false;
		}
		
		~cPoints2D()
		{
			if (verts != null)
				verts.Clear ();
			verts = null;	// destructor
			if (colors != null)
				colors.Clear ();
			colors = null;
		}
		
		public void setSize(uint s) 
		{
		
		}
	}
}
