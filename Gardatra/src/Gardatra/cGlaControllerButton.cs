/*
 * Turns a game object into a clickable GUI button drawn from a referenced scene: frame 0 is the
 * normal look, frame 1 the pressed look and an optional frame 2 the inactive look. initialise
 * reads the object's properties and builds one scene controller per look, and it has to run before
 * draw, which reads the text it loads. In update, a press inside the hit box claims the shared
 * activeGuiObject slot. The release sends the action message only if the pointer is still within
 * the grown hit box, and sounds play as the highlight switches on and off.
 */
using Microsoft.Xna.Framework;
namespace Gardatra
{
	/// <summary>
	/// allows a controlle Scene object to act as a gui button
	/// </summary>
	internal class cGlaControllerButton : cGlaControllerGuiObject
	{
		private bool bPressed;
		/// <summary>
		/// True only while this button holds the press and the pointer is within the grown hit box;
		/// draw uses it to pick the pressed scene and the 0.9 shrink.
		/// </summary>
		private bool bHighlighted;

		/// <summary>
		/// Sent on click; taken from the game object's Action property, or from the button scene's
		/// own Action property when that is empty.
		/// </summary>
		private string actionMsg;

		private string text;
		private Color textColor;
		/// <summary>
		/// Controllers over one scene definition, pinned to frames 0, 1 and 2; pNotActive stays
		/// null below three frames, and then an inactive button draws only its faded text.
		/// </summary>
		public cGlaControllerScene pNormal;
		private cGlaControllerScene pPressed;
		private cGlaControllerScene pNotActive;

		/// <summary>
		/// Class-wide defaults that the constructor copies into each button, so later changes only
		/// reach buttons built afterwards; the toggle button constructor also reads these.
		/// </summary>
		public static cSound defpButtonSoundDown;
		public static cSound defpButtonSoundUp;
		public static int defbuttonChannel;
		private static int defbuttonChannelUp;
		private cSound pButtonSoundDown;
		private cSound pButtonSoundUp;
		private int buttonChannel;
		private int buttonChannelUp;
		public cGlaControllerButton(cGlaController pParent, cGlaElementGameObj p) 
			:base(pParent, p)
		{
			bHighlighted = false;

			pNormal = null;
			pPressed = null;
			pNotActive = null;
			textColor = new Color(255, 255, 255, 255);

			pButtonSoundDown = defpButtonSoundDown;
			pButtonSoundUp = defpButtonSoundUp;
			buttonChannel = defbuttonChannel;
			buttonChannelUp = defbuttonChannelUp;
		}
		~cGlaControllerButton()
		{
			pButtonSoundDown = null;
			pButtonSoundUp = null;
			text = null;
			actionMsg = null;
			pNotActive = null;
			pPressed = null;
			pNormal = null;
		}
		/// <summary>
		/// test for mouse hits
		/// and set the highlighted flag as needed
		/// check for clicks
		/// send message on click
		/// only if both mouse down and mouse up occur inside the button's box
		/// </summary>
		///
		public override void update()
		{
			if (!bActive || !bVisible)
			{
				return;
			}
			if (activeGuiObject == this)
			{
				bool bTemp = bHighlighted;
				// Tracking uses the hit box grown by inflate(16), so a small drift past the edge
				// during the press does not cancel it.
				bHighlighted = isPointOverEx(getMousePosLocal());
				// On release the click counts only if the pointer is still inside the grown box;
				// either way ownership is given up and the highlight cleared.
				if (GardatraSystem.IsButtonJustReleased(1))
				{
					if (bHighlighted)
					{
						sendMsg(new cGardatraMsg(actionMsg, this));
					}
					activeGuiObject = null;
					bHighlighted = false;
				}
				// Gaining the highlight plays the down sound and losing it plays the up sound; a
				// release while highlighted turns the flag from true to false, so a completed
				// click ends with the up sound.
				if (bTemp != bHighlighted)
				{
					if (bHighlighted)
					{
						playButtonSound(0);
					}
					else
					{
						playButtonSound(1);
					}
				}
			}
			else if (GardatraSystem.IsButtonJustPressed(1) && isPointOver(getMousePosLocal()))
			{
				// A new press must fall inside the plain, ungrown hit box; it takes the shared
				// slot, replacing any object held there, and plays the down sound at once.
				activeGuiObject = this;
				bHighlighted = true;
				playButtonSound(0);
			}
			else
			{
				bHighlighted = false;
			}
		}
		public override void draw(cGfx2D gfx)
		{
			if (!bVisible)
			{
				return;
			}
			gfx.pushMatrix(); // save matrix
			gfx.translate(position.x, position.y);
			gfx.rotate(rotation);
			// The shrink is applied before the object's own scale, so a pressed button draws at
			// 90% of its scaled size.
			if (bHighlighted)
			{
				gfx.scale(0.9f);
			}
			gfx.scale(scale);
			if (bActive)
			{
				if (bHighlighted)
				{
					if (pPressed != null)
					{
						pPressed.draw(gfx);
					}
				}
				else
				{
					if (pNormal != null)
					{
						pNormal.draw(gfx);
					}
				}
				if (text.Length > 0)
				{
					gfx.pushColor();
					gfx.multColor(textColor);
					gfx.drawString(0, 0, 0, text.ToCharArray());
					gfx.popColor();
				}
			}
			else
			{
				if (pNotActive != null)
				{
					pNotActive.draw(gfx);
				}
				if (text.Length > 0)
				{
					gfx.pushColor();
					Color grey = textColor;
					// Shifting right by one halves alpha, rounding down, e.g. 255 becomes 127.
					grey.A >>= 1; // half the alpha
					gfx.multColor(grey);
					gfx.drawString(0, 0, 0, text.ToCharArray());
					gfx.popColor();
				}
			}
			gfx.popMatrix(); // restore matrix
		}
		public override void initialise()
		{
			text = getSrcGameObj().getPropString("Text");
			actionMsg = getSrcGameObj().getPropString("Action");
			cGlaScene _pButDef = getSrcGameObj().getPropRefScene("Button");
			if (_pButDef != null)
			{
				pNormal = new cGlaControllerScene(null, _pButDef);
				pPressed = new cGlaControllerScene(null, _pButDef);
				pNormal.setFrame(0);
				pPressed.setFrame(1);
				if (_pButDef.getNumFrames() >= 3)
				{
					pNotActive = new cGlaControllerScene(null, _pButDef);
					pNotActive.setFrame(2);
				}
				// The click area defaults to the normal scene's bounds unless the scene holds a
				// control rectangle named hitbox, whose frame-0 box replaces it.
				hitBox = pNormal.getBounds();
				// check for override?
				cGlaElementRectangle pHitBox = _pButDef.findControlRect("hitbox");
				if (pHitBox != null)
				{
					hitBox = pHitBox.getAABox(0);
				}
				if (actionMsg.Length == 0)
				{
					actionMsg = _pButDef.getPropString("Action");
				}
			}
			// Reloads position, rotation and scale from the game object's frame-0 tracks.
			setFrame(0);
		}

