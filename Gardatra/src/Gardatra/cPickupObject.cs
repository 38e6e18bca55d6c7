/*
 * Runs a collectable item: it reads Type and Value from its element data, plays a looping scene
 * animation, and skips drawing when the scene lies outside the view. deactivate and activate
 * switch the Box2D body together with the active flag. save and reloadSaved store the active state
 * and bring it back. Setting life above zero starts a countdown that deletes the game object.
 */
using System;
using Microsoft.Xna.Framework;

namespace Gardatra
{
	class cPickupObject : cLogicController
	{
		public enum ePickupType
		{	TYPE_INVALID = 0,
			TYPE_SUGAR,
			TYPE_KEY_RED,
			TYPE_KEY_GREEN,
			TYPE_KEY_BLUE,
			TYPE_KEY_YELLOW,
			TYPE_STICKER_1,
			TYPE_STICKER_2,
			TYPE_STICKER_3,
			TYPE_STICKER_4,
			TYPE_STICKER_5
		};

		private cGlaControllerScene scene;
		private cHole hole;
		private int type;
		private int value;
		private bool bActive;
		private bool bSavedActive;
		/// <summary>
		/// Number of updates left before deletion. 0 means no countdown is running.
		/// </summary>
		public int life;
		
		public cPickupObject( cGlaElementGameObj pData )
		{
			life = 0;

			type = pData.getPropEnum("Type");
			value = pData.getPropInt("Value");
			
			bActive = true;
			bSavedActive = true;
		}
		~cPickupObject()
		{
			scene = null;
			hole = null;
		}

		public override void initPlay()
		{
		}

		/// <summary>
		/// setScene must have been called first, because scene is null until then. With life 3, the
		/// game object is deleted on the third update.
		/// </summary>
		public override void update( float dt )
		{
			scene.updateAnimation();

			if ( life>0 )
			{
				life--;
				if ( life<=0 )
					getGameObj().deleteThis();
			}
		}

		public override void draw( cGfx2D gfx )
		{
			if ( !bActive )
				return;

			// With the object rotated, the view box is moved into the object's local frame. Its
			// centre is taken relative to the object and rotated by minus the angle, then the box
			// is enclosed in an axis-aligned box so it can be compared with the scene bounds.
			float angle = getGameObj().getRotation();
			if ( angle!=0 )
			{
				cAABox2f objBound = scene.getBounds();
				cOBox2f gameBound = new cOBox2f(getGame().getViewBounds());
				cVec2f tmp = gameBound.pos - getGameObj().getPosition()*Globals.world2Gfx;
				tmp.rotate(-getGameObj().getRotation());
				gameBound.rotate(-getGameObj().getRotation());
				gameBound.pos = tmp;
				cAABox2f gameBoundRot = new cAABox2f(gameBound);
				if ( !objBound.overlaps(gameBoundRot))
					return;
			}
			else
			{
				cAABox2f objBound = scene.getBounds();
				cAABox2f gameBound = getGame().getAAViewBounds();
				// Without rotation, shifting the view box by minus the object position is enough
				// to put it in the scene's local space.
				gameBound.translate(getGameObj().getPosition()* -Globals.world2Gfx);
				if ( !objBound.overlaps(gameBound) )
					return;		
			}
			gfx.pushMatrix();
			gfx.translate(getGameObj().getPosition()*Globals.world2Gfx);
			gfx.rotate(getGameObj().getRotation());
			
			gfx.pushZ();
			// Draw depth for pickups, pushed and popped so the change does not reach later draws.
			gfx.translateZ( 4000 );
			
			scene.draw( gfx );
			
			gfx.popZ();
			gfx.popMatrix();
		}
		
		public void setScene( cGlaScene s ) 
		{ 
			scene = new cGlaControllerScene(null, s);
			scene.playAnimation(true);
		}
		
		public cHole getHole() { return hole; }
		public void setHole( cHole h ) { hole = h; }
		
		public int getType() { return type; }
		public int getValue() { return value; }
		
		public bool isActive() { return bActive; }
		/// <summary>
		/// Also turns off the rigid body, so the pickup stops taking part in physics while it is
		/// inactive.
		/// </summary>
		public void deactivate() { getGameObj().getRigidBodyController().getB2Body().SetActive(false); bActive = false; }
		public void activate() { getGameObj().getRigidBodyController().getB2Body().SetActive(true); bActive = true; }
		/// <summary>
		/// Only brings back a pickup that is inactive now but was active when saved, and returns
		/// true in that case alone. An active pickup is left active even if it was inactive when
		/// saved.
		/// </summary>
		public bool reloadSaved()
		{
			if ( !bActive && bSavedActive )
			{
				activate();
				return true;
			}
			return false;
		}
		
		public void save() { bSavedActive = bActive; }
	}
}
