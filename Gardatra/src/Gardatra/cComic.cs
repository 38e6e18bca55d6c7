/*
 * Plays an intro comic and then hands over to the game. The owner calls loadResources, then
 * initialise, then update and draw once per frame, and may call skip. initialise builds three
 * scene controllers from the loaded set and enters StateFadeIn. That state's ACTION_UPDATE runs
 * two phases held in comicState and comicCounter. Phase 1 plays the comic for 500 updates while
 * polling the skip menu and releasing Z particles; phase 2 plays the exit fade for 32 more updates
 * and then calls startGame(0).
 */
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;


namespace Gardatra
{
    class cComic
    {
        public int frameCount = 0;
        /// <summary>
        /// Phase of StateFadeIn: 1 while the comic plays, 2 while the exit fade runs. It stays 0
        /// before the state first starts, and then the comic scene is neither animated nor spawning
        /// particles.
        /// </summary>
        private int comicState;
        /// <summary>
        /// Update count within the current phase. Phase 1 ends once it passes 500 and phase 2 once
        /// it passes 32.
        /// </summary>
        private int comicCounter;
        /// <summary>
        /// Set once the comic has been skipped, so the skip menu is no longer updated or polled. It
        /// is cleared again by ACTION_START.
        /// </summary>
        private bool bHasSkip;

        /// <summary>
        /// Particle pool created with 0x400 capacity; the spawn code checks for addParticle
        /// returning null.
        /// </summary>
        public cParticleManager2D particles = new cParticleManager2D(0x400);

        public cStateManager<cComic> states;
        public cGfx2D gfx2d;
        public cResourceSet pRes;
        public cGlaSet pSet;

        public cGlaControllerScene pMenuFadeIn;
        public cGlaControllerScene pMenuComic;
        public cGlaControllerScene pMenuSkip;

        public cSprite spriteZZ;
        public cSprite spriteSparkle;

        public cParicleSprites particleIndiciesSparkle;
        /// <summary>
        /// Sprites the Z particles pick from at random; loadResources adds the z.png sprite to it.
        /// </summary>
        public cParicleSprites particleIndiciesZZZ = new cParicleSprites();

        public int level;

        public cComic(int state)
        {
            pRes = null;
            states = new cStateManager<cComic>(this);
            level = state;
            gfx2d = new cGfx2D(GardatraSystem.GetRenderer());
        }

        /// <summary>
        /// Finalizer removes the shared "Comic" resource set by name and drops references.
        /// unLoadResources suppresses it so the set is not removed a second time.
        /// </summary>
        ~cComic()
        {
            cResourceSet.RemoveResourceSet("Comic");

            gfx2d = null;
            pRes = null;
            pSet = null;
            spriteZZ = null;
            spriteSparkle = null;
            particles = null;
            pMenuComic = null;
            pMenuSkip = null;
            pMenuFadeIn = null;
            states = null;
            if (particleIndiciesSparkle != null)
            {
                particleIndiciesSparkle.deleteAll();
                particleIndiciesSparkle = null;
            }
            if (particleIndiciesZZZ!=null)
            { 
                particleIndiciesZZZ.deleteAll();
                particleIndiciesZZZ = null;
            }
        }

        //-----------------------------------------------------------------------------
        public void loadResources()
        {
            cResourceSet.ResetFileCount();
            // Everything loaded between StartLoading and EndLoading belongs to the "Comic" set,
            // which unLoadResources and the finalizer remove by that name.
            pRes = cResourceSet.StartLoading("Comic", false);
            // pSet must be loaded before initialise, which looks up its scenes.
            pSet = cResourceSet.LoadGlaSet("Content/res/comic/comic.cgla");

            particleIndiciesZZZ.Add(cResourceSet.LoadSprite("Content/res/fx/z.png"));
            cResourceSet.EndLoading();        
        }
        //-----------------------------------------------------------------------------
        public void unLoadResources()
        {
            cResourceSet.RemoveResourceSet("Comic");
            // The set was already removed on the line above, so finalization is suppressed to keep
            // the finalizer from repeating the removal.
            System.GC.SuppressFinalize(this);
            particleIndiciesZZZ.Clear();

            particles.clear();

            // After this, draw cannot run on this instance, because gfx2d is only created in the
            // constructor.
            gfx2d = null;
            pRes = null;
            pSet = null;
        }

