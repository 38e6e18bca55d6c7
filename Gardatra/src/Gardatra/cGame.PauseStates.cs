/*
 * Runs the in-game pause menu, its exit and retry confirmation dialogs, and the state that plays
 * the level. Each of these is a state function that the shared state machine calls with START,
 * UPDATE, DRAW and END actions. Each menu has a fade-in state, an idle state that reads button
 * messages, and a fade-out state. The fade states step the shared progress field by 0.1 per
 * update, so opening or closing takes about ten updates. The idle dialogs move on with
 * states.gotoState, passing 1 or 0 as the chosen answer, which the fade-out states keep in
 * exitState; the DRAW actions redraw the level and HUD first and then layer the dark overlay and
 * panels using Z offsets.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using System;
using System.IO.IsolatedStorage;

namespace Gardatra
{
    partial class cGame
    {
        /// <summary>
        /// Draws the pause panel zoomed and spun in by progress. At 0 it is invisible, eleven times
        /// larger and turned 60 degrees; at 1 it is opaque, at scale 1 and unrotated; at 0.5 the
        /// scale is 6, the angle 30 degrees and alpha 127. The level number is drawn with the same
        /// transform, so it moves with the panel.
        /// </summary>
        private void drawPausedScreen(float progress)
        {
            // Clamped so that a fade value which has stepped slightly past 1 or below 0 cannot
            // push the scale, angle or alpha out of range.
            progress = GardatraMath.Clamp(progress, 0.0f, 1.0f);

            int alpha = (int)(255 * progress);

            // The color and Z pushes here are matched by the popColor and popZ at the very end,
            // after the second matrix block, so the fade alpha also reaches the level number.
            gfx2d.pushColor();

            gfx2d.multColor(new Color(255, 255, 255, alpha));

            gfx2d.pushMatrix();
            gfx2d.pushZ();
            // Raises the panel by one Z step; the level number block below shifts back by one from
            // this raised depth.
            gfx2d.translateZ(1);

                // Rotation and scale are applied after moving to the screen centre, so the panel
                // grows and spins about the middle of the screen.
                gfx2d.translate(GardatraSystem.GetScreenWidth() * 0.5f, GardatraSystem.GetScreenHeight() * 0.5f);

                float scale = 1f + ((1f - progress) * 10f);
                float angle = MathHelper.ToRadians(60f * (1.0f - progress));

                gfx2d.rotate(angle);
                gfx2d.scale(scale);

                this.pPauseScreen.draw(gfx2d);

            gfx2d.popMatrix();

            // The element offset is stretched by 2 - progress, so at progress 0 the number sits
            // twice as far from the centre and slides into place at 1; the outer scale below
            // multiplies this offset again, which keeps the number attached to the panel.
            cVec2f elePosLevel = this.pPauseScreen.getElement("level").getPosition() * (1f + (1f - progress));

            // The shown number is one-based: currentLevel 0 displays as 1.
            string levelStr = "";
            levelStr += (currentLevel + 1);

            gfx2d.pushMatrix();
            gfx2d.translateZ(-1);
                gfx2d.translate(GardatraSystem.GetScreenWidth() * 0.5f, GardatraSystem.GetScreenHeight() * 0.5f);
                gfx2d.rotate(angle);
                gfx2d.scale(scale);
                    // Applied after the centre, rotation and scale, so the element position is
                    // read in the panel's own unscaled coordinates.
                    gfx2d.translate(elePosLevel.x, elePosLevel.y);

                    // Tilts the number 9 degrees against the panel and tints it black; multColor
                    // combines with the fade alpha already on the color stack, so the number fades
                    // with the panel.
                    gfx2d.rotate(MathHelper.ToRadians(-9f));
                    gfx2d.setFont(fontChalkLarge);
                    gfx2d.multColor(new Color(0, 0, 0, alpha));

                    gfx2d.drawString(0f, 0f, 0, levelStr.ToCharArray());

                // This popZ pairs with the pushZ before the panel and undoes both translateZ calls
                // at once.
                gfx2d.popZ();
            gfx2d.popMatrix();
            gfx2d.popColor();
        }

        /// <summary>
        /// Fills the whole screen with translucent black over the level. Alpha tops out at 192
        /// rather than 255, so the level stays faintly visible; progress 0.5 gives alpha 96.
        /// </summary>
        private void drawPausedBackground(float progress)
        {
            progress = GardatraMath.Clamp(progress, 0.0f, 1.0f);

            int alpha = (int)(192 * progress);

            gfx2d.pushMatrix();
                // Shifts by half a pixel before filling the full-screen rectangle.
                gfx2d.translate(new cVec2f(-0.5f, -0.5f));

                gfx2d.pushColor();
                gfx2d.pushZ();
                // Z offset 2 is the same depth that the exit and retry dialogs use.
                gfx2d.translateZ(2);
                    gfx2d.multColor(new Color(0, 0, 0, alpha));

                    gfx2d.fillRect(GardatraSystem.GetScreenWidth(), GardatraSystem.GetScreenHeight(), 17);

                gfx2d.popZ();
                gfx2d.popColor();
            gfx2d.popMatrix();
        }

        /// <summary>
        /// Gives the exit confirmation dialog the same zoom-and-spin entrance as the pause panel,
        /// at Z offset 2 and without a level number.
        /// </summary>
        private void drawExitScreen(float progress)
        {
            progress = GardatraMath.Clamp(progress, 0.0f, 1.0f);

            int alpha = (int)(255 * progress);

            gfx2d.pushZ();
            gfx2d.translateZ(2);

            gfx2d.pushColor();

            gfx2d.multColor(new Color(255, 255, 255, alpha));

            gfx2d.pushMatrix();

                gfx2d.translate(GardatraSystem.GetScreenWidth() * 0.5f, GardatraSystem.GetScreenHeight() * 0.5f);

                // For example, progress 0.3 gives scale 8 and an angle of 42 degrees; the dialog
                // comes to rest at progress 1.
                float scale = 1f + ((1f - progress) * 10f);
                float angle = MathHelper.ToRadians(60f * (1.0f - progress));

                gfx2d.rotate(angle);
                gfx2d.scale(scale);

                this.pExitScreen.draw(gfx2d);

            gfx2d.popMatrix();

            gfx2d.popColor();

            gfx2d.popZ();
        }

        /// <summary>
        /// Idle exit dialog. It waits for the yes or no button and hands the answer to StateExitOff
        /// as its param: 1 to leave and 0 to go back to the pause menu.
        /// </summary>
        private int StateExit(eStateAction action, int param)
        {
            switch (action)
            {
                case eStateAction.ACTION_UPDATE:
                {
                    // The position is the screen centre only while update runs, so button hit
                    // tests line up with where the dialog is seen. It is put back to the origin
                    // afterwards because drawExitScreen translates to the centre itself and would
                    // otherwise apply the offset twice.
                    this.pExitScreen.setPosition(new cVec2f(GardatraSystem.GetScreenWidth() * 0.5f, GardatraSystem.GetScreenHeight() * 0.5f));

                    this.pExitScreen.update();

                    // Drains every queued message in this update, so none carries over to the next
                    // one.
                    while (this.pExitScreen.mh.hasMsg())
                    {
                        cGardatraMsg msg = this.pExitScreen.mh.popMsg();

                        if (msg.getText() == "actYes")
                        {
                            states.gotoState(StateExitOff, 1);
                        }
                        else if (msg.getText() == "actNo")
                        {
                            states.gotoState(StateExitOff, 0);
                        }
                    }

                    this.pExitScreen.setPosition(new cVec2f(0, 0));
                }
                break;

                case eStateAction.ACTION_DRAW:
                {
                    // The draw order gives the layering: level, HUD, the dark overlay, then the
                    // dialog at full progress.
                    gfx2d.setColor(Color.White);
                    this.drawLevel();

                    gfx2d.setColor(Color.White);
                    this.drawHUD();

                    this.drawPausedBackground(1.0f);
                    this.drawExitScreen(1.0f);

                    gfx2d.flush();
                }
                break;

                case eStateAction.ACTION_START:
                {
                }
                break;

                case eStateAction.ACTION_END:
                {
                }
                break;
            }
            return 0;
        }

        /// <summary>
        /// Fade-in for the exit dialog, entered from the actExit message in StatePaused. progress
        /// climbs 0.1 per update, and once it reaches 1 control passes to StateExit.
        /// </summary>
        private int StateExitOn(eStateAction action, int param)
        {
            switch (action)
            {
                case eStateAction.ACTION_START:
                {
                    progress = 0.0f;
                }
                break;

                case eStateAction.ACTION_UPDATE:
                {
                    progress += 0.1f;

                    // Adding 0.1f ten times lands on or just past 1 because of float rounding, so
                    // this >= test is what ends the fade.
                    if (progress >= 1.0f)
                    {
                        states.gotoState(StateExit);
                    }
                }
                break;

                case eStateAction.ACTION_DRAW:
                {
                    gfx2d.setColor(Color.White);
                    drawLevel();

                    gfx2d.setColor(Color.White);
                    this.drawHUD();

                    // The overlay stays at full darkness because the pause menu was already
                    // showing it.
                    this.drawPausedBackground(1.0f);

                    // Cross-fade: the pause panel is drawn with alpha 255 - alpha while the exit
                    // dialog follows progress, so at progress 0.4 the pause panel is at 153 and
                    // the exit dialog at 102. pushAll and popAll keep this tint from reaching the
                    // exit dialog.
                    int alpha = (int)(255 * this.progress);
                    alpha = GardatraMath.Clamp(alpha, 0, 255);

                    gfx2d.pushAll();
                    gfx2d.setColor(new Color(255, 255, 255, 255 - alpha));
                    this.drawPausedScreen(1.0f);
                    gfx2d.popAll();

                    this.drawExitScreen(this.progress);

                    gfx2d.flush();
                }
                break;
            }

            return 0;
        }

        /// <summary>
        /// Closing step for the exit dialog. The param from StateExit is kept in exitState. A value
        /// above 0 runs the level transition animation and then opens the front end; 0 fades the
        /// dialog away and returns to StatePaused.
        /// </summary>
        private int StateExitOff(eStateAction action, int param)
        {
            switch (action)
            {
                case eStateAction.ACTION_START:
                {
                    // progress starts full so that the fade-back branch counts down from the
                    // dialog's resting state.
                    progress = 1.0f;

                    exitState = param;

                    if (param > 0)
                    {
                        // Only a positive answer starts the transition animation. UPDATE and DRAW
                        // read exitState, not param.
                        pLevelTransScreen.playAnimation(false);
                    }
                }
                break;

                case eStateAction.ACTION_UPDATE:
                {
                    if (exitState > 0)
                    {
                        pLevelTransScreen.update();
                        pLevelTransScreen.updateAnimation();

                        // The front end is started only after the transition animation has
                        // finished; until then each update advances the animation.
                        if (!pLevelTransScreen.isAnimating())
                        {
                            cMainGame.get().startFrontend(1);
                        }
                    }
                    else
                    {
                        // Reverse of StateExitOn: ten steps of 0.1 take progress back to 0. It is
                        // pinned at exactly 0 because the float subtraction can land slightly
                        // below zero.
                        progress -= 0.1f;

                        if (progress <= 0.0f)
                        {
                            progress = 0.0f;
                            states.gotoState(StatePaused);
                        }
                    }
                }
                break;

                case eStateAction.ACTION_DRAW:
                {
                    gfx2d.setColor(Color.White);
                    drawLevel();

                    // For exitState 1, the dialog stays fully shown inside a raised Z block, and
                    // the transition screen is drawn after it, outside that block.
                    if (exitState == 1)
                    {
                        gfx2d.pushZ();
                        gfx2d.translateZ(1);

                        gfx2d.setColor(Color.White);
                        drawHUD();

                        this.drawPausedBackground(1.0f);
                        this.drawExitScreen(1.0f);

                        gfx2d.popZ();

                        pLevelTransScreen.draw(gfx2d);
                    }
                    else if (exitState == 2)
                    {
                        // For exitState 2, the level-complete screen and its buttons are drawn
                        // under the transition instead of the exit dialog.
                        gfx2d.pushZ();
                        gfx2d.translateZ(1);

                            gfx2d.setColor(Color.White);
                            drawHUD();

                            drawPausedBackground(1.0f);

                            gfx2d.pushMatrix();
                                gfx2d.translate(GardatraSystem.GetScreenWidth() * 0.5f, GardatraSystem.GetScreenHeight() * 0.5f);
                                pLevelCompleteScreen.draw(gfx2d);

                                // Figures are added only after levelCompleteFrames has run out and
                                // the level-complete animation has reached frame 25.
                                if (levelCompleteFrames <= 0)
                                {
                                    if (pLevelCompleteScreen.getFrame() >= 25)
                                    {
                                        if (bSurvivalMode)
                                        {
                                            // Survival mode shows the currentSuger count in the
                                            // time slot. The vertical nudge is -10 on screens 960
                                            // or more pixels wide and -5 on narrower ones.
                                            int iYAdjust = -10;

                                            if (GardatraSystem.GetScreenWidth() >= 960)
                                            {
                                                iYAdjust = -10;
                                            }
                                            else
                                            {
                                                iYAdjust = -5;
                                            }

                                            cVec2f elePosTime = this.pLevelCompleteScreen.getElement("time").getPosition();
                                            gfx2d.drawNumber(numbers, (UInt32)currentSuger, elePosTime.x, elePosTime.y, 1, iYAdjust);
                                        }
                                        else
                                        {
                                            // Normal mode writes currentLevel in the level slot,
                                            // tilted 5 degrees and tinted a pale cyan.
                                            cVec2f elePos = this.pLevelCompleteScreen.getElement("level").getPosition();

                                            string str = "";
                                            str += currentLevel;

                                            gfx2d.pushMatrix();
                                            gfx2d.translate(elePos.x, elePos.y);
                                            gfx2d.rotate(MathHelper.ToRadians(-5f));
                                            gfx2d.setFont(fontChalkLarge);
                                            gfx2d.setColor(new Color(170, 230, 230 ,255));
                                            gfx2d.drawString(0, 0, 0, str.ToCharArray());
                                            gfx2d.popMatrix();

                                            // The time is added only for a run with no deaths, the
                                            // sticker taken and every suger collected.
                                            if (levelDataDeaths == 0 && bLevelDataGotSticker && currentSuger == totalSuger)
                                            {
                                                cVec2f elePosTime = this.pLevelCompleteScreen.getElement("time").getPosition();

                                                // finalLevelTime is divided by 30 to get seconds, so
                                                // 900 gives 30.0 seconds before FormatTime turns it
                                                // into text with ':' separators.
                                                float fSeconds = finalLevelTime / 30f;
                                                str = GardatraSystem.FormatTime(fSeconds, 14, ':');

                                                gfx2d.pushMatrix();
                                                gfx2d.translate(elePosTime.x, elePosTime.y);
                                                gfx2d.rotate(MathHelper.ToRadians(-9f));

                                                gfx2d.setFont(fontChalk);
                                                gfx2d.setColor(Color.White);

                                                gfx2d.drawString(0, 0, 0, str.ToCharArray());
                                                gfx2d.popMatrix();
                                            }
                                        }
                                    }
                                }


                            // Closes the centred matrix, so the buttons below are drawn in plain
                            // screen space.
                            gfx2d.popMatrix();


                            gfx2d.setColor(Color.White);
                            pLevelCompleteScreenButtons.draw(gfx2d);

                        gfx2d.popZ();

                        gfx2d.setColor(Color.White);
                        pLevelTransScreen.draw(gfx2d);
                    }
                    else
                    {
                        // Any other exitState, including 0, gets the reverse cross-fade: the exit
                        // dialog shrinks away while the pause panel returns to full opacity.
                        gfx2d.setColor(Color.White);
                        drawHUD();

                        this.drawPausedBackground(1.0f);

                        int alpha = (int)(255 * this.progress);
                        alpha = GardatraMath.Clamp(alpha, 0, 255);

                        gfx2d.pushAll();
                        gfx2d.setColor(new Color(255, 255, 255, 255 - alpha));
                        this.drawPausedScreen(1.0f);
                        gfx2d.popAll();

                        this.drawExitScreen(this.progress);
                    }

                    gfx2d.flush();
                }
                break;
            }

            return 0;
        }

        /// <summary>
        /// Same zoom-and-spin drawing as drawExitScreen, applied to the retry dialog.
        /// </summary>
        private void drawRetryScreen(float progress)
        {
            progress = GardatraMath.Clamp(progress, 0.0f, 1.0f);

            int alpha = (int)(255 * progress);

            gfx2d.pushZ();
            gfx2d.translateZ(2);

            gfx2d.pushColor();

            gfx2d.multColor(new Color(255, 255, 255, alpha));

            gfx2d.pushMatrix();

                gfx2d.translate(GardatraSystem.GetScreenWidth() * 0.5f, GardatraSystem.GetScreenHeight() * 0.5f);

                float scale = 1f + ((1f - progress) * 10f);
                float angle = MathHelper.ToRadians(60f * (1.0f - progress));

                gfx2d.rotate(angle);
                gfx2d.scale(scale);

                this.pRetryScreen.draw(gfx2d);

            gfx2d.popMatrix();

            gfx2d.popColor();

            gfx2d.popZ();
        }

        /// <summary>
        /// Idle retry dialog. Yes sets bRestartLevel and then moves to StateRetryOff with param 1;
        /// no moves there with 0.
        /// </summary>
        private int StateRetry(eStateAction action, int param)
        {
            switch (action)
            {
                case eStateAction.ACTION_UPDATE:
                {
                    // As in StateExit, the centred position is used only for update hit testing
                    // and is reset to the origin for drawing.
                    this.pRetryScreen.setPosition(new cVec2f(GardatraSystem.GetScreenWidth() * 0.5f, GardatraSystem.GetScreenHeight() * 0.5f));

                    this.pRetryScreen.update();

                    while (this.pRetryScreen.mh.hasMsg())
                    {
                        cGardatraMsg msg = this.pRetryScreen.mh.popMsg();

                        if (msg.getText() == "actYes")
                        {
                            bRestartLevel = true;
                            states.gotoState(StateRetryOff, 1);
                        }
                        else if (msg.getText() == "actNo")
                        {
                            states.gotoState(StateRetryOff, 0);
                        }
                    }

                    this.pRetryScreen.setPosition(new cVec2f(0, 0));
                }
                break;

                case eStateAction.ACTION_DRAW:
                {
                    gfx2d.setColor(Color.White);
                    this.drawLevel();

                    gfx2d.setColor(Color.White);
                    this.drawHUD();

                    this.drawPausedBackground(1.0f);
                    this.drawRetryScreen(1.0f);

                    gfx2d.flush();
                }
                break;

                case eStateAction.ACTION_START:
                {
                }
                break;

                case eStateAction.ACTION_END:
                {
                }
                break;
            }
            return 0;
        }

        /// <summary>
        /// Fade-in of the retry dialog, entered from the actRestart message in StatePaused. It
        /// works like StateExitOn, with the retry dialog in place of the exit one.
        /// </summary>
        private int StateRetryOn(eStateAction action, int param)
        {
            switch (action)
            {
                case eStateAction.ACTION_START:
                {
                    progress = 0.0f;
                }
                break;

                case eStateAction.ACTION_UPDATE:
                {
                    progress += 0.1f;

                    if (progress >= 1.0f)
                    {
                        states.gotoState(StateRetry);
                    }
                }
                break;

                case eStateAction.ACTION_DRAW:
                {
                    gfx2d.setColor(Color.White);
                    drawLevel();

                    gfx2d.setColor(Color.White);
                    this.drawHUD();

                    this.drawPausedBackground(1.0f);

                    int alpha = (int)(255 * this.progress);
                    alpha = GardatraMath.Clamp(alpha, 0, 255);

                    gfx2d.pushAll();
                    gfx2d.setColor(new Color(255, 255, 255, 255 - alpha));
                    this.drawPausedScreen(1.0f);
                    gfx2d.popAll();

                    this.drawRetryScreen(this.progress);

                    gfx2d.flush();
                }
                break;
            }

            return 0;
        }

        /// <summary>
        /// Closing step for the retry dialog. With exitState above 0 it plays the transition and
        /// then hands off to StatePausedOff with bRestartLevel set; with 0 it fades the dialog out
        /// and returns to StatePaused.
        /// </summary>
        private int StateRetryOff(eStateAction action, int param)
        {
            switch (action)
            {
                case eStateAction.ACTION_START:
                {
                    progress = 1.0f;

                    exitState = param;

                    if(param > 0)
                    {
                        pLevelTransScreen.playAnimation(false);
                    }
                }
                break;

                case eStateAction.ACTION_UPDATE:
                {
                    if(exitState > 0)
                    {
                        pLevelTransScreen.update();
                        pLevelTransScreen.updateAnimation();

                        if (!pLevelTransScreen.isAnimating())
                        {
                            // Set again here so that StatePausedOff takes its restart branch on
                            // START.
                            bRestartLevel = true;
                            states.gotoState(StatePausedOff);
                        }
                    }
                    else
                    {
                        progress -= 0.1f;

                        if (progress <= 0.0f)
                        {
                            progress = 0.0f;
                            states.gotoState(StatePaused);
                        }
                    }
                }
                break;

                case eStateAction.ACTION_DRAW:
                {
                    // The draw branches match StateExitOff, using the retry dialog in the
                    // exitState 1 case and in the fade-back case.
                    gfx2d.setColor(Color.White);
                    drawLevel();

                    if (exitState == 1)
                    {
                        gfx2d.pushZ();
                        gfx2d.translateZ(1);

                        gfx2d.setColor(Color.White);
                        drawHUD();

                        this.drawPausedBackground(1.0f);
                        this.drawRetryScreen(1.0f);

                        gfx2d.popZ();

                        pLevelTransScreen.draw(gfx2d);
                    }
                    else if (exitState == 2)
                    {
                        gfx2d.pushZ();
                        gfx2d.translateZ(1);

                            gfx2d.setColor(Color.White);
                            drawHUD();

                            drawPausedBackground(1.0f);

                            gfx2d.pushMatrix();
                                gfx2d.translate(GardatraSystem.GetScreenWidth() * 0.5f, GardatraSystem.GetScreenHeight() * 0.5f);
                                pLevelCompleteScreen.draw(gfx2d);

                                if (levelCompleteFrames <= 0)
                                {
                                    if (pLevelCompleteScreen.getFrame() >= 25)
                                    {
                                        if (bSurvivalMode)
                                        {
                                            int iYAdjust = -10;

                                            if (GardatraSystem.GetScreenWidth() >= 960)
                                            {
                                                iYAdjust = -10;
                                            }
                                            else
                                            {
                                                iYAdjust = -5;
                                            }

                                            cVec2f elePosTime = this.pLevelCompleteScreen.getElement("time").getPosition();
                                            gfx2d.drawNumber(numbers, (UInt32)currentSuger, elePosTime.x, elePosTime.y, 1, iYAdjust);
                                        }
                                        else
                                        {
                                            cVec2f elePos = this.pLevelCompleteScreen.getElement("level").getPosition();

                                            string str = "";
                                            str += currentLevel;

                                            gfx2d.pushMatrix();
                                            gfx2d.translate(elePos.x, elePos.y);
                                            gfx2d.rotate(MathHelper.ToRadians(-5f));
                                            gfx2d.setFont(fontChalkLarge);
                                            gfx2d.setColor(new Color(170, 230, 230 ,255));
                                            gfx2d.drawString(0, 0, 0, str.ToCharArray());
                                            gfx2d.popMatrix();

                                            if (levelDataDeaths == 0 && bLevelDataGotSticker && currentSuger == totalSuger)
                                            {
                                                cVec2f elePosTime = this.pLevelCompleteScreen.getElement("time").getPosition();

                                                float fSeconds = finalLevelTime / 30f;
                                                str = GardatraSystem.FormatTime(fSeconds, 14, ':');

                                                gfx2d.pushMatrix();
                                                gfx2d.translate(elePosTime.x, elePosTime.y);
                                                gfx2d.rotate(MathHelper.ToRadians(-9f));

                                                gfx2d.setFont(fontChalk);
                                                gfx2d.setColor(Color.White);

                                                gfx2d.drawString(0, 0, 0, str.ToCharArray());
                                                gfx2d.popMatrix();
                                            }
                                        }
                                    }
                                }


                            gfx2d.popMatrix();


                            gfx2d.setColor(Color.White);
                            pLevelCompleteScreenButtons.draw(gfx2d);

                        gfx2d.popZ();

                        gfx2d.setColor(Color.White);
                        pLevelTransScreen.draw(gfx2d);
                    }
                    else
                    {
                        gfx2d.setColor(Color.White);
                        drawHUD();

                        this.drawPausedBackground(1.0f);

                        int alpha = (int)(255 * this.progress);
                        alpha = GardatraMath.Clamp(alpha, 0, 255);

                        gfx2d.pushAll();
                        gfx2d.setColor(new Color(255, 255, 255, 255 - alpha));
                        this.drawPausedScreen(1.0f);
                        gfx2d.popAll();

                        this.drawRetryScreen(this.progress);
                    }

                    gfx2d.flush();
                }
                break;
            }

            return 0;
        }

        /// <summary>
        /// Idle pause menu. START silences ambient sound and syncs the two toggles with the audio
        /// volumes; UPDATE handles taps on pauseZone and the menu's button messages.
        /// </summary>
        private int StatePaused(eStateAction action, int param)
        {
            switch (action)
            {
                case eStateAction.ACTION_START:
                {
                    // Clears every ambient-loop flag, and the loop below then stops audio channels
                    // 0 through 22.
                    bSoundLavaAmb = false;
                    bSoundUpAmb = false;
                    bSoundSawAmb = false;
                    bSoundRainAmb = false;
                    bSoundEngineAmb = false;
                    bSoundWindAmb = false;
                    bSoundWindUpAmb = false;
                    bSoundWindDynamicAmb = false;
                    bSoundFanAmb = false;
                    bSoundLargeEngineAmb = false;
                    bSoundDrillAmb = false;
                    bSoundFireCloudAmb = false;
                    bSoundBarrelAmb = false;
                    bSoundBarrelAmb = false;
                    bSoundRockMoveAmb = false;
                    bSoundDynamiteAmb = false;

                    for (int i = 0; i < 23; i++)
                    {
                        GardatraAudio.StopChannel(i);
                    }

                    // Each toggle's state comes from the current volume, where any value above 0
                    // counts as on. onOffText[0] is the on label and onOffText[1] the off label.
                    if (GardatraAudio.GetMusicVolume() > 0.0f)
                    {
                        pPauseScreen.getToggleButton("butMusic").setTicked(true);
                        pPauseScreen.getToggleButton("butMusic").setTextBoxText("value", onOffText[0]);
                    }
                    else
                    {
                        pPauseScreen.getToggleButton("butMusic").setTicked(false);
                        pPauseScreen.getToggleButton("butMusic").setTextBoxText("value", onOffText[1]);
                    }

                    if (GardatraAudio.GetSfxVolume() > 0.0f)
                    {
                        pPauseScreen.getToggleButton("butSfx").setTicked(true);
                        pPauseScreen.getToggleButton("butSfx").setTextBoxText("value", onOffText[0]);
                    }
                    else
                    {
                        pPauseScreen.getToggleButton("butSfx").setTicked(false);
                        pPauseScreen.getToggleButton("butSfx").setTextBoxText("value", onOffText[1]);
                    }
                }
                break;

                case eStateAction.ACTION_UPDATE:
                {
                    cTouches touches;
                    GardatraSystem.GetTouches(out touches);

                    // A fresh press inside the pauseZone polygon resumes the game through
                    // StatePausedOff.
                    for (int i = 0; i < touches.size(); i++)
                    {
                        if (touches.isJustPressed(i) && PrimitiveTests2f.IntersectPointConvexPoly(touches.@get(i).position, pauseZone))
                        {
                            states.gotoState(StatePausedOff);
                        }
                    }

                    // Labels are refreshed from the ticked state on every update, so a toggle
                    // flipped by the player shows the matching text.
                    if (pPauseScreen.getToggleButton("butMusic").isTicked())
                    {
                        pPauseScreen.getToggleButton("butMusic").setTextBoxText("value", onOffText[0]);
                    }
                    else
                    {
                        pPauseScreen.getToggleButton("butMusic").setTextBoxText("value", onOffText[1]);
                    }

                    if (pPauseScreen.getToggleButton("butSfx").isTicked())
                    {
                        pPauseScreen.getToggleButton("butSfx").setTextBoxText("value", onOffText[0]);
                    }
                    else
                    {
                        pPauseScreen.getToggleButton("butSfx").setTextBoxText("value", onOffText[1]);
                    }

                    // Centred for update and reset to the origin afterwards, as in StateExit.
                    pPauseScreen.setPosition(new cVec2f(GardatraSystem.GetScreenWidth() * 0.5f, GardatraSystem.GetScreenHeight() * 0.5f));

                    pPauseScreen.update();

                    while (pPauseScreen.mh.hasMsg())
                    {
                        cGardatraMsg msg = pPauseScreen.mh.popMsg();

                        // The actMusic parameter carries the toggle value. Non-zero sets music to
                        // full volume and restarts the current level's trackNumber1; zero stops
                        // the music and mutes it.
                        if (msg.getText() == "actMusic")
                        {
                            int value = msg.getParami();

                            if (value != 0)
                            {
                                GardatraAudio.SetMusicVolume(1f);
                                cMainGame.get().playMusic(aLevels[currentLevel].trackNumber1);
                            }
                            else
                            {
                                GardatraAudio.StopMusic();
                                GardatraAudio.SetMusicVolume(0f);
                            }
                        }
                        else if (msg.getText() == "actSound")
                        {
                            // actSound only switches the sfx volume between 1 and 0; the ambient
                            // loops stopped on START are not restarted here.
                            int value = msg.getParami();

                            if (value != 0)
                            {
                                GardatraAudio.SetSfxVolume(1f);
                            }
                            else
                            {
                                GardatraAudio.SetSfxVolume(0f);
                            }
                        }
                        else if (msg.getText() == "actResume")
                        {
                            states.gotoState(StatePausedOff);
                        }
                        else if (msg.getText() == "actRestart")
                        {
                            // Restart and exit do not act at once; each opens its confirmation
                            // dialog through that dialog's fade-in state.
                            states.gotoState(StateRetryOn);
                        }
                        else if (msg.getText() == "actExit")
                        {
                            this.states.gotoState(StateExitOn);
                        }
                        else if (msg.getText() == "actScreen")
                        {
                        }
                        else if (msg.getText() == "actFlipScreen")
                        {
                        }
                    }

                    pPauseScreen.setPosition(new cVec2f(0, 0));
                }
                break;

                case eStateAction.ACTION_DRAW:
                {
                    gfx2d.setColor(Color.White);
                    this.drawLevel();

                    gfx2d.setColor(Color.White);
                    this.drawHUD();

                    // Both pause layers are drawn at full progress over the live level picture.
                    this.drawPausedBackground(1.0f);
                    this.drawPausedScreen(1.0f);

                    gfx2d.flush();

                }
                break;
            }
            return 0;
        }

        /// <summary>
        /// Fade-in of the pause menu. START zeroes progress and syncs the toggles the same way
        /// StatePaused does, but does not stop any audio. UPDATE raises progress by 0.1 per update
        /// and enters StatePaused once progress reaches 1.
        /// </summary>
        private int StatePausedOn(eStateAction action, int param)
        {
            switch (action)
            {
                case eStateAction.ACTION_START:
                {
                    progress = 0.0f;

                    if (GardatraAudio.GetMusicVolume() > 0.0f)
                    {
                        pPauseScreen.getToggleButton("butMusic").setTicked(true);
                        pPauseScreen.getToggleButton("butMusic").setTextBoxText("value", onOffText[0]);
                    }
                    else
                    {
                        pPauseScreen.getToggleButton("butMusic").setTicked(false);
                        pPauseScreen.getToggleButton("butMusic").setTextBoxText("value", onOffText[1]);
                    }

                    if (GardatraAudio.GetSfxVolume() > 0.0f)
                    {
                        pPauseScreen.getToggleButton("butSfx").setTicked(true);
                        pPauseScreen.getToggleButton("butSfx").setTextBoxText("value", onOffText[0]);
                    }
                    else
                    {
                        pPauseScreen.getToggleButton("butSfx").setTicked(false);
                        pPauseScreen.getToggleButton("butSfx").setTextBoxText("value", onOffText[1]);
                    }
                }
                break;

                case eStateAction.ACTION_UPDATE:
                {
                    progress += 0.1f;

                    if (progress >= 1.0f)
                    {
                        states.gotoState(StatePaused);
                    }
                }
                break;

                case eStateAction.ACTION_DRAW:
                {
                    gfx2d.setColor(Color.White);
                    this.drawLevel();

                    gfx2d.setColor(Color.White);
                    this.drawHUD();

                    // Here both the overlay and the panel follow progress, so at 0.5 the overlay
                    // alpha is 96 and the panel is six times its size at 30 degrees.
                    this.drawPausedBackground(progress);

                    this.drawPausedScreen(progress);

                    gfx2d.flush();
                }
                break;
            }

            return 0;
        }

        /// <summary>
        /// Leaves the pause menu by calling pauseGame(false). With bRestartLevel set, it first
        /// plays the transition animation to its end; otherwise it fades the overlay and panel out
        /// over about ten updates.
        /// </summary>
        private int StatePausedOff(eStateAction action, int param)
        {
            switch (action)
            {
                case eStateAction.ACTION_START:
                {
                    progress = 1.0f;

                    if(bRestartLevel)
                    {
                        // The transition animation is started on entry whenever bRestartLevel is
                        // set, including when StateRetryOff has just finished one.
                        pLevelTransScreen.playAnimation(false);
                    }
                }
                break;

                case eStateAction.ACTION_UPDATE:
                {
                    if (bRestartLevel)
                    {
                        pLevelTransScreen.update();
                        pLevelTransScreen.updateAnimation();

                        if (!pLevelTransScreen.isAnimating())
                        {
                            // In the restart branch, pauseGame(false) waits only on the animation;
                            // progress is not used there.
                            this.pauseGame(false);
                        }
                    }
                    else
                    {
                        progress -= 0.1f;

                        if (progress <= 0.0f)
                        {
                            progress = 0.0f;

                            this.pauseGame(false);
                        }
                    }
                }
                break;

                case eStateAction.ACTION_DRAW:
                {
                    gfx2d.setColor(Color.White);
                    this.drawLevel();

                    gfx2d.setColor(Color.White);
                    this.drawHUD();

                    // During a restart the menu stays fully drawn in a raised Z block, with the
                    // transition screen drawn over it.
                    if (bRestartLevel)
                    {
                        gfx2d.pushZ();
                        gfx2d.translateZ(1);

                        this.drawPausedBackground(1.0f);

                        this.drawPausedScreen(1.0f);

                        gfx2d.popZ();
                        pLevelTransScreen.draw(gfx2d);
                    }
                    else
                    {
                        // The plain resume fade dims the overlay with progress but keeps the panel
                        // at full size. The panel fades by alpha alone instead of reversing the
                        // zoom.
                        this.drawPausedBackground(progress);

                            int alpha = (int)(255 * this.progress);

                            gfx2d.pushColor();
                            gfx2d.setColor(new Color(255, 255, 255, alpha));
                            this.drawPausedScreen(1.0f);
                            gfx2d.popColor();
                    }

                    gfx2d.flush();
                }
                break;
            }

            return 0;
        }

        /// <summary>
        /// Active gameplay state. UPDATE advances the level clocks and the survival countdown
        /// before calling updateLevel; DRAW draws the level and HUD.
        /// </summary>
        private int StatePlayingLevel(eStateAction action, int param)
        {
            switch (action)
            {
                case eStateAction.ACTION_START:
                {
                    // Resets the frame counter and the two clocks that DRAW and END read.
                    frameRateCount = 0;
                    gameStartTime = DateTime.Now;
                    prevFrameTime = DateTime.Now;
                }
                break;

                case eStateAction.ACTION_END:
                {
                    DateTime endTime;
                    endTime = DateTime.Now;
                    TimeSpan elapsedSpan = endTime - gameStartTime;
                    double totalSeconds = elapsedSpan.TotalSeconds;
                    double fps = (double)frameRateCount / totalSeconds;
                    fps++;
                }
                break;

                case eStateAction.ACTION_UPDATE:
                {
                    // Each update counts levelDataTime up by one and levelDataTimeBonus down by
                    // one.
                    levelDataTimeBonus--;
                    levelDataTime++;

                    if(bSurvivalMode)
                    {
                        // The survival countdown runs only while the player is neither being
                        // killed nor dead. Completion fires on the update where the count drops
                        // below 0, so a count of 1 completes two updates later; the count is then
                        // pinned at 0.
                        if(!bKillPlayer && !bDeath)
                        {
                            survivalTimeCount--;
                            if (survivalTimeCount < 0)
                            {
                                playerCompleteSurvival();
                                survivalTimeCount = 0;
                            }
                        }
                    }

                    this.updateLevel();
                }
                break;

                case eStateAction.ACTION_DRAW:
                {
                    // A frame is counted only when more than 1/40 s (25 ms) has passed since
                    // prevFrameTime, and only then does prevFrameTime move. At 60 frames a second,
                    // the first 16.7 ms interval is skipped and the next draw, at about 33 ms, is
                    // counted.
                    float dt = (float)(DateTime.Now - prevFrameTime).TotalSeconds;
                    float newFrameRate = 1f / dt;

                    if (newFrameRate < 40)
                    {
                        prevFrameTime = DateTime.Now;
                        frameRateCount++;
                    }

                    gfx2d.setColor(Color.White);

                    // Once the level is destroyed, the buffers are cleared and the method returns
                    // early, skipping the level, the HUD and the flush.
                    if(this.bLevelDestroyed)
                    {
                        gfx2d.getRenderer().clearBuffers(1);
                        return 0;
                    }

                    this.drawLevel();

                    gfx2d.setColor(Color.White);
                    this.drawHUD();

                    gfx2d.flush();
                }
                break;
            }

            return 0;
        }
    }
}