		// *** get and set                                                            
		private string getText()
		{
			return text;
		}
		private string getMsg()
		{
			return actionMsg;
		}
		public override void setAlpha(byte alpha)
		{
			// run through scene 
			if (pNormal != null)
			{
				pNormal.setAlpha(alpha);
			}
			if (pPressed != null)
			{
				pPressed.setAlpha(alpha);
			}
			if (pNotActive != null)
			{
				pNotActive.setAlpha(alpha);
			}
			textColor.A = alpha;
		}
		// get the box for checking for buttons off the screen
		public override cOBox2f getBounds()
		{
			return new cOBox2f(hitBox);
		}
		/// <summary>
		/// State 0 plays the down sound on buttonChannel and state 1 the up sound on
		/// buttonChannelUp; other values or a null sound play nothing.
		/// </summary>
		private void playButtonSound(int state)
		{
			if (state == 0) // down
			{
				if (pButtonSoundDown != null)
				{
					GardatraAudio.PlaySfxOnChannel(buttonChannel, pButtonSoundDown);
				}
			}
			else if (state == 1) // up
			{
				if (pButtonSoundUp != null)
				{
					GardatraAudio.PlaySfxOnChannel(buttonChannelUp, pButtonSoundUp);
				}
			}
		}
		public void setButtonSound(cSound pSoundDown, cSound pSoundUp, int channel)
		{
			pButtonSoundDown = pSoundDown;
			pButtonSoundUp = pSoundUp;
			buttonChannel = channel;
			buttonChannelUp = channel;
		}
		public void setButtonSound(cSound pSoundDown, cSound pSoundUp, int channelDown, int channelUp)
		{
			pButtonSoundDown = pSoundDown;
			pButtonSoundUp = pSoundUp;
			buttonChannel = channelDown;
			buttonChannelUp = channelUp;
		}
		/// <summary>
		/// Sets the class-wide defaults with one channel for both sounds; only buttons created
		/// after this call pick them up.
		/// </summary>
		public static void setDefaultSounds(cSound pSoundDown, cSound pSoundUp, int channel)
		{
			defpButtonSoundDown = pSoundDown;
			defpButtonSoundUp = pSoundUp;
			defbuttonChannel = channel;
			defbuttonChannelUp = channel;
		}
		private static void setDefaultSounds(cSound pSoundDown, cSound pSoundUp, int channelDown, int channelUp)
		{
			defpButtonSoundDown = pSoundDown;
			defpButtonSoundUp = pSoundUp;
			defbuttonChannel = channelDown;
			defbuttonChannelUp = channelUp;
		}
		private bool isPressed()
		{
			return bHighlighted;
		}

