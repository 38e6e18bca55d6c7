/*
 * Turns a game object into a two-state toggle drawn from a referenced scene: frames 0 to 3 are the
 * normal and pressed looks for unticked and ticked, and frame 4 is the inactive look only when the
 * scene has exactly five frames. Input follows the plain button: a press claims the shared
 * activeGuiObject slot, and a release inside the grown hit box flips the tick and sends the action
 * message with 1 or 0. draw chooses the frame pair by tick state, and drawInternal chooses within
 * it by highlight and active state. Sounds and channel are copied from the plain button's defaults
 * at construction.
 */
using Microsoft.Xna.Framework;
namespace Gardatra
{
	/// <summary>
	/// button with two states toggles back and forth
	/// requires at least four images in its scene
	/// optionally a 5th for inactive
	/// </summary>
	internal class cGlaControllerToggleButton : cGlaControllerGuiObject
	{
		/// <summary>
		/// Flipped by a completed click or set by setTicked; it chooses which frame pair draw uses.
		/// </summary>
		private bool bTicked;
		private bool bHighlighted;
		private string actionMsg;

		private string text;
		private Color textColor;
		/// <summary>
		/// Kept after initialise so resetButton can rebuild the state controllers from it.
		/// </summary>
		public cGlaScene pButDef;
		private cGlaControllerScene pNormalNo;
		private cGlaControllerScene pPressedNo;
		private cGlaControllerScene pNormalYes;
		private cGlaControllerScene pPressedYes;
		private cGlaControllerScene pNotActive;

		private cSound pButtonSoundDown;
		private cSound pButtonSoundUp;
		private cSound pButtonSoundActivate;
		/// <summary>
		/// One channel for every sound of this toggle; it takes defbuttonChannel, and the plain
		/// button's separate up-channel default is not used.
		/// </summary>
		private int buttonChannel;

		/// <summary>
		/// Replaces all state controllers with fresh ones on the same frames and starts their child
		/// animations, which initialise does not do. Box and hit box are left as they are, and any
		/// per-scene setters called before this went to the replaced controllers.
		/// </summary>
		public void resetButton()
		{
			if (pButDef != null)
			{
				pNormalNo = new cGlaControllerScene(null, pButDef);
				pPressedNo = new cGlaControllerScene(null, pButDef);
				pNormalYes = new cGlaControllerScene(null, pButDef);
				pPressedYes = new cGlaControllerScene(null, pButDef);
				pNormalNo.setFrame(0);
				pPressedNo.setFrame(1);
				pNormalYes.setFrame(2);
				pPressedYes.setFrame(3);
				pNormalNo.playChildrenAnimation(true);
				pPressedNo.playChildrenAnimation(true);
				pNormalYes.playChildrenAnimation(true);
				pPressedYes.playChildrenAnimation(true);
				// Needs exactly five frames for the inactive look, whereas the plain button
				// accepts three or more.
				if (pButDef.getNumFrames() == 5)
				{
					pNotActive = new cGlaControllerScene(null, pButDef);
					pNotActive.setFrame(4);
					pNotActive.playChildrenAnimation(true);
				}
			}
		}

