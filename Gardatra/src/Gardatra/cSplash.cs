/*
 * Runs the start-up splash sequence of two images. loadResources puts the sprites into the
 * "GardatraSplash" resource set, and update and draw then step through two states. Each state
 * waits for a frame countdown, then raises splashAlpha by 25 per update up to 255. Reaching 255,
 * or pressing button 1, moves state 0 to state 1, or in state 1 tells the main game the splash is
 * over. State 0 fades its image to black under a full-screen rectangle; state 1 fades its image
 * out to reveal splashbg. loadResources must run before draw.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework.GamerServices;

namespace Gardatra
{
    class cSplash
    {
        cGfx2D gfx;
        cResourceSet pRes;
        float m_progress;
        int defaultHold;
        int splashAlpha;
        int splashHold;
        bool bExitNow;
        int splashState;
        cSprite[] splash = new cSprite[2];
        cSprite splashbg;
        public bool secondSplash;

	    public cSplash(int state) 
        {
            m_progress = 0.0f;
            // The first image waits 200 updates and the second waits 90. After the wait, alpha
            // goes 25, 50 … 250, then clamps to 255, so each fade takes 11 updates.
            splashHold = 200;
            splashAlpha = 0;
            splashState = 0;
            bExitNow = true;
            secondSplash = false;
            gfx = new cGfx2D(GardatraSystem.GetRenderer());

            initialise();
        }

        ~cSplash() 
        {
            gfx = null;
            pRes = null;
            splashbg = null;

            if (splash != null)
            {
                for (int i = 0; i < splash.Count(); i++)
                {
                    splash[i] = null;
                }

                splash = null;
            }
        }

        public void initialise() 
        {
            try
            {
                // Opens the sign-in guide for one player without requiring an online profile. An
                // update-required failure is passed to the main game.
                Guide.ShowSignIn(1, false);
            }
            catch (GameUpdateRequiredException)
            {
                // Show the quit game error;
                cMainGame.get().GameUpdateExceptionHappened();
            }
        }

        public void loadResources() 
        {
            // load sprite
            cResourceSet.ResetFileCount();

            pRes = cResourceSet.StartLoading("GardatraSplash", false);

            splash[1] = cResourceSet.LoadSprite("Content/res/frontend/480_320/cobramobileScreen_iPad.png");
            splashbg = cResourceSet.LoadSprite("Content/res/frontend/480_320/Splash.png");
            splash[0] = cResourceSet.LoadSprite("Content/res/frontend/480_320/zalrizo_splash.png");

            cResourceSet.EndLoading();

            splashState = 0;
        }

        public void unLoadResources() 
        {
            cResourceSet.RemoveResourceSet("GardatraSplash");
            pRes = null;
            splash[1] = null;
            splash[0] = null;
            // The sprite array itself is dropped here, so draw must not run after unloading.
            splash = null;

            splashbg = null;
        }

        public void update() 
        {
            splashHold--;
            if(splashHold <= 0) 
            {
                splashAlpha += 25;
                if(splashAlpha >= 255) {
                    splashAlpha = 255;
                }
            }


            // A press skips the rest of the current wait or fade at once. In state 1 the condition
            // stays true, so splashEnd is called on every update that follows.
            if (GardatraSystem.IsButtonJustPressed(1) || (splashAlpha == 255)) 
            {
                if (splashState < 1)
                {
                    splashState++;
                    splashAlpha = 0;
                    splashHold = 90;
                }
                else
                {
                    cMainGame.get().splashEnd();
                }
            }
        }

        public void draw() 
        {

            gfx.setColor(Microsoft.Xna.Framework.Color.White);

            float scaleX = 1.0f;

            if (splashState == 1)
            {
                gfx.drawSprite(splashbg, GardatraSystem.GetScreenWidth() * 0.5f, GardatraSystem.GetScreenHeight() * 0.5f, scaleX, scaleX, 0);

                // In state 1 the background is drawn first, and the image over it loses opacity as
                // splashAlpha rises.
                gfx.setColor(new Microsoft.Xna.Framework.Color(255, 255, 255, (255 - splashAlpha)));
                gfx.drawSprite(splash[splashState], GardatraSystem.GetScreenWidth() * 0.5f, GardatraSystem.GetScreenHeight() * 0.5f, scaleX, scaleX, 0);
            }
            else
            {
                gfx.drawSprite(splash[splashState], GardatraSystem.GetScreenWidth() * 0.5f, GardatraSystem.GetScreenHeight() * 0.5f, scaleX, scaleX, 0);
                gfx.setColor(new Microsoft.Xna.Framework.Color(0, 0, 0, splashAlpha));
                gfx.pushMatrix();
                gfx.translate(new cVec2f(-0.5f, 0.0f));
                gfx.fillRect(0, 0, GardatraSystem.GetScreenWidth(), GardatraSystem.GetScreenHeight(), (int)(eAlign.ALIGN_LEFT | eAlign.ALIGN_TOP | eAlign.ALIGN_SCALE));
                gfx.popMatrix();
            }

            gfx.setColor(Microsoft.Xna.Framework.Color.White);
            gfx.flush();
        }
    }
}
