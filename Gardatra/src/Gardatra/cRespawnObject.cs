/*
 * Runs a respawn point as an animated scene with an integer state. It skips drawing when the scene
 * is outside the view, in the same way as pickups, and draws at depth 4800. setState plays the
 * animation for state 1 and goes back to frame 0 for state 0. Going straight from state 0 to state
 * 2 also sends out a burst of 30 trail particles at the object's position.
 */
using Microsoft.Xna.Framework;

namespace Gardatra
{
	class cRespawnObject : cLogicController
	{
		private cGlaControllerScene scene;
		private cHole hole;
		/// <summary>
		/// 0, 1 and 2 are the states acted on in setState.
		/// </summary>
		private int state;
		
		public cRespawnObject( cGlaElementGameObj pData )
		{
			state = 0;
		}
		~cRespawnObject()
		{
			scene = null;
			hole = null;
		}

		public override void initPlay()
		{
		}

		/// <summary>
		/// scene is null until setScene is called, so that call must come before update or draw.
		/// </summary>
		public override void update( float dt )
		{
			scene.updateAnimation();
		}

		public override void draw( cGfx2D gfx )
		{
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
				gameBound.translate(getGameObj().getPosition()* -Globals.world2Gfx);
				if ( !objBound.overlaps(gameBound) )
					return;		
			}
			gfx.pushMatrix();
			gfx.translate(getGameObj().getPosition()*Globals.world2Gfx);
			gfx.rotate(getGameObj().getRotation());
			
			gfx.pushZ();
			gfx.translateZ( 4800 );
			
			scene.draw( gfx );
			
			gfx.popZ();
			gfx.popMatrix();
		}
		
		public void setScene( cGlaScene s ) { scene = new cGlaControllerScene(null, s); }
		
		public cHole getHole() { return hole; }
		public void setHole( cHole h ) { hole = h; }
		
		public int getState() { return state; }
		
		/// <summary>
		/// The burst check reads the old state before it is overwritten, so it fires only on a move
		/// from 0 to 2, not from 1 to 2 or from 2 to 2.
		/// </summary>
		public void setState( int s )
		{
			if ( s==2 && state==0 )
			{
				for ( int i=0; i<30; i++ )
				{
					// addParticle can return null, and such slots are skipped, so fewer than 30
					// particles may appear.
					cParticle2D particle = getGame().gameParticles.addParticle();
					if ( particle!=null )
					{
						// A speed from 3 to 12 along y, rotated by a random value from 0 to 360 so
						// each particle leaves in its own direction.
						cVec2f v = new cVec2f(0, GardatraMath.Randf(3.00f,12.00f));
						v.rotate( GardatraMath.Randf(0,360) );
						particle.setVelocity( v, 0.1f );
						particle.setSprite( getGame().particleIndiciesTrail[GardatraMath.Rand(1, 3)] );
						particle.setPosition( getGameObj().getPosition()*Globals.world2Gfx );
						particle.setLifeDuration(30);
						particle.setSize( 1, 1 );
						particle.setRotationAndSpeed( GardatraMath.Randf(MathHelper.Pi*2.0f), GardatraMath.Randf(-0.2f, 0.2f) );
						particle.setDepth(3600);
						particle.finalise( 256u | 512u );
					}
				}
			}
			// State 2 neither plays the animation nor changes its frame.
			state = s;

			if ( state==1 )
			{
				scene.playAnimation(false);
			}
			else if ( state==0 )
			{
				scene.setFrame(0);
			}
		}
	}
}