		public cGlaControllerScene getScene()
		{
			return pNormal;
		}
		/// <summary>
		/// For each state scene, looks up the named element and sets the font on its source element
		/// when that is a text box; the other text-box setters act on the controller itself.
		/// </summary>
		public void setTextBoxFont(string textboxname, cFont f)
		{
			if (pNormal != null)
			{
				cGlaElementTextBox ptb = pNormal.getElement(textboxname).getSrc() as cGlaElementTextBox;
				if (ptb != null)
				{
					ptb.setFont(f);
				}
			}
			if (pPressed != null)
			{
				cGlaElementTextBox ptb = pPressed.getElement(textboxname).getSrc() as cGlaElementTextBox;
				if (ptb != null)
				{
					ptb.setFont(f);
				}
			}
			if (pNotActive != null)
			{
				cGlaElementTextBox ptb = pNotActive.getElement(textboxname).getSrc() as cGlaElementTextBox;
				if (ptb != null)
				{
					ptb.setFont(f);
				}
			}
		}

		public void setTextBoxGradient(string textboxname, Color[] pColour)
		{
			if (pNormal != null)
			{
				cGlaControllerTextBox ptb = pNormal.getElement(textboxname) as cGlaControllerTextBox;
				if (ptb != null)
				{
					ptb.setGradient(pColour);
				}
			}
			if (pPressed != null)
			{
				cGlaControllerTextBox ptb = pPressed.getElement(textboxname) as cGlaControllerTextBox;
				if (ptb != null)
				{
					ptb.setGradient(pColour);
				}
			}
			if (pNotActive != null)
			{
				cGlaControllerTextBox ptb = pNotActive.getElement(textboxname) as cGlaControllerTextBox;
				if (ptb != null)
				{
					ptb.setGradient(pColour);
				}
			}
		}

		public void setTextBoxZDepth(string textboxname, int z)
		{
			if (pNormal != null)
			{
				cGlaControllerTextBox ptb = pNormal.getElement(textboxname) as cGlaControllerTextBox;
				if (ptb != null)
				{
					ptb.setZDepth(z);
				}
			}
			if (pPressed != null)
			{
				cGlaControllerTextBox ptb = pPressed.getElement(textboxname) as cGlaControllerTextBox;
				if (ptb != null)
				{
					ptb.setZDepth(z);
				}
			}

			if (pNotActive != null)
			{
				cGlaControllerTextBox ptb = pNotActive.getElement(textboxname) as cGlaControllerTextBox;
				if (ptb != null)
				{
					ptb.setZDepth(z);
				}
			}
		}

		public void setTextBoxScale(string textboxname, cVec2f s)
		{
			if (pNormal != null)
			{
				cGlaControllerTextBox ptb = pNormal.getElement(textboxname) as cGlaControllerTextBox;
				if (ptb != null)
				{
					ptb.setTextScale(s);
				}
			}
			if (pPressed != null)
			{
				cGlaControllerTextBox ptb = pPressed.getElement(textboxname) as cGlaControllerTextBox;
				if (ptb != null)
				{
					ptb.setTextScale(s);
				}
			}
			if (pNotActive != null)
			{
				cGlaControllerTextBox ptb = pNotActive.getElement(textboxname) as cGlaControllerTextBox;
				if (ptb != null)
				{
					ptb.setTextScale(s);
				}
			}
		}
		/// <summary>
		/// Changes the text inside the scenes' named text box, separate from the button's own text
		/// field that draw renders on top.
		/// </summary>
		public void setTextBoxText(string textboxname, string text)
		{

			if (pNormal != null)
			{
				cGlaControllerTextBox ptb = pNormal.getElement(textboxname) as cGlaControllerTextBox;
				if (ptb != null)
				{
					ptb.setText(text);
				}
			}

			if (pPressed != null)
			{
				cGlaControllerTextBox ptb = pPressed.getElement(textboxname) as cGlaControllerTextBox;
				if (ptb != null)
				{
					ptb.setText(text);
				}
			}

			if (pNotActive != null)
			{
				cGlaControllerTextBox ptb = pNotActive.getElement(textboxname) as cGlaControllerTextBox;
				if (ptb != null)
				{
					ptb.setText(text);
				}
			}
		}
	}
}
