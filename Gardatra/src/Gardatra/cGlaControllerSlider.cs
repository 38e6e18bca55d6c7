/*
 * Turns a game object into a horizontal slider built from a referenced scene's background and
 * overlay sprites. A press inside the hit box claims the shared activeGuiObject slot. While it is
 * held, the pointer's x position is mapped across the sprite box to a value from 0 to 1,
 * optionally snapped to segments, and a message goes out each time the value changes. draw fills
 * the overlay in proportion to the value, or shows only the current segment.
 */
using Microsoft.Xna.Framework;
namespace Gardatra
{
	/// <summary>
	/// slider scene object
	/// has two sprites - background and overlayed slider/button
	/// use a box to define the cick area
	/// the sprites are found by name in the slider scene
	/// </summary>
	internal class cGlaControllerSlider : cGlaControllerGuiObject
	{
		private cSprite pSprBackground;
		private cSprite pSprOverlay;
		private cSprite pSprSlider;
		private bool bHighlighted;
		/// <summary>
		/// Zero means a continuous value; otherwise the range is split into this many steps.
		/// </summary>
		private int numSegs;
		private bool bHighlightSegOnly; // for snes style re dimension boxes

		private string actionMsg;

		private float value;
		private float sliderY;
		private cAABox2f spriteBox = new cAABox2f();

		public cGlaControllerSlider(cGlaController pParent, cGlaElementGameObj p)
			: base(pParent, p)
		{
			pSprBackground = null;
			pSprOverlay = null;
			bHighlighted = false;

			value = 0;
			numSegs = 0;
			bHighlightSegOnly = false;
		}
		~cGlaControllerSlider()
		{
			pSprBackground = null;
			pSprOverlay = null;
			pSprSlider = null;
			actionMsg = null;
			spriteBox = null;
		}
		public override void update()
		{
			if (!bActive || !bVisible)
			{
				return;
			}
			if (activeGuiObject == this)
			{
				if (GardatraSystem.IsButtonJustReleased(1))
				{
					activeGuiObject = null;
					bHighlighted = false;
				}
				else
				{
					bHighlighted = isPointOver(getMousePosLocal());
					float oldvalue = value;

					float x = getMousePosLocal().x;
					// Local x is measured from the centre, so adding half the width maps the box
					// onto 0 to width, e.g. width 200 and x -50 give 0.25.
					x += box.getSizeX() * 0.5f; // centre on slider
					if (x < 0)
					{
						value = 0;
					}
					else if (x >= box.getSizeX())
					{
						value = 1;
					}
					else
					{
						value = x / box.getSizeX();
					}
					// Snapping moves up to the next segment boundary: with 4 segments 0.3 becomes
					// 0.55 then 0.5, and 0 becomes 0.25, so the stored value never drops below one
					// segment.
					if (numSegs != 0)
					{
						float segment_value = 1f / numSegs;
						value += segment_value;
						value -= (value % segment_value);
						if (value < segment_value)
						{
							value = segment_value;
						}
						if (value > 1.0f)
						{
							value = 1;
						}
					}

					if (oldvalue != value) // send message as soon as value changes
					{
						sendMsg(new cGardatraMsg(actionMsg, getValue()));
					}
				}
			}
			else
			{
				if (GardatraSystem.IsButtonJustPressed(1) && isPointOver(getMousePosLocal()))
				{
					activeGuiObject = this;
					bHighlighted = true;
				}
				else
				{
					bHighlighted = false;
				}
			}
		}
		public override void draw(cGfx2D gfx)
		{
			if (!bVisible)
			{
				return;
			}
			gfx.pushMatrix();
			gfx.multColor(new Color(255, 255, 255, 255));
			if (pSprBackground != null)
			{
				gfx.drawSprite(pSprBackground, position.x, position.y);
			}
			if (pSprOverlay != null)
			{
				int offsetx = (int)(position.x) - (pSprOverlay.width >> 1);
				int offsety = (int)(position.y) - (pSprOverlay.height >> 1);
				// Draws only the segment ending at value, e.g. width 200, 4 segments, value 0.5: a
				// 50-wide slice from source x 50, placed 50 right of the overlay's left edge.
				if (bHighlightSegOnly)
				{

					float seg_size = 1f / numSegs;
					int part_width = (int)(((float)pSprOverlay.width) * seg_size);
					int offset = (int)(((float)pSprOverlay.width) * value);
					offset = offset - part_width; // -ve means no sprite
					offsetx += offset;

					gfx.drawSpriteRegion(pSprOverlay, (float)offsetx, (float)offsety, offset, 0, part_width, pSprOverlay.height);

				}
				else
				{
					// Draws the leftmost part of the overlay, e.g. value 0.5 on a 200-wide sprite
					// shows 100 pixels.
					int width = (int)(((float)pSprOverlay.width) * value);
					gfx.drawSpriteRegion(pSprOverlay, (float)offsetx, (float)offsety, 0, 0, width, pSprOverlay.height);
				}
			}
			gfx.popMatrix();
		}
		public override void initialise()
		{
			actionMsg = getSrcGameObj().getPropString("Action");
			cGlaScene pSlider = getSrcGameObj().getPropRefScene("Slider");
			if (pSlider != null)
			{
				bHighlightSegOnly = pSlider.getPropBool("Highlight Segment Only");
				numSegs = pSlider.getPropInt("Num Segments");
				pSprBackground = pSlider.findSpriteElementSprite("background");
				pSprOverlay = pSlider.findSpriteElementSprite("overlay");
				if (actionMsg.Length == 0)
				{
					actionMsg = pSlider.getPropString("Action");
				}
				cGlaElementRectangle pHitBox = pSlider.findControlRect("hitbox");
				if (pHitBox != null)
				{
					hitBox = pHitBox.getAABox(0);
				}
			}

			// work out gui boxes from sprites
			if (pSprBackground != null)
			{
				// Half the sprite size each way around the centre, e.g. 200 by 40 gives -100..100
				// by -20..20; the drag mapping uses this width.
				box.max.x = pSprBackground.width >> 1;
				box.max.y = pSprBackground.height >> 1;
				box.min = -box.max;
			}
			else if (pSprOverlay != null)
			{
				box.max.x = pSprOverlay.width >> 1;
				box.max.y = pSprOverlay.height >> 1;
				box.min = -box.max;
			}
			setFrame(0);
		}
		// *** get/set
		public void setValue(float v)
		{
			value = v;
			if (numSegs != 0)
			{
				float segment_value = 1f / numSegs;
				value += segment_value;
				value -= (value % segment_value);
				if (value < segment_value)
				{
					value = segment_value;
				}
				if (value > 1.0f)
				{
					value = 1;
				}
			}
		}

		private float getValue()
		{
			// With segments, maps the stored range from one segment up to 1 onto 0 to 1, e.g. with
			// 4 segments 0.25 gives 0, 0.5 gives one third and 1 gives 1.
			if (numSegs == 0)
			{
				return value;
			}
			float segment_value = 1f / numSegs;
			float knobvalue = value - segment_value;
			knobvalue /= (1f - segment_value);
			return knobvalue;
		}
	}
}
