/*
 * Mirrors a cGlaElementMultiSprite into the inherited controller state. Each setFrame samples the
 * source's keyframe tracks for one frame into position, rotation, scale, colour, pivot and the
 * active flag, and the constructor calls setFrame(0) so the state starts at the first frame.
 */
using Microsoft.Xna.Framework;

namespace Gardatra
{
    class cGlaControllerMultiSprite : cGlaControllerElement
    {
		cMultiSprite pMultiSprite;

        public cGlaControllerMultiSprite( cGlaController pParent, cGlaElementMultiSprite p ) : base( pParent, p )
        {
		  pSrcElement = p;
		  bActive = false;
		  setFrame( 0 );
	    }
        ~cGlaControllerMultiSprite()
        {
            pMultiSprite = null;
        }
	    private cGlaElementMultiSprite getSrcMultiSprite() { return (cGlaElementMultiSprite)pSrcElement; }
        
        public override void setFrame( int frame )
        {
			// The element is active only when its track says so and the controller is enabled.
			bActive = getSrcMultiSprite().trkActive.getValue( frame ) && bEnabled;
			position = getSrcMultiSprite().trkPosition.getValue( frame );
			// The track holds degrees; the value is converted to radians and negated here.
			rotation = -MathHelper.ToRadians( getSrcMultiSprite().trkRotation.getValue( frame ) );
			scale = getSrcMultiSprite().trkScale.getValue( frame );
			pMultiSprite = getSrcMultiSprite().getMultiSprite();
			color = getSrcMultiSprite().trkColor.getValue( frame );
			pivot = getSrcMultiSprite().trkPivot.getValue( frame );
        }

		public override void draw( cGfx2D gfx )
		{
			if ( bActive )
			{
			}
		}

		private cMultiSprite getMultiSprite()
		{ 
			return pMultiSprite; 
		}

		/// <summary>
		/// Returns a fresh default box on each call, not tied to the sampled frame.
		/// </summary>
		public override cOBox2f getBounds()
		{
			cOBox2f bounds = new cOBox2f();
			return bounds;
		}

		public override void setColor( Color col )
		{
			color = col;
		}
		private Color getColor()
		{
			return color;
		}

		/// <summary>
		/// The new alpha lasts only until the next setFrame, which always reloads the colour from
		/// its track.
		/// </summary>
		public override void setAlpha( byte alpha )
		{
			color.A = alpha;
		}
    }
}