		/// <summary>
		/// Draws whichever normal/pressed pair draw passes in; unlike the plain button it applies
		/// separate x and y scale and no shrink while highlighted.
		/// </summary>
		private void drawInternal(cGfx2D gfx, cGlaControllerScene pNormal, cGlaControllerScene pPressed)
		{
			if (!bVisible)
			{
				return;
			}
			gfx.pushMatrix(); // save matrix
			gfx.translate(position.x, position.y);
			gfx.rotate(rotation);
			gfx.scale(scale.x, scale.y);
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
				// Text is drawn at the origin with textColor; the inactive branch below uses half
				// its alpha, e.g. 255 becomes 127.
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
					grey.A >>= 1; // half the alpha
					gfx.multColor(grey);
					gfx.drawString(0, 0, 0, text.ToCharArray());
					gfx.popColor();
				}
			}
			gfx.popMatrix(); // restore matrix
		}
		/// <summary>
		/// constructor
		/// </summary>
		/// <param name="pParent"></param>
		/// <param name="p"></param>
		public cGlaControllerToggleButton(cGlaController pParent, cGlaElementGameObj p)
			: base(pParent, p)
		{
			bHighlighted = false;
			bTicked = false;
			pNormalNo = null;
			pPressedNo = null;
			pNormalYes = null;
			pPressedYes = null;
			pNotActive = null;
			textColor = new Color(255, 255, 255, 255);
			pButtonSoundDown = cGlaControllerButton.defpButtonSoundDown;
			pButtonSoundUp = cGlaControllerButton.defpButtonSoundUp;
			buttonChannel = cGlaControllerButton.defbuttonChannel;
		}
		~cGlaControllerToggleButton()
		{
			pButtonSoundDown = null;
			pButtonSoundUp = null;
			pButtonSoundActivate = null;
			pButDef = null;
			pNormalNo = null;
			pPressedNo = null;
			pNormalYes = null;
			pPressedYes = null;
			pNotActive = null;
			actionMsg = null;
			text = null;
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
				// While holding the press, the highlight tracks the hit box grown by inflate(16).
				bHighlighted = isPointOverEx(getMousePosLocal());
				if (GardatraSystem.IsButtonJustReleased(1))
				{
					// A release inside the grown box flips the tick and reports the new state: an
					// unticked toggle sends 1, a ticked one sends 0. Outside it, the press is
					// dropped and nothing changes.
					if (isPointOverEx(getMousePosLocal()))
					{
						bTicked = !bTicked;
						if (bTicked)
						{
							sendMsg(new cGardatraMsg(actionMsg, this, 1));
						}
						else
						{
							sendMsg(new cGardatraMsg(actionMsg, this, 0));
						}

					}
					activeGuiObject = null;
					bHighlighted = false;
				}
				// Gaining the highlight plays the down sound and losing it plays the up sound, so
				// a release inside also ends with the up sound.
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
				// A press inside the plain hit box claims the shared slot, replacing any object
				// held there, and plays the down sound.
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
			// The tick picks the yes or no frame pair; visibility is checked inside drawInternal.
			if (bTicked)
			{
				drawInternal(gfx, pNormalYes, pPressedYes);
			}
			else
			{
				drawInternal(gfx, pNormalNo, pPressedNo);
			}

		}
		public override void initialise()
		{
			text = getSrcGameObj().getPropString("Text");
			actionMsg = getSrcGameObj().getPropString("Action");
			pButDef = getSrcGameObj().getPropRefScene("Button");

			if (pButDef != null)
			{
				pNormalNo = new cGlaControllerScene(null, pButDef);
				pPressedNo = new cGlaControllerScene(null, pButDef);
				pNormalYes = new cGlaControllerScene(null, pButDef);
				pPressedYes = new cGlaControllerScene(null, pButDef);
				pNormalNo.setFrame(0);
				pPressedNo.setFrame(1);
				pNormalYes.setFrame(2);
				pPressedYes.setFrame(3);
				if (pButDef.getNumFrames() == 5)
				{
					pNotActive = new cGlaControllerScene(null, pButDef);
					pNotActive.setFrame(4);
				}
				// hitBox refers to this same box object until a control rectangle named hitbox
				// replaces it with its own frame-0 box.
				box = pNormalNo.getBounds();
				hitBox = box;
				// check for override?
				cGlaElementRectangle pHitBox = pButDef.findControlRect("hitbox");
				if (pHitBox != null)
				{
					hitBox = pHitBox.getAABox(0);
				}
				// Falls back to the button scene's own Action property when the game object gives
				// none.
				if (actionMsg.Length == 0)
				{
					actionMsg = pButDef.getPropString("Action");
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
		/// <summary>
		/// Sets the tick without a message or sound; if this toggle held the press, it gives it up
		/// so a release in progress cannot flip the new state back.
		/// </summary>
		public void setTicked(bool b)
		{
			if (bTicked != b)
			{
				bTicked = b;
				if (activeGuiObject == this)
				{
					activeGuiObject = null;
				}
			}
		}
		public bool isTicked()
		{
			return bTicked;
		}

		/// <summary>
		/// Applies the alpha to every state scene that exists and to the text colour.
		/// </summary>
		public override void setAlpha(byte alpha)
		{
			// run through scene 
			if (pNormalNo != null)
			{
				pNormalNo.setAlpha(alpha);
			}
			if (pPressedNo != null)
			{
				pPressedNo.setAlpha(alpha);
			}
			if (pNormalYes != null)
			{
				pNormalYes.setAlpha(alpha);
			}
			if (pPressedYes != null)
			{
				pPressedYes.setAlpha(alpha);
			}
			if (pNotActive != null)
			{
				pNotActive.setAlpha(alpha);
			}
			textColor.A = alpha;
		}
		/// <summary>
		/// Overrides this toggle's down and up sounds, with one channel for both.
		/// </summary>
		private void setButtonSound(cSound pSoundDown, cSound pSoundUp, int channel)
		{
			pButtonSoundDown = pSoundDown;
			pButtonSoundUp = pSoundUp;
			buttonChannel = channel;
		}

		/// <summary>
		/// States 0, 1 and 2 play the down, up and activate sounds on the same channel; other
		/// values or a null sound play nothing.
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
					GardatraAudio.PlaySfxOnChannel(buttonChannel, pButtonSoundUp);
				}
			}
			else if (state == 2) // activate
			{
				if (pButtonSoundActivate != null)
				{
					GardatraAudio.PlaySfxOnChannel(buttonChannel, pButtonSoundActivate);
				}
			}
		}

		/// <summary>
		/// Sets the font on the source element of the named text box in each state scene; the other
		/// setters act on the controller itself.
		/// </summary>
		public void setTextBoxFont(string textboxname, cFont f)
		{
			if (pNormalNo != null)
			{
				cGlaElementTextBox ptb = pNormalNo.getElement(textboxname).getSrc() as cGlaElementTextBox;
				if (ptb != null)
				{
					ptb.setFont(f);
				}
			}
			if (pPressedNo != null)
			{
				cGlaElementTextBox ptb = pPressedNo.getElement(textboxname).getSrc() as cGlaElementTextBox;
				if (ptb != null)
				{
					ptb.setFont(f);
				}
			}
			if (pNormalYes != null)
			{
				cGlaElementTextBox ptb = pNormalYes.getElement(textboxname).getSrc() as cGlaElementTextBox;
				if (ptb != null)
				{
					ptb.setFont(f);
				}
			}
			if (pPressedYes != null)
			{
				cGlaElementTextBox ptb = pPressedYes.getElement(textboxname).getSrc() as cGlaElementTextBox;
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

		/// <summary>
		/// Sets z-depth on the named text-box controller in each of the five state scenes, skipping
		/// scenes where it is not one.
		/// </summary>
		public void setTextBoxZDepth(string textboxname, int z)
		{
			if (pNormalNo != null)
			{
				cGlaControllerTextBox ptb = pNormalNo.getElement(textboxname) as cGlaControllerTextBox;
				if (ptb != null)
				{
					ptb.setZDepth(z);
				}
			}
			if (pPressedNo != null)
			{
				cGlaControllerTextBox ptb = pPressedNo.getElement(textboxname) as cGlaControllerTextBox;
				if (ptb != null)
				{
					ptb.setZDepth(z);
				}
			}
			if (pNormalYes != null)
			{
				cGlaControllerTextBox ptb = pNormalYes.getElement(textboxname) as cGlaControllerTextBox;
				if (ptb != null)
				{
					ptb.setZDepth(z);
				}
			}
			if (pPressedYes != null)
			{
				cGlaControllerTextBox ptb = pPressedYes.getElement(textboxname) as cGlaControllerTextBox;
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

		public void setTextBoxGradient(string textboxname, Color[] pColour)
		{
			if (pNormalNo != null)
			{
				cGlaControllerTextBox ptb = pNormalNo.getElement(textboxname) as cGlaControllerTextBox;
				if (ptb != null)
				{
					ptb.setGradient(pColour);
				}
			}
			if (pPressedNo != null)
			{
				cGlaControllerTextBox ptb = pPressedNo.getElement(textboxname) as cGlaControllerTextBox;
				if (ptb != null)
				{
					ptb.setGradient(pColour);
				}
			}
			if (pNormalYes != null)
			{
				cGlaControllerTextBox ptb = pNormalYes.getElement(textboxname) as cGlaControllerTextBox;
				if (ptb != null)
				{
					ptb.setGradient(pColour);
				}
			}
			if (pPressedYes != null)
			{
				cGlaControllerTextBox ptb = pPressedYes.getElement(textboxname) as cGlaControllerTextBox;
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

		/// <summary>
		/// Uses setScale on the controller, where the plain button's version calls setTextScale.
		/// </summary>
		public void setTextBoxScale(string textboxname, cVec2f sc)
		{
			if (pNormalNo != null)
			{
				cGlaControllerTextBox ptb = pNormalNo.getElement(textboxname) as cGlaControllerTextBox;
				if (ptb != null)
				{
					ptb.setScale(sc);
				}
			}
			if (pPressedNo != null)
			{
				cGlaControllerTextBox ptb = pPressedNo.getElement(textboxname) as cGlaControllerTextBox;
				if (ptb != null)
				{
					ptb.setScale(sc);
				}
			}
			if (pNormalYes != null)
			{
				cGlaControllerTextBox ptb = pNormalYes.getElement(textboxname) as cGlaControllerTextBox;
				if (ptb != null)
				{
					ptb.setScale(sc);
				}
			}
			if (pPressedYes != null)
			{
				cGlaControllerTextBox ptb = pPressedYes.getElement(textboxname) as cGlaControllerTextBox;
				if (ptb != null)
				{
					ptb.setScale(sc);
				}
			}
			if (pNotActive != null)
			{
				cGlaControllerTextBox ptb = pNotActive.getElement(textboxname) as cGlaControllerTextBox;
				if (ptb != null)
				{
					ptb.setScale(sc);
				}
			}
		}
		/// <summary>
		/// Changes the text inside the scenes' named text box, separate from the toggle's own text
		/// drawn by drawInternal.
		/// </summary>
		public void setTextBoxText(string textboxname, string text)
		{
			if (pNormalNo != null)
			{
				cGlaControllerTextBox ptb = pNormalNo.getElement(textboxname) as cGlaControllerTextBox;
				if (ptb != null)
				{
					ptb.setText(text);
				}
			}

			if (pPressedNo != null)
			{
				cGlaControllerTextBox ptb = pPressedNo.getElement(textboxname) as cGlaControllerTextBox;
				if (ptb != null)
				{
					ptb.setText(text);
				}
			}
			if (pNormalYes != null)
			{
				cGlaControllerTextBox ptb = pNormalYes.getElement(textboxname) as cGlaControllerTextBox;
				if (ptb != null)
				{
					ptb.setText(text);
				}
			}

			if (pPressedYes != null)
			{
				cGlaControllerTextBox ptb = pPressedYes.getElement(textboxname) as cGlaControllerTextBox;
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