        public void initialise()
        {
            frameCount = 0;
            particles.reserve(0x400);
            // findScene needs pSet, so loadResources must have run first.
            pMenuComic = new cGlaControllerScene(null, pSet.findScene("Full"));
            pMenuFadeIn = new cGlaControllerScene(null, pSet.findScene("LevelExit"));
            pMenuSkip = new cGlaControllerScene(null, pSet.findScene("skipmenu3"));

            // The skip menu is drawn outside the comic's scaled matrix, so it is placed in screen
            // pixels at the screen centre.
            pMenuSkip.setPosition(new cVec2f(GardatraSystem.GetScreenWidth()*0.5f, GardatraSystem.GetScreenHeight()*0.5f));
  
            // Hands control to StateFadeIn, whose ACTION_START branch rewinds the comic and resets
            // phase and counter.
            states.gotoState(StateFadeIn);
        }

        //-----------------------------------------------------------------------------
        public void unInitialise()
        {

        }

        //-----------------------------------------------------------------------------
        public void update()
        {
            // frameCount drives the Z spawn timing. Particles update before the state, so
            // particles spawned this frame first move on the next frame.
            frameCount++;
            particles.update();
            states.update();
        }

        //-----------------------------------------------------------------------------
        public void draw()
        {
            // Particles are drawn after the state so they sit on top of the comic; flush then
            // submits the batched drawing.
            gfx2d.setColor(Color.White);
            states.draw();
            particles.draw(gfx2d);
            gfx2d.flush();
        }

        //-----------------------------------------------------------------------------
        public void skip()
        {
            // Only acts while StateFadeIn is the current state; at any other time the call is
            // ignored.
            if (states.getCurState() == new cStateManager<cComic>.StateFunc(StateFadeIn))
            {
                // Same jump as the skip-menu path: the comic moves to frame 190, keeping its
                // sub-frame fraction. A counter of 501 makes the next update (502 > 500) switch to
                // phase 2.
                pMenuComic.setFrame(190, pMenuComic.getAnimFrameFrac());
                comicCounter = 501;
                bHasSkip = true;
            }
        }

