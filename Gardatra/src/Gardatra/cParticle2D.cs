using Microsoft.Xna.Framework;

namespace Gardatra
{
	// <summary>
	// cParticle2D - one particle of a cParticleManager2D: set it up with the set* calls, then finalise() it.
	// Its life runs from 0 to 1, by lifeDelta a frame.
	// </summary>
	public class cParticle2D
	{
		public cSprite pSprite;
		public uint flags;
		public uint renderFlags;
		public int renderMode;
		public float life;
		public float lifeDelta;
		public bool bEndless;
		public bool bWind;
		public int preDelay;
		public int depth;
		public cVec2f position;
		public cVec2f velocity;
		public float velocityDragInv = 1.0f;
		public cVec2f gravity;
		public float rotation;
		public float rotationSpeed;
		public float hsize;
		public float startSize;
		public float endSize;
		public float sizeVel;
		public float sizeVelDragInv = 1.0f;
		public float scaleFizz;
		public float alphaFizz;
		public Color color = Color.White;
		public Color startColor = Color.White;
		public Color endColor = Color.White;
		public float colorEndFrames;
		public float colorEndFramesDelta;
		public float colorEndLifeStart;
		public float sinMove;
		public float sinMoveDrag;
		public float sinSpeed;
		public float sinProgress;
		public float sinGravityMove;
		public float sinGravityMoveDrag;
		public float sinGravitySpeed;
		public float sinGravityProgress;
		public int sinGravityDelay;
		public float sinScaleSpeed;
		public float sinScaleProgress;

		public bool isAlive() { return life < 1.0f || bEndless; }

		// back to a still, white, unscaled particle, for the pool to hand out again
		public void reset()
		{
			flags = 0;
			renderFlags = 0;
			renderMode = 0;
			life = 0.0f;
			lifeDelta = 0.0f;
			bEndless = false;
			bWind = false;
			preDelay = 0;
			depth = 0;
			velocity = gravity = new cVec2f( 0, 0 );
			velocityDragInv = sizeVelDragInv = 1.0f;
			rotation = rotationSpeed = 0.0f;
			hsize = startSize = endSize = sizeVel = 0.0f;
			scaleFizz = alphaFizz = 0.0f;
			color = startColor = endColor = Color.White;
			colorEndFrames = colorEndFramesDelta = colorEndLifeStart = 0.0f;
			sinMove = sinMoveDrag = sinSpeed = sinProgress = 0.0f;
			sinGravityMove = sinGravityMoveDrag = sinGravitySpeed = sinGravityProgress = 0.0f;
			sinGravityDelay = 0;
			sinScaleSpeed = sinScaleProgress = 0.0f;
		}

		public void setSprite( cSprite s ) { pSprite = s; }
		public void setPosition( cVec2f p ) { position = p; }
		public void setDepth( int d ) { depth = d; }
		public void setDelay( int frames ) { preDelay = frames; }
		public void setRenderMode( int mode ) { renderMode = mode; }
		public void setLifeDuration( float frames ) { lifeDelta = 1.0f / frames; }

		public void setVelocity( cVec2f v, float drag )
		{
			velocity = v;
			velocityDragInv = 1.0f - drag;
			flags |= (uint)Particle2DFlags.MOVE;
		}

		public void setGravity( cVec2f g )
		{
			gravity = g;
			flags |= (uint)Particle2DFlags.GRAVITY;
		}

		public void setRotationAndSpeed( float r, float speed )
		{
			rotation = r;
			rotationSpeed = speed;
			if ( speed != 0 )
				flags |= (uint)Particle2DFlags.ROTATE;
		}

		public void setSize( float size ) { setSize( size, size ); }

		public void setSize( float start, float end )
		{
			startSize = start;
			endSize = end;
			flags |= (uint)Particle2DFlags.SIZE;
		}

		public void setAlpha( float start, float end )
		{
			startColor.A = (byte)( start * 255 );
			endColor.A = (byte)( end * 255 );
		}

		public void setColor( Color c )
		{
			startColor = new Color( c.R, c.G, c.B, startColor.A );
			endColor = new Color( c.R, c.G, c.B, endColor.A );
		}

		public void setColor( Color start, Color end )
		{
			startColor = start;
			endColor = end;
			colorEndFrames = 1.0f;
			flags |= (uint)Particle2DFlags.COLOR_BLEND;
		}

		public void setSinMove( float move, float drag, float speed )
		{
			sinMove = move;
			sinMoveDrag = drag;
			sinSpeed = speed;
		}

		public void setSinGravityMove( float move, float drag, float speed, int delay )
		{
			sinGravityMove = move;
			sinGravityMoveDrag = drag;
			sinGravitySpeed = speed;
			sinGravityDelay = delay;
		}

		public void setSinScale( float speed, float progress )
		{
			sinScaleSpeed = speed;
			sinScaleProgress = progress;
		}

		public void finalise() { finalise( 0 ); }

		public void finalise( uint renderFlagsIn )
		{
			renderFlags = renderFlagsIn;
			life = 0.0f;
			hsize = startSize;
			color = startColor;
		}
	}
}
