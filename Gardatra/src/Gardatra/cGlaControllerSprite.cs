/*
 * Drives one sprite from a cGlaElementSprite's keyframe tracks. checkUpdates scans the animation
 * and clears the update flag of each track that never changes, so the integer setFrame re-reads
 * only the changing tracks and keeps earlier values for the rest. The interpolating
 * setFrame(frame, frac) ignores those flags and reads every track. Both setFrame overloads rebuild
 * the oriented bounding box, and draw replays the stored state as a transform stack. A locked
 * controller keeps whatever state it held when it was locked.
 */
using System;
using Microsoft.Xna.Framework;

namespace Gardatra
{
    class cGlaControllerSprite : cGlaControllerElement
    {
		// This controller sprite instance, pSprite should only be updated if the source sprite is not locked
		cSprite pSprite;

		public cVec2f clipx;
        cVec2f clipy;
		uint blendMode;
		bool bLocked;
		cOBox2f bounds;

		/// <summary>
		/// All flags start true, so any setFrame that runs before checkUpdates reads every track.
		/// </summary>
		bool updatePos = true;
		bool updateRot = true;
		bool updateScale = true;
		bool updateSprite = true;
		bool updateColor = true;
		bool updatePivot = true;
		bool updateDepth = true;

        public cGlaControllerSprite( cGlaController pParent, cGlaElementSprite p ) : base( pParent, p )
        {
		  pSrcElement = p;
		  pSprite = null;
		  bActive = false;
		  // Stays BLEND_MODE_NONE if the element's blend mode matches none of the cases below.
		  blendMode = cGfx2D.BLEND_MODE_NONE;
		  bLocked = false;

		  // Set blend mode
			switch ( p.blendMode )
			{
				case cGlaElementSprite.eBlendMode_NONE:
				{
					blendMode = cGfx2D.BLEND_MODE_NONE;
				} break;
				case cGlaElementSprite.eBlendMode_ADD:
				{
					blendMode = cGfx2D.BLEND_MODE_ADD;
				} break;
				case cGlaElementSprite.eBlendMode_ALPHA:
				{
					blendMode = cGfx2D.BLEND_MODE_ALPHA;
				} break;
			}

		  // This runs before locking, while every update flag is still true, so even a locked
		  // controller holds the full state of frame 0 and a non-null bounds box.
		  setFrame( 0 );

		  // locked if stripped
		  if ( p.spriteType == cGlaElementSprite.eGlaType_STATIC_STRIPPED )
		  {
			 bLocked = true;
		  }
	    }
        ~cGlaControllerSprite()
        {
            bounds = null;
            pSprite = null;
        }

