/*
 * Runtime controllers turn animated element data into drawable state. Each setFrame samples the
 * source element's tracks, either at an integer frame or between frames using a fraction, and
 * writes the results into inherited fields such as position, rotation, scale, color and depth.
 * draw then pushes the graphics matrix, Z and colour state, applies those fields, renders and pops
 * the state in reverse order, while getBounds builds an oriented box from the same fields. The
 * textured polygon also derives per-vertex texture coordinates, and the scene element forwards
 * drawing and updates to a nested scene controller. The text box reuses rectangle sizing, and the
 * event element counts down updates before leaving its waiting state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;
using Box2D.XNA;

namespace Gardatra
{
    /// <summary>
    /// Textured polygon whose texture coordinates come from its vertex positions, so the texture
    /// stays fixed in the element's local space while the offset, scale and rotation tracks move
    /// it.
    /// </summary>
    class cGlaControllerPolyTextured : cGlaControllerElement
    {
        #region Members

        /// <summary>
        /// Triangle vertex indices, filled by Triangulate from the scaled points in construct.
        /// </summary>
        List<int> indicies;
        Color[] colors;
        /// <summary>
        /// Texture coordinate for each vertex, rebuilt by updateTextureCoords every time a frame is
        /// set.
        /// </summary>
        cVec2f[] uvs;
        /// <summary>
        /// Polygon vertices in local space, already multiplied by the pointScale given to
        /// construct.
        /// </summary>
        cVec2f[] points;
        cVec2f texScale;
        cVec2f texOffset;
        float texRotation;
        cMaterial material = new cMaterial();
        /// <summary>
        /// Reciprocal of texture size times texScale. Multiplying a point by it maps texture
        /// pixels, stretched by the scale, to the 0 to 1 range.
        /// </summary>
        cVec2f texMult = new cVec2f();
        /// <summary>
        /// Axis-aligned extent of the scaled points, used by getBounds.
        /// </summary>
        cAABox2f localBoundsAA = new cAABox2f();
        cOBox2f bounds = new cOBox2f();

        #endregion

        #region Lifecycle

        public cGlaControllerPolyTextured(cGlaController pParent, cGlaElementPolyTextured p)
            : base(pParent, p)
        {
            construct(pParent, p, 1);
        }

        public cGlaControllerPolyTextured(cGlaController pParent, cGlaElementPolyTextured p, float pointScale)
            : base(pParent, p)
        {
            construct(pParent, p, pointScale);
        }

        ~cGlaControllerPolyTextured()
        {
            indicies.Clear();
            indicies = null;
            colors = null;
            uvs = null;
            points = null;
            material = null;
            localBoundsAA = null;
        }

        /// <summary>
        /// The arrays are sized from the element's point count. setFrame runs before triangulation
        /// and needs points, uvs and colors already allocated, because updateTextureCoords writes
        /// into all three.
        /// </summary>
        public void construct(cGlaController pParent, cGlaElementPolyTextured p, float pointScale)
        {
            pSrcElement = p;
            bActive = false;
            points = new cVec2f[p.getPoints().Count];
            uvs = new cVec2f[p.getPoints().Count];
            colors = new Color[p.getPoints().Count];
            cVec2f[] tempPoints = p.getPoints().ToArray();

            // Invalidated first so the first add sets the box instead of growing it from stale
            // values.
            localBoundsAA.invalidate();
            for (int i = 0; i < p.getPoints().Count; i++)
            {
                // Example: a point (10, 4) with pointScale 2 becomes (20, 8).
                points[i] = tempPoints[i] * pointScale;
                localBoundsAA.add(points[i]);
            }
            setFrame(0);

            indicies = new List<int>();
            Triangulate.triangulate(points.ToList(), indicies);
        }
        #endregion

        public override void setFrame(int frame)
        {
            bActive = getSrcPoly().trkActive.getValue(frame);
            position = getSrcPoly().trkPosition.getValue(frame);
            depth = (int)getSrcPoly().trkDepth.getValue(frame);
            color = getSrcPoly().trkColor.getValue(frame);
            scale.set(1, 1);
            // The texture track is always read at frame 0. The texture must be set before
            // setTextureScale, which divides by the texture's width and height.
            material.setTexture(0, getSrcPoly().trkTexture.getValue(0));
            setTextureOffset(getSrcPoly().trkTextureOffset.getValue(frame));
            setTextureScale(getSrcPoly().trkTextureScale.getValue(frame));
            setTextureRotation(getSrcPoly().trkTextureRotation.getValue(frame));

            // Runs last because it needs the new offset, scale, rotation and colour.
            updateTextureCoords();
        }

        public override void setFrame(int frame, float frac)
        {
            bActive     = getSrcPoly().trkActive.getValue(frame);
            position    = getSrcPoly().trkPosition.getValueF(frame, frac);
            // Depth is interpolated as a float and then truncated toward zero.
            depth = (int)getSrcPoly().trkDepth.getValueF(frame, frac);
            color       = getSrcPoly().trkColor.getValueF(frame, frac);
            scale.set(1, 1);
            material.setTexture(0, getSrcPoly().trkTexture.getValue(0));
            setTextureOffset(getSrcPoly().trkTextureOffset.getValueF(frame, frac));
            setTextureScale(getSrcPoly().trkTextureScale.getValueF(frame, frac));
            setTextureRotation(getSrcPoly().trkTextureRotation.getValueF(frame, frac));

            updateTextureCoords();
        }

        /// <summary>
        /// Only depth and position are applied here. The points are already in local space, and
        /// this method does no rotation, no scale, no colour multiply and no bActive check.
        /// </summary>
        public override void        draw(cGfx2D gfx)
        {
            gfx.pushMatrix();
            gfx.pushZ();
            gfx.translateZ(depth);
            gfx.translate(position);
            gfx.fillPoly(points, colors, uvs, material.getTexture(0), colors.Length);
            gfx.popZ();
            gfx.popMatrix();
        }

        public override cOBox2f getBounds()
        {
            // Example: points spanning x 0 to 10 give a half width of 5 and a centre 5 units to
            // the right of position.
            bounds.hsize = localBoundsAA.getSize() * 0.5f;
            bounds.pos = position + localBoundsAA.getCentre();
            return bounds;
        }

        public cGlaElementPolyTextured getSrcPoly()
        {
            return pSrcElement as cGlaElementPolyTextured;
        }

        public void updateTextureCoords()
        {
            // Each uv is the local point rotated by texRotation degrees, multiplied by texMult and
            // shifted by texOffset. Example: with a 256 pixel wide texture, texScale.x 2 and no
            // rotation or offset, texMult.x is 1/512, so a point at x 128 gets u 0.25. Every
            // vertex also takes the controller's single colour.
            for (int i = 0; i < points.Length; i++)
            {
                uvs[i] = new cVec2f(points[i]);
                // A rotation of zero skips the rotate call.
                if (texRotation != 0)
                    uvs[i].rotate(MathHelper.ToRadians(texRotation));
                uvs[i] *= texMult;
                uvs[i] += texOffset;
                colors[i] = color;
            }
        }

        /// <summary>
        /// Sets the offset of the texture, offset is measured from 0 to 1
        /// </summary>
        public void setTextureOffset(cVec2f to)
        {
            texOffset = to;
        }

        /// <summary>
        /// Sets the offset of the texture, offset is measured in pixels of the texture
        /// </summary>
        public void setTextureOffsetInPixels(cVec2f to)
        {
            // Pixel offsets are divided by the texture size, so 64 pixels on a 256 wide texture
            // becomes 0.25. A texture must already be set.
            texOffset.x = to.x / material.getTexture(0).Width;
            texOffset.y = to.y / material.getTexture(0).Height;
        }

        public void setTextureScale(cVec2f ts)
        {
            texScale = ts;
            // If a texScale component or a texture dimension is zero, this float division gives
            // infinity.
            texMult.x = 1.0f / (material.getTexture(0).Width * texScale.x);
            texMult.y = 1.0f / (material.getTexture(0).Height * texScale.y);
        }

        public void setTextureRotation(float ro)
        {
            texRotation = ro;
        }
    }

    /// <summary>
    /// Places a nested scene as one element, applying its own transform, colour and depth around
    /// the child scene's drawing.
    /// </summary>
    class cGlaControllerSceneElement : cGlaControllerElement
    {
        #region Members
        cGlaControllerScene ourSceneController;

        int startFrame;
        int currentFrame;
        cOBox2f bounds = new cOBox2f();
        #endregion

        #region Lifecycle
        public cGlaControllerSceneElement(cGlaController pParent, cGlaElementScene p)
            : base(pParent, p)
        {
            // Created once here. setFrame later passes it the scene sampled from the scene
            // reference track.
            ourSceneController = new cGlaControllerScene((cGlaController)this);
        }

        ~cGlaControllerSceneElement()
        {
            ourSceneController = null;
        }
        #endregion

        public override void        setFrame(int frame)
        {
            currentFrame = frame;
            // The element is active only when the track says so and bEnabled is also set.
            bActive = getSrcSceneObj().trkActive.getValue(frame) && bEnabled;
            position = getSrcSceneObj().trkPosition.getValue(frame);
            // The rotation track holds degrees. The value is converted to radians and negated, so
            // 90 becomes about -1.571.
            rotation = -MathHelper.ToRadians(getSrcSceneObj().trkRotation.getValue(frame));
            scale = getSrcSceneObj().trkScale.getValue(frame);
            pivot = getSrcSceneObj().trkPivot.getValue(frame);
            color = getSrcSceneObj().trkColor.getValue(frame);
            depth = (int)getSrcSceneObj().trkDepth.getValue(frame);
            cGlaScene scene = getSrcSceneObj().trkSceneRef.getValue(frame);
            ourSceneController.setScene(scene);
        }

        public override void        setFrame(int frame, float frac)
        {
            currentFrame = frame;
            bActive     = getSrcSceneObj().trkActive.getValue(frame) && bEnabled;
            position    = getSrcSceneObj().trkPosition.getValueF(frame, frac);
            rotation    = -MathHelper.ToRadians(getSrcSceneObj().trkRotation.getValueF(frame, frac));
            scale       = getSrcSceneObj().trkScale.getValueF(frame, frac);
            pivot       = getSrcSceneObj().trkPivot.getValueF(frame, frac);
            color       = getSrcSceneObj().trkColor.getValueF(frame, frac);
            depth       = (int)getSrcSceneObj().trkDepth.getValueF(frame, frac);
            // Scene references are not interpolated: the fraction is ignored for this track, as it
            // is for trkActive.
            cGlaScene scene = getSrcSceneObj().trkSceneRef.getValue(frame);
            ourSceneController.setScene(scene);
        }

        public override void        draw(cGfx2D gfx)
        {
            if (bActive)
            {
                gfx.pushMatrix();
                gfx.pushColor();
                gfx.pushZ();

                // The order is position, rotation, negative pivot, then scale, and it matches
                // drawBounds so drawn content and bounds line up. Changing the order in one method
                // without the other misaligns them.
                gfx.translateZ(depth);
                gfx.translate(position.x, position.y);
                gfx.rotate(rotation);
                gfx.translate(-pivot.x, -pivot.y);
                gfx.scale(scale.x, scale.y);
                gfx.multColor(color);
                // Child drawing inherits this transform, the multiplied colour and the Z offset
                // until the pops below.
                ourSceneController.draw(gfx);

                gfx.popZ();
                gfx.popColor();
                gfx.popMatrix();
            }
        }

        /// <summary>
        /// Draws this element's own box tinted yellow, then the children's bounds under the same
        /// transform as draw, without the colour and Z pushes.
        /// </summary>
        public override void drawBounds(cGfx2D gfx, cOBox2f viewBounds)
        {
            gfx.pushColor();
            gfx.multColor(Color.Yellow);
            base.drawBounds(gfx, viewBounds);
            gfx.popColor();

            gfx.pushMatrix();
            gfx.translate(position.x, position.y);
            gfx.rotate(rotation);
            gfx.translate(-pivot.x, -pivot.y);
            gfx.scale(scale.x, scale.y);

            ourSceneController.drawBounds(gfx, viewBounds);

            gfx.popMatrix();
        }

        public override cOBox2f     getBounds()
        {
            cAABox2f childBounds = ourSceneController.getBounds();

            // The child box centre is added without scaling or rotation, the half size is scaled,
            // and the rotated box is then shifted by minus pivot. Example: children spanning 0 to
            // 100 in x at scale 2 give a half width of 100.
            bounds.pos = position + childBounds.getCentre();
            bounds.hsize.x = scale.x * childBounds.getSizeX() * 0.5f;
            bounds.hsize.y = scale.y * childBounds.getSizeY() * 0.5f;
            bounds.rotation.setRotation(rotation);
            bounds.translate(-pivot);

            return bounds;
        }

        public override void setColor(Color col)
        {
            color = col;
        }

        Color getColor()
        {
            return color;
        }

        public override void setAlpha(byte alpha)
        {
            color.A = alpha;
        }
        public override void        update()
        {
            // Nested scene updates run only while the element is active.
            if (bActive)
            {
                ourSceneController.update();
            }
        }

        public void updateAnimation()
        {
            ourSceneController.updateAnimation();
        }

        public void playAnimation(bool bLoop)
        {
            // Forwards with direction 1.
            playAnimation(bLoop, 1);
        }

        public void playAnimation(bool bLoop, int dir)
        {
            ourSceneController.playAnimation(bLoop);
        }

        public cGlaElementScene getSrcSceneObj()                { return (cGlaElementScene)pSrcElement; }
        public cGlaControllerScene getScene()                   { return ourSceneController; }
        public void setScene(cGlaControllerScene scene)         { ourSceneController = scene; }
    }

    /// <summary>
    /// Rectangular region whose size comes from the scale track; its draw renders nothing.
    /// </summary>
    class cGlaControllerRectangle : cGlaControllerElement
    {
        cOBox2f bounds = new cOBox2f();

        public cGlaControllerRectangle(cGlaController pParent, cGlaElementRectangle p)
            : base(pParent, p)
        {
            pSrcElement = p;
            bActive = false;
            // setFrame is virtual, so a derived override such as the text box's runs here, before
            // the derived constructor body.
            setFrame(0);
        }
        
        /// <summary>
        /// Sets the current frame of this object using integer math
        /// </summary>
        public override void        setFrame(int frame)
        {
            bActive = getSrcRectangle().trkActive.getValue(frame) && bEnabled;

            position = getSrcRectangle().trkPosition.getValue(frame);

            rotation = -MathHelper.ToRadians(getSrcRectangle().trkRotation.getValue(frame));
            scale = getSrcRectangle().trkScale.getValue(frame);
        }

        public override void draw(cGfx2D gfx)
        {
        }

        public override cOBox2f getBounds()
        {
            // The scale is the full width and height. A scale of 200 by 50 gives half sizes of 100
            // and 25, centred on position.
            bounds.hsize.x = scale.x * 0.5f;
            bounds.hsize.y = scale.y * 0.5f;
            bounds.rotation.setRotation(rotation);
            bounds.pos = position;

            return bounds;
        }

        public cGlaElementRectangle getSrcRectangle() { return (cGlaElementRectangle)pSrcElement; }
    }

    class cGlaControllerTextBox : cGlaControllerRectangle
    {
        private String text;
        private cFormatedText ftext;
        /// <summary>
        /// Scale applied to the rendered glyphs, separate from the rectangle size held in scale.
        /// </summary>
        private cVec2f textScale;
        /// <summary>
        /// Gradient colours passed to the string drawing calls; by default these are two white
        /// entries.
        /// </summary>
        private Color[] pColor;
        private cGlaElementTextBox textBox;
        
        public cGlaControllerTextBox(cGlaController pParent, cGlaElementTextBox p): base(pParent, p)
        {
            color = p.trkColor.getValue(0);
            anchor = p.anchor;
            text = p.getText();
            textScale = p.getScale();
            textScale = new cVec2f(1.0f, 1.0f);
            pColor = new Color[2];
            textBox = p;
   
            pColor[0] = new Color(255, 255, 255, 255);
            pColor[1] = new Color(255, 255, 255, 255);
        }

        ~cGlaControllerTextBox()
        {
            textBox = null;
            ftext = null;
            text = null;
            pColor = null;
        }

        public void setZDepth(int d)
        {
            // Sets the Z offset used by draw. The rectangle setFrame never writes depth, so this
            // value survives frame changes.
            depth = d;
        }

        public void setTextScale(cVec2f s)
        {
            textScale = s;
        }

        public void setGradient(Color[] col)
        {
            pColor = col;
        }

        public override void        draw(cGfx2D gfx)
        {
            if (bActive)
            {
                // This local shadows the inherited scale field, which is why the rectangle size
                // below is read through this.scale. A source scale with both components zero
                // leaves textScale unchanged.
                cVec2f scale = textBox.getScale();
                if (scale.x != 0 || scale.y != 0)
                    textScale = textBox.getScale();

                cVec2f newPos = new cVec2f(position);
                // Anchor bits shift the origin by half the rectangle size. Bit 1 decreases x, bit
                // 2 increases x only when bit 1 is clear, and bit 16 decreases y. Example: width
                // 200 with bit 1 set moves x back by 100.
                if ((anchor & 1) != 0)
                    newPos.x -= this.scale.x * 0.5f;
                else if ((anchor & 2) != 0)
                    newPos.x += this.scale.x * 0.5f;

                if ((anchor & 16) != 0)
                    newPos.y -= this.scale.y * 0.5f;

                gfx.pushMatrix();
                gfx.pushZ();
                gfx.translateZ(depth);
                gfx.translate(newPos.x, newPos.y);
                // Text scale is applied before rotation.
                gfx.scale(textScale);
                gfx.rotate(rotation);
                gfx.pushColor();
                gfx.multColor(color);

                // If the element has no font, the font already set on gfx stays in use.
                if ((pSrcElement as cGlaElementTextBox).getFont() != null)
                {
                    gfx.setFont((pSrcElement as cGlaElementTextBox).getFont());
                }

                // The formatted path is used only when setText has built wrapped text with more
                // than one line. Otherwise the raw text is drawn as one string.
                if (ftext != null && ftext.lines.Count > 1)
                    gfx.drawStringGradientFormatted((uint)anchor, ftext, pColor);
                else
                    gfx.drawGradientString((uint)anchor, text.ToCharArray(), pColor);

                gfx.popColor();
                gfx.popZ();
                gfx.popMatrix();
            }
        }

        public override void setFrame(int frame)
        {
            // Colour comes from the text box's own track; the rectangle base then sets activity,
            // position, rotation and size.
            color = (getSrc() as cGlaElementTextBox).trkColor.getValue(frame);
            base.setFrame(frame);
        }

        String getText()
        {
            return text;
        }

        public void setText(String s)
        {
            // Unchanged text skips rebuilding. The wrapping width is the rectangle width truncated
            // to an integer, and no formatted text is built when the element has no font.
            if (this.text != s)
            {
                this.text = s;
                if ((pSrcElement as cGlaElementTextBox).getFont() != null)
                    ftext = new cFormatedText((pSrcElement as cGlaElementTextBox).getFont(), (int)scale.x, text);
            }
        }
    }

    class cGlaControllerEvent : cGlaControllerElement
    {
        enum eGlaState
        {
            STATE_WAITING,
            STATE_NORMAL,
            STATE_DONE
        };

        /// <summary>
        /// Updates left before leaving the waiting state, taken from the element's event wait.
        /// </summary>
        int waitCounter;
        /// <summary>
        /// Holds an eGlaState value; the default 0 is STATE_WAITING.
        /// </summary>
        int state;

        public cGlaControllerEvent(cGlaController pParent, cGlaElementEvent p) : base(pParent, p)
        {
            waitCounter = getSrcEvent().getEventWait();
        }

        public override void update()
        {
            if (state == (int)eGlaState.STATE_WAITING)
            {
                // The counter is decremented before the comparison. A wait of 3 switches state on
                // the third update, and a wait of 0 or less switches on the first.
                if (--waitCounter <= 0)
                {
                    state = (int)eGlaState.STATE_NORMAL;
                }
            }
        }
        
        /// <summary>
        /// Messages have no effect on this controller.
        /// </summary>
        public override void OnMessage(cGardatraMsg msg)
        {
        }

        cGlaElementEvent getSrcEvent()
        {
            return pSrcElement as cGlaElementEvent;
        }

        
    }
}
