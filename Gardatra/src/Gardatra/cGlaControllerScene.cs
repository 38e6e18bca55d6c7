/*
 * Turns a cGlaScene's element list into controller objects and drives them through building,
 * per-tick update, drawing, lookup by name and frame animation. setElements files each controller
 * in all_elements, which sets update and draw order, and also in scene_elements for nested scenes
 * or non_scene_elements otherwise. updateAnimation advances this scene's frame, pushes it to every
 * element through setFrame, then steps the nested scenes. Element messages climb the parent chain
 * and are stored in the root scene's mh, which update clears each tick. cGlaControllerElement is
 * the do-nothing base that the element controllers extend.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

namespace Gardatra
{
    class cGlaControllerScene : cGlaController
    {
        /// <summary>
        /// Source scene; setElements and the frame methods call getNumFrames on it, so it must be
        /// set before elements are built or frames are changed.
        /// </summary>
        cGlaScene pSrcScene;
        /// <summary>
        /// True when the scene FPS differs from 30, so animation steps animFrameF by animSpeedF
        /// instead of stepping whole frames.
        /// </summary>
        bool bFractionalAnimation;

        /// <summary>
        /// Fractional play position; animFrame is its floor and animFrameFrac the remainder.
        /// </summary>
        float animFrameF;	
        float animFrameFrac;
        float animSpeedF;

        int animFrame;
        /// <summary>
        /// Passes completed, by wrapping or by stopping, since the last playAnimation.
        /// </summary>
        int numTimesRun;
        /// <summary>
        /// Step direction; the integer path adds it to animFrame on each update.
        /// </summary>
        int animateDir;
        bool bLooping;
        bool bAnimating;

        /// <summary>
        /// Receives messages when this scene has no parent; cleared at the start of update and in
        /// resetGUI.
        /// </summary>
        public cGardatraMsgHandler mh = new cGardatraMsgHandler();

        private List<cGlaControllerElement> all_elements = new List<cGlaControllerElement>();
        private List<cGlaControllerSceneElement> scene_elements = new List<cGlaControllerSceneElement>();
        private List<cGlaControllerElement> non_scene_elements = new List<cGlaControllerElement>();

        /// <summary>
        /// Reused by getBounds, which returns this same instance on every call.
        /// </summary>
        cAABox2f bounds = new cAABox2f();

        cParticleManager2D pParticleManager;


        /// <summary>
        /// Chooses a controller by the element's runtime type. The multi-sprite test starts a new
        /// if, so when pe is a cGlaElementMultiSprite it replaces any controller the first chain
        /// picked. Game objects are matched by exact template name ("Button", "Toggle Button",
        /// "Slider"). Any other type or name returns null, which setElements skips.
        /// </summary>
        cGlaControllerElement createControllerFor(cGlaElement pe)
        {
            cGlaControllerElement rtn = null;
            if (pe is cGlaElementSprite)
            {
                rtn = new cGlaControllerSprite(this, (cGlaElementSprite)pe);
            }
            else if (pe is cGlaElementTextBox)
            {
                rtn = new cGlaControllerTextBox(this, (cGlaElementTextBox)pe);
            }
            else if (pe is cGlaElementRectangle)
            {
                rtn = new cGlaControllerRectangle(this, (cGlaElementRectangle)pe);
            }
            else if (pe is cGlaElementScene)
            {
                rtn = new cGlaControllerSceneElement(this, (cGlaElementScene)pe);
            }
            else if (pe is cGlaElementPolyTextured)
            {
                rtn = new cGlaControllerPolyTextured(this, (cGlaElementPolyTextured)pe);
            }
            else if (pe is cGlaElementEvent)
            {
                rtn = new cGlaControllerEvent(this, (cGlaElementEvent)pe);
            }
            if (pe is cGlaElementMultiSprite)
            {
                rtn = new cGlaControllerMultiSprite(this, (cGlaElementMultiSprite)pe);
            }
            else if (pe is cGlaElementGameObj)
            {
                cGlaElementGameObj gameObjElement = (cGlaElementGameObj)pe;
                String tName = gameObjElement.getTemplateName();
                if (tName == "Button")
                {
                    rtn = new cGlaControllerButton(this, gameObjElement);
                }
                else if (tName == "Toggle Button")
                {
                    rtn = new cGlaControllerToggleButton(this, gameObjElement);
                }
                else if (tName == "Slider")
                {
                    rtn = new cGlaControllerSlider(this, gameObjElement);
                }
            }
            return rtn;
        }

        public cGlaControllerScene(cGlaController pParent):base(pParent)
        {
            pSrcScene=null;
            bLooping=false;
            animFrame=0;
            numTimesRun=0;
            bAnimating=false;
            pParticleManager=null;
            animFrameF = 0;
            animFrameFrac = 0;
            animSpeedF = 0;
            bFractionalAnimation=false;
        }

        public cGlaControllerScene(cGlaController pParent, cGlaScene pScene):base(pParent)
        {
            // Cleared before setScene so that its same-scene check compares against null and the
            // build runs for any non-null pScene.
            pSrcScene = null;
            bLooping = false;
            animFrame = 0;
            numTimesRun = 0;
            bAnimating = false;
            animFrameF = 0;
            animFrameFrac = 0;
            animSpeedF = 0;
            pParticleManager = null;
            bFractionalAnimation = false;

            setScene(pScene);
        }

        public cGlaControllerScene(cGlaController parent, List<cGlaElement> elements, cGlaScene srcScene): base(parent)
        {
            // Must be set before setElements, which calls pSrcScene.getNumFrames() for each
            // controller.
            pSrcScene = srcScene;
            bLooping = false;
            animFrame = 0;
            numTimesRun = 0;
            bAnimating = false;
            animateDir = 1;
            pParticleManager = null;
            animFrameF = 0;
            animFrameFrac = 0;
            animSpeedF = 0;
            bFractionalAnimation = false;

            setElements(elements);
        }

        ~cGlaControllerScene()
        {
            for (int i = 0; i < all_elements.Count(); i++)
            {
                all_elements[i] = null;
            }
            all_elements.Clear();
            all_elements = null;
            for (int i = 0; i < scene_elements.Count(); i++)
            {
                scene_elements[i] = null;
            }
            scene_elements.Clear();
            scene_elements = null;
            for (int i = 0; i < non_scene_elements.Count(); i++)
            {
                non_scene_elements[i] = null;
            }
            non_scene_elements.Clear();
            non_scene_elements = null;
            pParticleManager = null;
            pSrcScene = null;
            mh = null;
        }

        private void destroyElements() {
            all_elements.Clear();
            scene_elements.Clear();
            non_scene_elements.Clear();
        }

        /// <summary>
        /// Passing the current scene returns early and keeps the existing controllers and their
        /// state. A different scene discards every controller and builds new ones. A null pScene
        /// that differs from the current scene throws a NullReferenceException at getElements.
        /// </summary>
        public void setScene(cGlaScene pScene)
        {
            if (pScene == pSrcScene)
            {
                return;
            }
            pSrcScene = pScene;
            setElements(pSrcScene.getElements());
        }

        /// <summary>
        /// Rebuilds all controllers even when pScene is already the current scene.
        /// </summary>
        public void setSceneUnsafe(cGlaScene pScene)
        {
            pSrcScene = pScene;
            setElements(pSrcScene.getElements());
        }

        /// <summary>
        /// Works in two passes: every controller is created and filed first, and only then
        /// initialised and given the frame count. As a result, all siblings are already in
        /// all_elements when any controller's initialise runs.
        /// </summary>
        private void setElements(List<cGlaElement> elements)
        {
            // Drops the previous controllers; nothing carries over into the new set.
            destroyElements();
            foreach (cGlaElement element in elements)
            {
                cGlaControllerElement e = createControllerFor(element);
                if (e != null)
                {
                    all_elements.Add(e);
                    if (e is cGlaControllerSceneElement)
                    {
                        scene_elements.Add((cGlaControllerSceneElement)e);
                    }
                    else
                    {
                        non_scene_elements.Add(e);
                    }
                }
            }
            foreach (cGlaControllerElement e in all_elements)
            {
                e.initialise();
                e.checkUpdates(pSrcScene.getNumFrames());
            }
        }

        /// <summary>
        /// Particles update first. Messages are cleared before the elements update, so messages
        /// sent during this update stay readable in mh until the next update call.
        /// </summary>
        public void update()
        {
            if (pParticleManager != null)
            {
                pParticleManager.update();
            }
		    mh.clearMsgs();
            foreach (cGlaControllerElement e in all_elements)
            {
                e.update();
            }
        }

        /// <summary>
        /// Advances only the nested scenes and leaves this scene's own frame alone.
        /// </summary>
        public void updateChildrenAnimation()
        {
            foreach (cGlaControllerSceneElement e in scene_elements)
            {
                e.updateAnimation();
            }
        }

        /// <summary>
        /// Position and rotation are applied inside push/pop pairs, so element drawing cannot leak
        /// transform or colour state into later draws. Elements draw in all_elements order, which
        /// is the source element order.
        /// </summary>
        public void draw(cGfx2D gfx)
        {
            gfx.pushColor();
            gfx.pushMatrix();
            gfx.translate(position.x, position.y);
            gfx.rotate(rotation);
            foreach (cGlaControllerElement e in all_elements)
            {
                e.draw(gfx);
            }
            gfx.popMatrix();
            gfx.popColor();
        }
        
        public void draw(cGfx2D gfx, cOBox2f viewBounds)
        {
            gfx.pushColor();
            gfx.pushMatrix();
            gfx.translate(position.x, position.y);
            gfx.rotate(rotation);
            foreach (cGlaControllerElement e in all_elements)
            {
                // An element is drawn only if its oriented box overlaps viewBounds.
                if (viewBounds.overlaps(e.getBounds())) {
                    e.draw(gfx, viewBounds);
                }
            }
            gfx.popMatrix();
            gfx.popColor();
        }

        public void drawBounds(cGfx2D gfx, cOBox2f viewBounds)
        {
            gfx.pushColor();
            gfx.pushMatrix();
            gfx.translate(position.x, position.y);
            gfx.rotate(rotation);
            // Tints every element's bounds red; popColor restores the caller's colour afterwards.
            gfx.multColor(Microsoft.Xna.Framework.Color.Red);
            foreach (cGlaControllerElement e in all_elements)
            {
                if (viewBounds.overlaps(e.getBounds()))
                {
                    e.drawBounds(gfx, viewBounds);
                }
            }
            gfx.popMatrix();
            gfx.popColor();
        }

        public override string getName()
        {
            return pSrcScene.getName();
        }

        public cGlaScene getSrcScene()
        {
            return pSrcScene;
        }

        /// <summary>
        /// A nested scene forwards the message and stores nothing; only a scene with no parent
        /// records it in its own mh.
        /// </summary>
        public override void sendMsg(cGardatraMsg msg)
        {
            if (pParent != null)
            {
                pParent.sendMsg(msg);
                return;
            }
            mh.msgReceived(msg);
        }

        /// <summary>
        /// Linear search by name: with duplicate names the first in source order wins, and no match
        /// returns null.
        /// </summary>
        public cGlaControllerElement getElement(String name)
        {
            foreach (cGlaControllerElement e in all_elements)
            {
                if (e.getName() == name)
                    return e;
            }
            return null;
        }

        public cGlaControllerSprite getSprite(String name)
        {
            cGlaControllerElement e = getElement(name);
            return cGardatraObj.cast<cGlaControllerSprite>(e);
        }

        public cGlaControllerGuiObject getGuiObject(String name)
        {
            cGlaControllerElement e = getElement(name);
            return cGardatraObj.cast<cGlaControllerGuiObject>(e);
        }

        public cGlaControllerSlider getSlider(String name)
        {
            cGlaControllerElement e = getElement(name);
            return cGardatraObj.cast<cGlaControllerSlider>(e);
        }

        public cGlaControllerButton getButton(String name)
        {
            cGlaControllerElement e = getElement(name);
            return cGardatraObj.cast<cGlaControllerButton>(e);
        }

        public cGlaControllerToggleButton getToggleButton(String name)
        {
            cGlaControllerElement e = getElement(name);
            return cGardatraObj.cast<cGlaControllerToggleButton>(e);
        }

        public cGlaControllerRectangle getRectangle(String name)
        {
            cGlaControllerElement e = getElement(name);
            return cGardatraObj.cast<cGlaControllerRectangle>(e);
        }

        public cGlaControllerTextBox getTextBox(String name)
        {
            cGlaControllerElement e = getElement(name);
            return cGardatraObj.cast<cGlaControllerTextBox>(e);
        }

        public cGlaControllerSceneElement getScene(String name)
        {
            cGlaControllerElement e = getElement(name);
            return cGardatraObj.cast<cGlaControllerSceneElement>(e);
        }

        private cGlaControllerMultiSprite getMultiSprite(String name)
        {
            cGlaControllerElement e = getElement(name);

            return cGardatraObj.cast<cGlaControllerMultiSprite>(e);
        }

        private cGlaControllerSceneElement getSceneElement(String name)
        {
            cGlaControllerElement e = getElement(name);

            return cGardatraObj.cast<cGlaControllerSceneElement>(e);
        }

        public void setFrame(int f)
        {
            // Clamped to the scene's frame range; with 10 frames, f = 12 gives 9 and f = -3 gives
            // 0.
            animFrame = GardatraMath.Clamp<int>(f, 0, pSrcScene.getNumFrames() - 1);
            foreach (cGlaControllerElement e in all_elements)
            {
                e.setFrame(animFrame);
            }
        }

        /// <summary>
        /// Same clamp as above; frac is passed to each element unchanged.
        /// </summary>
        public void setFrame(int f, float frac)
        {
            f = GardatraMath.Clamp<int>(f, 0, pSrcScene.getNumFrames() - 1);
            animFrame = f;
            foreach (cGlaControllerElement e in all_elements)
            {
                e.setFrame(f, frac);
            }
        }

        /// <summary>
        /// Rebuilds the shared bounds from scratch on each call, invalidating them and then adding
        /// each element's oriented box. A caller that keeps the returned box will see it change on
        /// the next call.
        /// </summary>
        public cAABox2f getBounds()
        {
            bounds.invalidate();
            foreach (cGlaControllerElement e in all_elements)
            {
                bounds.add(e.getBounds());
            }

            return bounds;
        }

        public void setAlpha(byte alpha)
        {
            foreach (cGlaControllerElement e in all_elements)
            {
                e.setAlpha(alpha);
            }
        }

        public void setColor(Color col)
        {
            foreach (cGlaControllerElement e in all_elements)
            {
                e.setColor(col);
            }
        }

        public List<cGlaControllerElement> getElements()
        {
            return all_elements;
        }

        /// <summary>
        /// Called once per tick. A scene with fewer than two frames never advances, but the nested
        /// scenes at the end are stepped whether or not this one is animating.
        /// </summary>
        public void updateAnimation()
        {
            int nFrames = pSrcScene.getNumFrames();
            if (bAnimating && nFrames > 1)
            {
                // Fractional mode, e.g. 10 frames at speed 2: animFrameF goes from 9 to 11.
                // Looping wraps it to 1; otherwise it stops at 9. Either way one run is counted.
                if (bFractionalAnimation)
                {
                    animFrameF += animSpeedF;

                    if (animateDir > 0f)
                    {
                        float nFramesF = (float)nFrames;
                        if (animFrameF >= nFramesF)
                        {
                            numTimesRun++;
                            if (bLooping == false)
                            {
                                bAnimating = false;
                                animFrameF = nFramesF - 1f;
                            }
                            else
                            {
                                animFrameF -= nFramesF;
                            }
                        }
                    }
                    else
                    {
                        // The backward wrap adds the frame count, so -0.5 in a 10-frame loop
                        // becomes 9.5, which is frame 9 with frac 0.5.
                        if (animFrameF < 0f)
                        {
                            numTimesRun++;
                            if (bLooping == false)
                            {
                                bAnimating = false;
                                animFrameF = 0f;
                            }
                            else
                            {
                                animFrameF += nFrames;
                            }
                        }
                    }

                    animFrame = (int)Math.Floor(animFrameF);
                    animFrameFrac = animFrameF - (float)animFrame;
                    // No setFrame is sent on the tick that stops the animation, so elements keep
                    // the frame set on the previous tick.
                    if (bAnimating == true)
                    {
                        setFrame(animFrame, animFrameFrac);
                    }
                }
                else
                {
                    // Integer mode, e.g. 5 frames at frame 4 with dir 1: the step to 5 reaches the
                    // end, so looping restarts at 0 and non-looping stays at 4. The wrap jumps to
                    // the first or last frame instead of keeping the overshoot, so dir 2 from
                    // frame 4 also lands on 0.
                    animFrame += animateDir;
                    if (animateDir > 0)
                    {
                        if (animFrame >= nFrames)
                        {
                            numTimesRun++;
                            if (bLooping == false)
                            {
                                bAnimating = false;
                                animFrame = nFrames - 1;
                            }
                            else
                            {
                                animFrame = 0;
                            }
                        }
                    }
                    else
                    {
                        if (animFrame < 0)
                        {
                            numTimesRun++;
                            if (bLooping == false)
                            {
                                bAnimating = false;
                                animFrame = 0;
                            }
                            else
                            {
                                animFrame = nFrames - 1;
                            }
                        }
                    }

                    if (bAnimating == true)
                    {
                        setFrame(animFrame);
                    }
                }
            }
            foreach (cGlaControllerSceneElement e in scene_elements)
            {
                e.updateAnimation();
            }
        }

        /// <summary>
        /// Plays forward.
        /// </summary>
        public void playAnimation(bool bLoop)
        {
            playAnimation(bLoop, 1);
        }

        /// <summary>
        /// Restarts the run count and sets the direction; the step is dir scaled by FPS/30. A 15
        /// FPS scene gives animSpeedF 0.5, so each frame lasts two updates. Exactly 30 FPS uses
        /// whole-frame steps from the current animFrame.
        /// </summary>
        public void playAnimation(bool bLoop, int dir)
        {
            bLooping = bLoop;
            numTimesRun = 0;
            bAnimating = true;
            animateDir = dir;
            animSpeedF = animateDir;
            animFrameFrac = 0;

            float anim_ratio = getSrcScene().getFPS() / 30.0f;
            if (anim_ratio != 1.0f)
            {
                animSpeedF *= anim_ratio;
                bFractionalAnimation = true;
                int nFrames = getSrcScene().getNumFrames();
                // Sets the fractional start point. Forward play from the last frame restarts at 0.
                // Backward play from frame 0 starts at nFrames, so the first step lands inside the
                // last frame (10 - 0.5 = 9.5).
                if (animateDir > 0)
                    animFrameF = (animFrame >= nFrames - 1) ? 0f : (float)animFrame;
                else
                    animFrameF = (animFrame <= 0) ? (float)nFrames : (float)animFrame;
            }
            else
            {
                bFractionalAnimation = false;
            }
            // Nested scenes are started with the same loop flag and direction.
            foreach (cGlaControllerSceneElement e in scene_elements)
            {
                e.playAnimation(bLoop, dir);
            }
        }

        public void playChildrenAnimation(bool bLoop)
        {
            playChildrenAnimation(bLoop, 1);
        }

        public void playChildrenAnimation(bool bLoop, int dir)
        {
            foreach (cGlaControllerSceneElement e in scene_elements)
            {
                e.playAnimation(bLoop, dir);
            }
        }

        /// <summary>
        /// Only resets the animation state and issues no setFrame, so elements keep their current
        /// frame until the next setFrame or animation step. animFrameF is left as it is, but
        /// playAnimation reseeds it from animFrame in fractional mode.
        /// </summary>
        public void resetAnimation()
        {
            bLooping = false;
            animFrame = 0;
            numTimesRun = 0;
            animateDir = 1;
            bAnimating = false;
        }

        /// <summary>
        /// Clears the static GUI state held by cGlaControllerGuiObject and this scene's messages,
        /// then lets every element reset itself.
        /// </summary>
        public override void resetGUI()
        {
            cGlaControllerGuiObject.clearGui();
		    mh.clearMsgs();
            foreach (cGlaControllerElement e in all_elements)
            {
                e.resetGUI();
            }
        }

        public int getFrame()
        {
            return animFrame;
        }

        public float getAnimFrameFrac()
        {
            return animFrameFrac;
        }

        public bool isAnimating()
        {
            return bAnimating;
        }
    }

    /// <summary>
    /// Base for controllers that each wrap one cGlaElement, with every hook doing nothing by
    /// default. The owning scene calls initialise and checkUpdates once after building all
    /// controllers, then update, setFrame and draw as it runs.
    /// </summary>
    class cGlaControllerElement : cGlaController
    {
        protected cGlaElement pSrcElement;

        protected float time;
        /// <summary>
        /// Not set by the constructor, so it starts false until setActive(true) is called.
        /// </summary>
        protected bool bActive;
        protected bool bEnabled;
        protected int anchor;
        protected bool bOutline;
        protected Color color;
        protected Color outlineColor;
        protected cVec2f anchorOffset;

        public cGlaControllerElement(cGlaController pParent, cGlaElement pSrc): base (pParent)
        {
            pSrcElement=pSrc;
            time=0.0f;
            bEnabled=true;
        }

	    ~cGlaControllerElement()
        {
            pSrcElement = null;
        }

        /// <summary>
        /// Shows frame 0 by default; it runs only after every sibling controller exists.
        /// </summary>
        public virtual void initialise()
        {
            setFrame(0);
        }

        public virtual void update()
        {
        }

        /// <summary>
        /// Controllers that do not override this fall back to the plain draw, ignoring viewBounds.
        /// </summary>
        public virtual void draw(cGfx2D gfx, cOBox2f viewBounds)
        {
            draw(gfx);
        }

        public virtual void draw(cGfx2D gfx)
        {
        }

        public override string getName()
        {
            return pSrcElement.getName();
        }

        public cGlaElement getSrc()
        {
            return pSrcElement;
        }

        public virtual void checkUpdates(int numOfFrames)
        {
        }

        public virtual void setFrame(int frame) { }
        public virtual void setFrame(int frame, float frac) { }
        /// <summary>
        /// The default is a freshly constructed cOBox2f, which the scene uses both for culling in
        /// draw and for getBounds.
        /// </summary>
        public virtual cOBox2f getBounds() { return new cOBox2f(); }
        public virtual void setActive(bool b) { bActive = b; }
        public bool isActive() { return bActive; }
        public virtual void setColor(Color col) { }
        public virtual void setAlpha(byte alpha) { }
        public virtual void drawBounds(cGfx2D gfx, cOBox2f viewBounds) { }
    }
}