        public cGlaElementSprite getSrcSprite() { return (cGlaElementSprite)pSrcElement; }
		/// <summary>
		/// Clears all flags, then sets each one when its track differs between consecutive frames
		/// from 0 to numFrames-1. Once a flag is set, that track is no longer sampled. Example:
		/// positions (0,0), (0,0), (5,0) set updatePos at frame 2.
		/// </summary>
		public override void checkUpdates( int numFrames )
		{
			//updates
			updatePos = false;
			updateRot = false;
			updateScale = false;
			updateSprite = false;
			updateColor = false;
			updatePivot = false;
			updateDepth = false;

			cGlaElementSprite src = getSrcSprite();

			//act
			src.trkActive.getValue( 0 );
			// These values are seeded from frame 0, so the first loop pass compares frame 0 with
			// itself and a change can show up only from frame 1 onward.
			cVec2f pos = src.trkPosition.getValue( 0 );
			float rote = MathHelper.ToRadians( getSrcSprite().trkRotation.getValue( 0 ) );
			cVec2f scal = src.trkScale.getValue( 0 );
			cSprite s = src.trkSprite.getValue( 0 );
			Color c = src.trkColor.getValue( 0 );
			cVec2f p = src.trkPivot.getValue( 0 );
			int d = (int)src.trkDepth.getValue( 0 );

			for ( int i = 0; i < numFrames; i++ )
			{
				if ( !updatePos ) 
				{
					cVec2f lastpos = pos;
					pos = src.trkPosition.getValue( i );

					if ( !lastpos.isEqual( pos ) )
						updatePos = true;
				}
				
				if ( !updateRot )
				{
					float lastrote = rote;
					rote = MathHelper.ToRadians( getSrcSprite().trkRotation.getValue( i ) );
					// Uses an exact float comparison, so any difference, however small, marks
					// rotation as changing.
					if ( lastrote != rote )
						updateRot = true;
				}

				if ( !updateScale )
				{
					cVec2f lastscal = scal;
					scal = src.trkScale.getValue( i );

					if ( !lastscal.isEqual( scal ) )
						updateScale = true;
				}

				if ( !updateSprite )
				{
					cSprite lasts = s;
					s = src.trkSprite.getValue( i );

					if ( lasts != s )
						updateSprite = true;
				}

				if ( !updateColor )
				{
					Color lastc = c;
					c = src.trkColor.getValue( i );

					if ( lastc != c )
						updateColor = true;
				}

				if ( !updatePivot )
				{
					cVec2f lastp = p;
					p = src.trkPivot.getValue( i );

					if ( !(lastp.isEqual( p )) )
						updatePivot = true;
				}

				if ( !updateDepth )
				{
					int lastd = d;
					d = (int)src.trkDepth.getValue( i );

					if ( lastd != d )
						updateDepth = true;
				}
			}
		}
		public override void setFrame( int frame )
		{
			// A locked controller skips all sampling and keeps its position, sprite, colour and
			// bounds as they were.
			if ( !bLocked )
			{
				cGlaElementSprite src = getSrcSprite();
				bActive = src.trkActive.getValue( frame ) && bEnabled;
				if ( updatePos ) position = src.trkPosition.getValue( frame );
				if ( updateRot ) rotation = MathHelper.ToRadians( getSrcSprite().trkRotation.getValue( frame ) );
				if ( updateScale ) scale = src.trkScale.getValue( frame );
				if ( updateSprite ) pSprite = src.trkSprite.getValue( frame );
				if ( updateColor ) color = src.trkColor.getValue( frame );
				if ( updatePivot ) pivot = src.trkPivot.getValue( frame );
				if ( updateDepth ) depth = (int)src.trkDepth.getValue( frame );
				// Clip ranges are read only for clipping elements; otherwise clipx and clipy keep
				// their previous values.
				if (src.bClipping)
				{
					clipx = src.trkClipX.getValue(frame);
					clipy = src.trkClipY.getValue(frame);
				}
				// The box is allocated once and reused on later frames.
				if ( bounds == null )
				{
					bounds = new cOBox2f();
				}

				if ( pSprite != null )
				{
					// Half extents are the integer-halved sprite size times the absolute scale: a
					// width of 65 with scale.x of -2 gives 32*2 = 64. Without a sprite, the box
					// keeps its last values.
					bounds.hsize.x = ( pSprite.getWidth() >> 1 ) * (float)Math.Abs(scale.x);
					bounds.hsize.y = ( pSprite.getHeight() >> 1 ) * (float)Math.Abs(scale.y);
					bounds.rotation.setRotation( rotation );
					bounds.pos = position;
					bounds.translate( -pivot );
				}
			}
		}
		/// <summary>
		/// Interpolating variant: continuous tracks use getValueF with frac between this frame and
		/// the next, while the active flag and the sprite come from the whole frame. The update
		/// flags are not consulted.
		/// </summary>
		public override void setFrame( int frame, float frac )
		{
			if ( !bLocked )
			{
				bActive = getSrcSprite().trkActive.getValue( frame ) && bEnabled;
				position = getSrcSprite().trkPosition.getValueF( frame, frac );
				rotation = MathHelper.ToRadians( getSrcSprite().trkRotation.getValueF( frame, frac ) );
				scale = getSrcSprite().trkScale.getValueF( frame, frac );
				pSprite = getSrcSprite().trkSprite.getValue( frame );
				color = getSrcSprite().trkColor.getValueF( frame, frac );
				pivot = getSrcSprite().trkPivot.getValueF( frame, frac );
				// The interpolated depth is truncated to an int.
				depth = (int)getSrcSprite().trkDepth.getValueF( frame, frac );
				if (getSrcSprite().bClipping)
				{
					clipx = getSrcSprite().trkClipX.getValueF(frame, frac);
					clipy = getSrcSprite().trkClipY.getValueF(frame, frac);
				}

				// A new box is built on every call, unlike the integer overload, which reuses one.
				bounds = new cOBox2f();
				if ( pSprite != null )
				{
					bounds.hsize.x = ( pSprite.getWidth() >> 1 ) * (float)Math.Abs(scale.x);
					bounds.hsize.y = ( pSprite.getHeight() >> 1 ) * (float)Math.Abs(scale.y);
					bounds.rotation.setRotation( rotation );
					bounds.pos = position;
					bounds.translate( -pivot );
				}
			}
		}
	   /// <summary>
	   /// Transform order matters: depth, then position, then rotation, then the pivot offset, then
	   /// scale. The pivot is therefore applied in rotated but unscaled space. pushAll and popAll
	   /// restore the graphics state afterwards.
	   /// </summary>
	   public override void draw( cGfx2D gfx )
		{
			if ( bActive )
			{
				gfx.pushAll();

				//translate	
				gfx.translateZ( depth );
				gfx.translate( position.x, position.y );
				gfx.rotate( rotation );
				gfx.translate( -pivot.x, -pivot.y );

				//prepare to draw
				gfx.scale( scale.x, scale.y );
				gfx.multColor( color );

				//draw
				if ( getSrcSprite().bClipping )
				{
					// clipx and clipy hold start and end fractions in their x and y components.
					// For a 100-wide sprite with clipx (0.25, 0.75), the region starts at pixel 25
					// and is 50 wide. The two translations shift by -50 and then +25, so the
					// region is drawn where that part sits in the full sprite.
					gfx.pushMatrix();
					gfx.translate( -( pSprite.width * 0.5f ), -( pSprite.height * 0.5f ) );
					gfx.translate( (int)( pSprite.width * clipx.x ), (int)( pSprite.height * clipy.x ) );
					gfx.drawSpriteRegion( pSprite, (int)( clipx.x * pSprite.width ), (int)( clipy.x * pSprite.height ), (int)( ( clipx.y - clipx.x ) * pSprite.width ), (int)( ( clipy.y - clipy.x ) * pSprite.height ), cGfx2D.HORZ_LEFT | cGfx2D.VERT_TOP );
					gfx.popMatrix();
				}
				else
				{
					gfx.drawSprite( pSprite, cGfx2D.HORZ_LEFT );
				}
				gfx.popAll();
			}
		}
		public cSprite getSprite() { return pSprite; }
		private void setSprite( cSprite sp ) { pSprite = sp; }
		public override cOBox2f getBounds()
		{
			return bounds;
		}
		public override void setColor( Color col )
		{
			color = col;
		}
		public Color getColor()
		{
			return color;
		}

		/// <summary>
		/// The alpha holds until a setFrame reloads the colour. The integer setFrame does that only
		/// when the colour track changes; the interpolating one always does.
		/// </summary>
		public override void setAlpha( byte alpha )
		{
			color.A = alpha;
		}
    }
}