        //-----------------------------------------------------------------------------
        public int StateFadeIn(eStateAction action, int param)
        {
            switch (action)
            {
                case eStateAction.ACTION_START:
                    // Reset every time the state is entered, so a replay starts from frame 0 with
                    // the skip menu live.
                    bHasSkip = false;
                    comicState = 1;
                    comicCounter = 0;
                    pMenuComic.setFrame(0);
                    pMenuComic.playAnimation(false);
                    pMenuComic.playChildrenAnimation(true);
                    break;
                case eStateAction.ACTION_END:
                    break;
                case eStateAction.ACTION_UPDATE:
                    if (comicState == 1)
                    {
                        // Counts phase 1 updates; without input the comic ends after 500 of them.
                        comicCounter++;                     
                        if (!bHasSkip)
                        {                       
                            pMenuSkip.update();
                            // Drains every queued menu message. Only "actBack" acts; any other
                            // text is discarded.
                            while (pMenuSkip.mh.hasMsg())
                            {
                                cGardatraMsg msg = pMenuSkip.mh.popMsg();
                                if (msg.getText() == "actBack")
                                {
                                    pMenuComic.setFrame(190, pMenuComic.getAnimFrameFrac());
                                    comicCounter = 501;
                                    bHasSkip = true;
                                }
                            }                    
                        }
                        // After a skip from the menu the counter is already 501, so this fires on
                        // that same update.
                        if (comicCounter > 500)
                        {
                            comicCounter = 0;
                            comicState = 2;
                            // Rewinds and starts the exit fade that ACTION_DRAW shows only in
                            // phase 2.
                            pMenuFadeIn.setFrame(0);
                            pMenuFadeIn.playAnimation(false);
                        }
                    }
                    else if (comicState == 2)
                    {
                        comicCounter++;
                        // Phase 2 lasts 33 updates: startGame(0) is called once the counter
                        // reaches 33.
                        if (comicCounter > 32)
                        {
                            cMainGame.get().startGame(0);
                        } 
                    }
                    // The fade animation advances in every update but is drawn only in phase 2.
                    pMenuFadeIn.updateAnimation();

                    if (comicState > 0)
                    {
                        pMenuComic.updateAnimation();
                        pMenuComic.updateChildrenAnimation();
                    }
                    if (comicState == 1)
                    {
                        // Every 80 frames of frameCount (not comicCounter), a burst of three Z
                        // particles is emitted.
                        if ((frameCount % 80) == 0)
                        {
                            float scale = 1;
                            // Comic coordinates are centred on the origin in a 1024-wide layout,
                            // so scaling by width/1024 and adding the screen centre gives screen
                            // pixels. Example: on a 2048x1536 screen the scale is 2, so an element
                            // at (100, -50) spawns at (200, -100) + (1024, 768) = (1224, 668).
                            // Both axes use the width ratio.
                            scale = (float) ( GardatraSystem.GetScreenWidth()) / ( 1024);
                            cVec2f pos = pMenuComic.getElement("zzz").getPosition();
                            pos *= scale;
                            pos += new cVec2f(GardatraSystem.GetScreenWidth() * 0.5f, GardatraSystem.GetScreenHeight() * 0.5f);

                            // Each Z moves at y velocity -3 with a random sprite and a 60-frame
                            // life. It has a randomised sine sway, grows from size 0 to 1 and
                            // fades from alpha 1 to 0.
                            cParticle2D p = particles.addParticle();
                            if (p != null)
                            {
                                p.setVelocity(new cVec2f(0, -3), 0);
                                p.setSprite(particleIndiciesZZZ.rand_element());
                                p.setPosition(pos);
                                p.setLifeDuration(60);
                                p.setSinMove(GardatraMath.Randf(40.0f, 50.0f), 1.0f, GardatraMath.Randf(0.01f, 0.02f));
                                p.setSize(0, 1);
                                p.setAlpha(1, 0);
                                p.setDepth(1000);
                                p.finalise(0x100);
                            }
                            p = particles.addParticle();
                            if (p != null)
                            {
                                p.setVelocity(new cVec2f(0, -3), 0);
                                p.setSprite(particleIndiciesZZZ.rand_element());
                                p.setPosition(pos);
                                p.setLifeDuration(60);
                                p.setSinMove(GardatraMath.Randf(40.0f, 50.0f), 1.0f, GardatraMath.Randf(0.01f, 0.02f));
                                p.setSize(0, 1);
                                p.setAlpha(1, 0);
                                p.setDepth(1000);
                                // Delays of 0, 12 and 24 stagger the three Z's so they rise one
                                // after another from the same point.
                                p.setDelay(12);
                                p.finalise(0x100);
                            }
                            p = particles.addParticle();
                            if (p != null)
                            {
                                p.setVelocity(new cVec2f(0, -3), 0);
                                p.setSprite(particleIndiciesZZZ.rand_element());
                                p.setPosition(pos);
                                p.setLifeDuration(60);
                                p.setSinMove(GardatraMath.Randf(40.0f, 50.0f), 1.0f, GardatraMath.Randf(0.01f, 0.02f));
                                p.setSize(0, 1);
                                p.setAlpha(1, 0);
                                p.setDepth(1000);
                                p.setDelay(24);
                                p.finalise(0x100);
                            }
                        }
                    }
                    break;
                case eStateAction.ACTION_DRAW:
                    {
                        // Comic and fade are laid out in a 1024x768 space centred on the origin:
                        // translate to the screen centre, then scale by width/1024 and height/768.
                        // The popMatrix below must pair with this push.
                        gfx2d.pushMatrix();
                        gfx2d.translate(new cVec2f(GardatraSystem.GetScreenWidth()*0.5f, GardatraSystem.GetScreenHeight()*0.5f));
                        gfx2d.scale(GardatraSystem.GetScreenWidth() / 1024f, GardatraSystem.GetScreenHeight() / 768f);
                        pMenuComic.draw(gfx2d);
                        if (comicState == 2)
                        {
                            pMenuFadeIn.draw(gfx2d);
                        }
                        gfx2d.popMatrix();

                        // Drawn after popMatrix so it uses unscaled screen coordinates, and drawn
                        // in both phases.
                        pMenuSkip.draw(gfx2d);
                    }
                    break;
            }
            return 0;
        }
    }
}
