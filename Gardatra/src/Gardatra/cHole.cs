using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Box2D.XNA;
using System.Collections.Generic;

namespace Gardatra
{	
	// <summary>
	// cHole - A Hole is a place where the player can fall out of the world.
	// </summary>
	class cHole
	{
		private cCollisionPoly2f poly;
		private eHoleType type;
		private cVec2f pos;
		private bool bActive;
		private string triggerBody;
		
		public cHole( List<cVec2f> inpoints, cVec2f offset, float scale, eHoleType htype )
		{
			poly = new cCollisionPoly2f(inpoints,offset,scale);
			type = htype;
			pos = offset;
			bActive = true;
			triggerBody = null;
		}
		~cHole()
		{
			triggerBody = null;
			poly = null;
		}
		
		public cCollisionPoly2f getPoly() { return poly; }
		public eHoleType getType() { return type; }
		public cVec2f getPos() { return pos; }
		public bool getActive() { return bActive; }
		public void setActive( bool active ) { bActive = active; }
		public string getTriggerBody() { return triggerBody; }
		public void setTriggerBody( string s ) { triggerBody = s; }
	};
	
	// <summary>
	// cCameraZone - An area of the level with its own camera view type, zoom and centre point.
	// </summary>
	class cCameraZone
	{
		private cCollisionPoly2f poly;
		private eViewType type;
		private cVec2f pos;
		private cVec2f centerPoint;
		private float zoom;
		
		public cCameraZone( List<cVec2f> inpoints, cVec2f offset, float scale, float z, cVec2f center, eViewType htype )
		{
			poly = new cCollisionPoly2f(inpoints,offset,scale);
			type = htype;
			pos = offset;
			centerPoint = center;
			zoom = z;
		}
		~cCameraZone()
		{
			poly = null;
		}
		
		public cCollisionPoly2f getPoly() { return poly; }
		public eViewType getType() { return type; }
		public cVec2f getPos() { return pos; }
		public float getZoom() { return zoom; }
		public cVec2f getCenterPoint() { return centerPoint; }
	}
}
