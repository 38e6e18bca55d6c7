/*
 * Three level-transition states for the game's state machine, each a callback that handles
 * eStateAction START, UPDATE and DRAW. StateLevelComplete fades the level out behind a results
 * screen. That screen's animation frame drives the sticker, sugar and perfect particle bursts and
 * the fade-in of its buttons, and the buttons lead to a menu exit, to StateLevelFadeOut or to a
 * restart in StatePlayingLevel. StateLevelFadeOut keeps drawing the results screen beneath
 * pLevelTransScreen. Once that animation ends, it either returns to the frontend or works out the
 * next level id and starts it. StateLevelFadeIn plays pLevelTransScreen from its last frame and
 * then hands over to StatePlayingLevel. The states share cGame fields such as fade, buttonFade,
 * levelCompleteFrames, currentLevel and hudParticles.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using Box2D.XNA;


namespace Gardatra
{
    partial class cGame
    {
        /// <summary>
        /// Results-screen state; every action returns 0. Each update counts levelCompleteFrames
        /// down. When it reaches exactly 0, the screen animation restarts, and after that the
        /// animation frame number gates the effects: frame 18 gives the sticker burst, 20 the text
        /// overlays, 23 the sugar burst, 25 the buttons and 28 the perfect burst. The bursts happen
        /// only outside survival mode.
        /// </summary>
        int StateLevelComplete(eStateAction action, int param)
        {
            switch (action)
            {
                case eStateAction.ACTION_START:
                    {
                        // Resetting the animation and setting fade and buttonFade to 0 makes each
                        // entry start with the level fully visible and the buttons hidden, because
                        // buttons are drawn only while buttonFade is above 0.
                        pLevelCompleteScreen.resetAnimation();

                        fade = 0;
                        buttonFade = 0;

                        // Outside survival mode, the five badge sprites are switched on or off
                        // from the level results. ACTION_DRAW reapplies the same rules every
                        // frame. levelCompleteFrames is not touched in this branch, so it keeps
                        // whatever value it already had.
                        if (bSurvivalMode == false)
                        {
                            if (currentSuger == totalSuger)
                                pLevelCompleteScreen.getSprite("sugar").setActive(true);
                            else
                                pLevelCompleteScreen.getSprite("sugar").setActive(false);

                            if (bLevelDataGotSticker == true)
                                pLevelCompleteScreen.getSprite("sticker").setActive(true);
                            else
                                pLevelCompleteScreen.getSprite("sticker").setActive(false);

                            // Perfect needs all three results at once: zero deaths, the sticker
                            // collected, and currentSuger equal to totalSuger.
                            if (levelDataDeaths == 0 && bLevelDataGotSticker == true && currentSuger == totalSuger)
                                pLevelCompleteScreen.getSprite("perfect").setActive(true);
                            else
                                pLevelCompleteScreen.getSprite("perfect").setActive(false);


                            if (bSurvivalUnlocked == true)
                                pLevelCompleteScreen.getSprite("survival").setActive(true);
                            else
                                pLevelCompleteScreen.getSprite("survival").setActive(false);

                            if (bBonusUnlocked == true)
                                pLevelCompleteScreen.getSprite("bonus").setActive(true);
                            else
                                pLevelCompleteScreen.getSprite("bonus").setActive(false);
                        }
                        else
                        {
                            // In survival mode the counter is set to 1, so the first update takes
                            // it to 0 and starts the results animation straight away.
                            levelCompleteFrames = 1;
                        }

                        break;
                    }
                
                case eStateAction.ACTION_UPDATE:
                    {
                        // fade rises by 5 per update and clamps at 255, which it reaches after 51
                        // updates. ACTION_DRAW uses it both to fade the HUD out and to fade the
                        // paused background in.
                        fade += 5;
                        fade = GardatraMath.Clamp(fade, 0, 255);

                        // Survival mode freezes the level here. Otherwise the level keeps
                        // simulating behind the results screen.
                        if (bSurvivalMode == false)
                            updateLevel();

                        pLevelCompleteScreen.update();
                        pLevelCompleteScreen.updateAnimation();

                        levelCompleteFrames--;

                        // The == 0 test is true on exactly one update. After that the counter
                        // keeps going negative, and the <= 0 and < 0 tests below use that to mean
                        // the animation has already been restarted.
                        if (levelCompleteFrames == 0)
                        {
                            pLevelCompleteScreen.resetAnimation();
                            pLevelCompleteScreen.playAnimation(false);
                        }
                        else if (levelCompleteFrames <= 0 && pLevelCompleteScreen.getFrame() >= 25)
                        {
                            // Buttons start working once the animation passes frame 25. buttonFade
                            // goes 0, 25, 50 and so on up to 250, then clamps to 255 on the
                            // eleventh update.
                            buttonFade += 25;
                            buttonFade = GardatraMath.Clamp(buttonFade, 0, 255);

                            pLevelCompleteScreenButtons.update();

                            // All queued button messages are drained in the same update, and each
                            // recognised text calls gotoState.
                            while (pLevelCompleteScreenButtons.mh.hasMsg())
                            {
                                cGardatraMsg msg = pLevelCompleteScreenButtons.mh.popMsg();

                                if (msg.getText() == "actMenu")
                                {
                                    // The menu button leaves through StateExitOff with parameter
                                    // 2.
                                    states.gotoState(StateExitOff, 2);
                                }
                                else if (msg.getText() == "actNext")
                                {
                                    states.gotoState(StateLevelFadeOut);
                                }
                                else if (msg.getText() == "actRestart")
                                {
                                    // Restart decrements currentLevel only outside survival mode.
                                    // bRestartLevel is then set before the state changes to
                                    // StatePlayingLevel.
                                    if (bSurvivalMode == false)
                                        currentLevel--;

                                    bRestartLevel = true;

                                    states.gotoState(StatePlayingLevel);
                                }
                            }
                        }

                        // Particle bursts are tied to exact animation frames. They fire only
                        // outside survival mode and only after the animation has been restarted.
                        if (levelCompleteFrames <= 0 && bSurvivalMode == false)
                        {
                            if (pLevelCompleteScreen.getFrame() == 18)
                            {
                                if (bLevelDataGotSticker == true)
                                {
                                    int l;
                                    // Each of the 6 passes plays a sound and spawns one particle
                                    // with sprite particleIndiciesSticker[0]. This burst therefore
                                    // plays six sounds, while the sugar and perfect bursts play
                                    // one each.
                                    for (l = 0; l < 6; l++)
                                    {
                                        GardatraAudio.PlaySfxOnChannel(channelExplode, soundStickerHud.rand_element(), 1.0f, 1.0f);
                                        // channelExplode cycles through 8, 9, 10 and 11:
                                        // incrementing from 11 gives 12, which wraps back to 8.
                                        channelExplode++;

                                        if (channelExplode > 11)
                                            channelExplode = 8;

                                        cParticle2D p = hudParticles.addParticle();

                                        // A null result from addParticle is skipped, so a burst
                                        // can produce fewer than six particles.
                                        if (p != null)
                                        {
                                            // A speed between 2 and 16 along the y axis is rotated
                                            // by a random amount between 0 and 360, which scatters
                                            // the particles in every direction.
                                            cVec2f vVel = new cVec2f(0, GardatraMath.Randf(2.0f, 16.0f));

                                            vVel.rotate(GardatraMath.Randf(0.0f, 360.0f));

                                            p.setVelocity(vVel, 0.1f);
                                            p.setSprite(particleIndiciesSticker[0]);
                                            // Badge sprite positions are relative to the screen
                                            // centre, because ACTION_DRAW translates by half the
                                            // screen before drawing pLevelCompleteScreen. Half the
                                            // width and height are added here to put the particle
                                            // over the badge in screen space; a 960x540 screen,
                                            // for example, adds (480, 270).
                                            p.setPosition(pLevelCompleteScreen.getSprite("sticker").getPosition() + new cVec2f(GardatraSystem.GetScreenWidth() * 0.5f, GardatraSystem.GetScreenHeight() * 0.5f));
                                            p.setLifeDuration(320);
                                            p.setSize(0.5f, 0.5f);
                                            // The start delay is 3 plus Rand(0, 10), which
                                            // staggers the particles in a burst.
                                            p.setDelay(GardatraMath.Rand(0, 10) + 3);
                                            // Gravity for the sticker burst is drawn from the
                                            // range WORLD_GRAVITY to 0.3. The sugar and perfect
                                            // bursts use 0.3 to 0.5 instead.
                                            p.setGravity(new cVec2f(0.0f, GardatraMath.Randf(WORLD_GRAVITY, 0.3f)));
                                            p.setSinGravityMove(GardatraMath.Randf(32.0f, 128.0f), 1.0f, GardatraMath.Randf(0.005f, 0.01f), 15);
                                            p.setSinScale(GardatraMath.Randf(0.005f, 0.06f), GardatraMath.Rand(0, 2));
                                            p.setRotationAndSpeed(GardatraMath.Randf(GardatraMath.TWO_PI), GardatraMath.Randf(-0.1f, 0.1f));
                                            p.setDepth(0);
                                            p.finalise(256);
                                        }
                                    }
                                }
                            }
                            else if (pLevelCompleteScreen.getFrame() == 23)
                            {
                                // The frame-23 burst needs every sugar collected. It plays one
                                // sound and then spawns up to six particles from the "sugar" badge
                                // with sprite index 1.
                                if (currentSuger == totalSuger)
                                {
                                    GardatraAudio.PlaySfxOnChannel(channelExplode, soundStickerHud.rand_element(), 1.0f, 1.0f);
                                    channelExplode++;

                                    if (channelExplode > 11)
                                        channelExplode = 8;

                                    int i;
                                    for (i = 0; i < 6; i++)
                                    {

                                        cParticle2D p = hudParticles.addParticle();

                                        if (p != null)
                                        {
                                            cVec2f vVel = new cVec2f(0, GardatraMath.Randf(2.0f, 16.0f));

                                            vVel.rotate(GardatraMath.Randf(0.0f, 360.0f));

                                            p.setVelocity(vVel, 0.1f);
                                            p.setSprite(particleIndiciesSticker[1]);
                                            p.setPosition(pLevelCompleteScreen.getSprite("sugar").getPosition() + new cVec2f(GardatraSystem.GetScreenWidth() * 0.5f, GardatraSystem.GetScreenHeight() * 0.5f));
                                            p.setLifeDuration(320);
                                            p.setSize(0.5f, 0.5f);
                                            p.setDelay(GardatraMath.Rand(0, 10) + 3);
                                            p.setGravity(new cVec2f(0.0f, GardatraMath.Randf(0.3f, 0.5f)));
                                            p.setSinGravityMove(GardatraMath.Randf(32.0f, 128.0f), 1.0f, GardatraMath.Randf(0.005f, 0.01f), 15);
                                            p.setSinScale(GardatraMath.Randf(0.005f, 0.06f), GardatraMath.Rand(0, 2));
                                            p.setRotationAndSpeed(GardatraMath.Randf(GardatraMath.TWO_PI), GardatraMath.Randf(-0.1f, 0.1f));
                                            p.setDepth(0);
                                            p.finalise(256);
                                        }
                                    }
                                }
                            }
                            else if (pLevelCompleteScreen.getFrame() == 28)
                            {
                                // The frame-28 burst uses the same three conditions as the perfect
                                // badge and spawns particles from the "perfect" badge with sprite
                                // index 2.
                                if (levelDataDeaths == 0 && bLevelDataGotSticker && currentSuger == totalSuger)
                                {
                                    GardatraAudio.PlaySfxOnChannel(channelExplode, soundStickerHud.rand_element(), 1.0f, 1.0f);
                                    channelExplode++;

                                    if (channelExplode > 11)
                                        channelExplode = 8;

                                    int i;
                                    for (i = 0; i < 6; i++)
                                    {

                                        cParticle2D p = hudParticles.addParticle();

                                        if (p != null)
                                        {
                                            cVec2f vVel = new cVec2f(0, GardatraMath.Randf(2.0f, 16.0f));

                                            vVel.rotate(GardatraMath.Randf(0.0f, 360.0f));

                                            p.setVelocity(vVel, 0.1f);
                                            p.setSprite(particleIndiciesSticker[2]);
                                            p.setPosition(pLevelCompleteScreen.getSprite("perfect").getPosition() + new cVec2f(GardatraSystem.GetScreenWidth() * 0.5f, GardatraSystem.GetScreenHeight() * 0.5f));
                                            p.setLifeDuration(320);
                                            p.setSize(0.5f, 0.5f);
                                            p.setDelay(GardatraMath.Rand(0, 10) + 3);
                                            p.setGravity(new cVec2f(0.0f, GardatraMath.Randf(0.3f, 0.5f)));
                                            p.setSinGravityMove(GardatraMath.Randf(32.0f, 128.0f), 1.0f, GardatraMath.Randf(0.005f, 0.01f), 15);
                                            p.setSinScale(GardatraMath.Randf(0.005f, 0.06f), GardatraMath.Rand(0, 2));
                                            p.setRotationAndSpeed(GardatraMath.Randf(GardatraMath.TWO_PI), GardatraMath.Randf(-0.1f, 0.1f));
                                            p.setDepth(0);
                                            p.finalise(256);
                                        }
                                    }
                                }
                            }
                        }

                        break;
                    }

                case eStateAction.ACTION_DRAW:
                    {
                        // pushAll and popAll wrap the whole draw, so translateZ(5) and the later
                        // translateZ(-2) do not carry into later drawing.
                        gfx2d.pushAll();

                        gfx2d.translateZ(5);
                        
                        gfx2d.setColor(Color.White);

                        drawLevel();

                        // The HUD is drawn with alpha 255 - fade, so it vanishes as the paused
                        // background appears; fade 100, for example, draws the HUD at alpha 155.
                        gfx2d.setColor(new Color(255, 255, 255, 255 - fade));
                        drawHUD();
                        gfx2d.setColor(Color.White);

                        // fade is mapped to the range 0 to 1 for drawPausedBackground; fade 51,
                        // for example, gives 0.2.
                        float f = (float)fade / 255.0f;
                        f = GardatraMath.Clamp(f, 0.0f, 1.0f);

                        drawPausedBackground(f);

                        // The test is strictly below 0, so nothing of the results screen is drawn
                        // until the update after the animation restarts.
                        if (levelCompleteFrames < 0)
                        {
                            // The badge flags are set again on every draw, using the same rules as
                            // ACTION_START.
                            if (bSurvivalMode == false)
                            {
                                if (currentSuger == totalSuger)
                                    pLevelCompleteScreen.getSprite("sugar").setActive(true);
                                else
                                    pLevelCompleteScreen.getSprite("sugar").setActive(false);

                                if (bLevelDataGotSticker == true)
                                    pLevelCompleteScreen.getSprite("sticker").setActive(true);
                                else
                                    pLevelCompleteScreen.getSprite("sticker").setActive(false);

                                if (levelDataDeaths == 0 && bLevelDataGotSticker == true && currentSuger == totalSuger)
                                    pLevelCompleteScreen.getSprite("perfect").setActive(true);
                                else
                                    pLevelCompleteScreen.getSprite("perfect").setActive(false);

                                if (bSurvivalUnlocked == true)
                                    pLevelCompleteScreen.getSprite("survival").setActive(true);
                                else
                                    pLevelCompleteScreen.getSprite("survival").setActive(false);

                                if (bBonusUnlocked == true)
                                    pLevelCompleteScreen.getSprite("bonus").setActive(true);
                                else
                                    pLevelCompleteScreen.getSprite("bonus").setActive(false);
                            }

                            gfx2d.pushMatrix();

                            // Translating to the screen centre makes every sprite and element
                            // position below relative to the centre.
                            gfx2d.translate(GardatraSystem.GetScreenWidth() * 0.5f, GardatraSystem.GetScreenHeight() * 0.5f);

                            pLevelCompleteScreen.draw(gfx2d);

                            // The text overlays appear once the animation reaches frame 20.
                            if (levelCompleteFrames <= 0 && pLevelCompleteScreen.getFrame() >= 20)
                            {
                                if (bSurvivalMode == true)
                                {
                                    // Survival mode shows currentSuger as a number centred on the
                                    // "time" element. The digit offset is -10 on screens at least
                                    // 960 wide and -5 otherwise.
                                    int nDigitOffset = -10;

                                    if (GardatraSystem.GetScreenWidth() >= 960)
                                        nDigitOffset = -10;
                                    else
                                        nDigitOffset = -5;

                                    cVec2f vPos = pLevelCompleteScreen.getElement("time").getPosition();
                                    gfx2d.drawNumber(numbers, (uint)currentSuger, vPos.x, vPos.y,
                                        num_alignment.NUM_CENTRE, nDigitOffset);

                                }
                                else
                                {
                                    // The level number is drawn in the large chalk font at the
                                    // "level" element, tilted -5 degrees and tinted. The matrix
                                    // push and pop keep the tilt local to this text.
                                    cVec2f vPos = pLevelCompleteScreen.getElement("level").getPosition();

                                    string levelstring = "";
                                    levelstring += currentLevel;

                                    gfx2d.pushMatrix();
                                    gfx2d.translate(vPos.x, vPos.y);

                                    gfx2d.rotate(MathHelper.ToRadians(-5.0f));

                                    gfx2d.setFont(fontChalkLarge);
                                    gfx2d.setColor(new Color(170, 230, 230, 255));

                                    gfx2d.drawString(0, 0, xyz_alignment.XYZ_CENTRE, levelstring.ToCharArray());

                                    gfx2d.popMatrix();

                                    // The finishing time is shown only for a perfect result.
                                    if (levelDataDeaths == 0 && bLevelDataGotSticker == true && currentSuger == totalSuger)
                                    {
                                        vPos = pLevelCompleteScreen.getElement("time").getPosition();

                                        // finalLevelTime is divided by 30 before it is formatted;
                                        // 900, for example, becomes 30.0.
                                        float fLevelTime = (float)finalLevelTime / 30.0f;

                                        levelstring = GardatraSystem.FormatTime(fLevelTime, 14, ':');

                                        gfx2d.pushMatrix();
                                        gfx2d.translate(vPos.x, vPos.y);
                                        gfx2d.rotate(MathHelper.ToRadians(-9.0f));

                                        gfx2d.setFont(fontChalk);
                                        gfx2d.setColor(Color.White);
                                        
                                        // For Chinese, traditional Chinese, Japanese and Korean,
                                        // the time string is scaled to 0.7.
                                        if(GardatraSystem.getLanguage() == eLanguage.LNG_ZH ||
                                            GardatraSystem.getLanguage() == eLanguage.LNG_ZHT ||
                                            GardatraSystem.getLanguage() == eLanguage.LNG_JA ||
                                            GardatraSystem.getLanguage() == eLanguage.LNG_KO)
                                            gfx2d.scale(0.7f, 0.7f);
                                        
                                        gfx2d.drawString(0, 0, xyz_alignment.XYZ_CENTRE, levelstring.ToCharArray());

                                        gfx2d.popMatrix();
                                    }
                                }
                            }

                            gfx2d.popMatrix();
                        }

                        // The buttons are skipped until buttonFade is above 0, and are then drawn
                        // with buttonFade as their alpha.
                        if (buttonFade > 0)
                        {
                            gfx2d.setColor(new Color(255, 255, 255, buttonFade));
                            pLevelCompleteScreenButtons.draw(gfx2d);
                            gfx2d.setColor(Color.White);
                        }

                        gfx2d.setColor(Color.White);

                        // The particles are drawn after a translateZ(-2), so they sit at a
                        // different depth from the results screen.
                        gfx2d.translateZ(-2);
                        hudParticles.draw(gfx2d);
                        gfx2d.setColor(Color.White);

                        gfx2d.popAll();

                        // flush sends everything queued in this draw.
                        gfx2d.flush();
                        break;
                    }
            }
            return 0;
        }

        /// <summary>
        /// Transition state entered from the results screen's next button. It keeps drawing that
        /// screen and plays pLevelTransScreen over it, then acts only after the transition
        /// animation has finished. Every action returns 0.
        /// </summary>
        int StateLevelFadeOut(eStateAction action, int param)
        {
            switch (action)
            {
                case eStateAction.ACTION_START:
                    {
                        // The transition animation starts playing from whatever frame
                        // pLevelTransScreen is currently on.
                        pLevelTransScreen.playAnimation(false);
                        break;
                    }

                case eStateAction.ACTION_UPDATE:
                    {
                        // The level keeps simulating under the transition.
                        updateLevel();
                        pLevelTransScreen.update();
                        pLevelTransScreen.updateAnimation();

                        bool bEnd = false;

                        // bEnd decides whether to leave for the frontend instead of loading the
                        // next level. In the trial, that happens at level 4 or above. Otherwise it
                        // happens past level 39 in chapter 0, past level 9 in chapter 1, or past
                        // level 4 in challenge mode.
                        if (cMainGame.get().isTrial() == true)
                        {
                            bEnd = currentLevel >= 4;
                        }
                        else
                        {
                            bEnd = (currentLevel > 39 && currentChapter == 0) ||
                                (currentLevel > 9 && currentChapter == 1) ||
                                (bChallengeMode == true && currentLevel > 4);
                        }

                        if (bEnd == true)
                        {
                            // Nothing happens until the transition animation has stopped.
                            if (pLevelTransScreen.isAnimating() == false)
                            {
                                // The exact final levels (40 in chapter 0, 10 in chapter 1, 5 in
                                // challenge mode) start the frontend with 2. Any other ending,
                                // such as the trial at level 4 in chapter 0, starts it with 1.
                                if ((currentLevel == 40 && currentChapter == 0) ||
                                    (currentLevel == 10 && currentChapter == 1) ||
                                    (bChallengeMode == true && currentLevel == 5))
                                {
                                    cMainGame.get().startFrontend(2);
                                }
                                else
                                {
                                    cMainGame.get().startFrontend(1);
                                }
                            }
                        }
                        else
                        {
                            if (pLevelTransScreen.isAnimating() == false)
                            {
                                // currentLevel itself is changed into the id passed to
                                // startNextLevel. Challenge mode adds 250; otherwise the code adds
                                // the chapter times 50. For example, chapter 1 level 7 becomes 57,
                                // and chapter 0 numbers stay the same.
                                if (bChallengeMode == true)
                                {
                                    currentLevel += 250;
                                }
                                else
                                {
                                    currentLevel += currentChapter * 50;
                                }

                                cMainGame.get().startNextLevel(currentLevel);
                            }
                        }

                        break;
                    }
                case eStateAction.ACTION_DRAW:
                    {
                        // pushZ and translateZ(1) wrap the results-screen drawing. popZ comes
                        // before pLevelTransScreen is drawn, so the transition is drawn last and
                        // without this Z offset.
                        gfx2d.pushZ();
                        gfx2d.translateZ(1);

                        gfx2d.setColor(Color.White);
                        drawLevel();

                        // The paused background is drawn at full strength, because the results
                        // screen had already faded it fully in.
                        drawPausedBackground(1.0f);

                        gfx2d.pushMatrix();
                        gfx2d.translate(GardatraSystem.GetScreenWidth() * 0.5f, GardatraSystem.GetScreenHeight() * 0.5f);

                        // The results screen and its text overlays are drawn the same way as in
                        // StateLevelComplete. The badge flags are not reset here, so whatever the
                        // last results-screen draw set still applies.
                        pLevelCompleteScreen.draw(gfx2d);

                        if (levelCompleteFrames <= 0 && pLevelCompleteScreen.getFrame() >= 20)
                        {
                            if (bSurvivalMode == true)
                            {
                                int nDigitOffset = -10;

                                if (GardatraSystem.GetScreenWidth() >= 960)
                                    nDigitOffset = -10;
                                else
                                    nDigitOffset = -5;

                                cVec2f vPos = pLevelCompleteScreen.getElement("time").getPosition();
                                gfx2d.drawNumber(numbers, (uint)currentSuger, vPos.x, vPos.y,
                                    num_alignment.NUM_CENTRE, nDigitOffset);
                            }
                            else
                            {
                                cVec2f vPos = pLevelCompleteScreen.getElement("level").getPosition();

                                string levelstring = "";
                                levelstring += currentLevel;

                                gfx2d.pushMatrix();
                                gfx2d.translate(vPos.x, vPos.y);

                                gfx2d.rotate(MathHelper.ToRadians(-5.0f));

                                gfx2d.setFont(fontChalkLarge);
                                gfx2d.setColor(new Color(170, 230, 230, 255));

                                gfx2d.drawString(0, 0, xyz_alignment.XYZ_CENTRE, levelstring.ToCharArray());

                                gfx2d.popMatrix();

                                if (levelDataDeaths == 0 && bLevelDataGotSticker == true && currentSuger == totalSuger)
                                {
                                    vPos = pLevelCompleteScreen.getElement("time").getPosition();

                                    float fLevelTime = (float)finalLevelTime / 30.0f;

                                    levelstring = GardatraSystem.FormatTime(fLevelTime, 14, ':');

                                    gfx2d.pushMatrix();
                                    gfx2d.translate(vPos.x, vPos.y);
                                    gfx2d.rotate(MathHelper.ToRadians(-9.0f));

                                    gfx2d.setFont(fontChalk);
                                    gfx2d.setColor(Color.White);

                                    if (GardatraSystem.getLanguage() == eLanguage.LNG_ZH ||
                                        GardatraSystem.getLanguage() == eLanguage.LNG_ZHT ||
                                        GardatraSystem.getLanguage() == eLanguage.LNG_JA ||
                                        GardatraSystem.getLanguage() == eLanguage.LNG_KO)
                                        gfx2d.scale(0.7f, 0.7f);

                                    gfx2d.drawString(0, 0, xyz_alignment.XYZ_CENTRE, levelstring.ToCharArray());

                                    gfx2d.popMatrix();
                                }
                            }
                        }

                        gfx2d.popMatrix();

                        gfx2d.setColor(Color.White);
                        // The buttons are drawn in full white rather than with buttonFade.
                        pLevelCompleteScreenButtons.draw(gfx2d);
                        gfx2d.setColor(Color.White);

                        hudParticles.draw(gfx2d);

                        gfx2d.popZ();

                        gfx2d.setColor(Color.White);
                        // The transition screen is drawn last, over the whole results display.
                        pLevelTransScreen.draw(gfx2d);

                        gfx2d.flush();

                        break;
                    }
            }

            return 0;
        }
        /// <summary>
        /// Transition state that plays pLevelTransScreen from its end and then switches to
        /// StatePlayingLevel. Its draw shows only the level and HUD. Every action returns 0.
        /// </summary>
        int StateLevelFadeIn(eStateAction action, int param)
        {
            switch (action)
            {
                case eStateAction.ACTION_START:
                    {
                        // The animation is moved to its last frame before playAnimation is called
                        // with -1.
                        pLevelTransScreen.setFrame(pLevelTransScreen.getSrcScene().getNumFrames());
                        pLevelTransScreen.playAnimation(false, -1);
                        break;
                    }

                case eStateAction.ACTION_UPDATE:
                    {
                        // The level keeps updating while the transition animation runs.
                        updateLevel();
                        pLevelTransScreen.update();
                        pLevelTransScreen.updateAnimation();

                        // When the animation stops, control passes to StatePlayingLevel.
                        if (pLevelTransScreen.isAnimating() == false)
                        {
                            states.gotoState(StatePlayingLevel);
                        }

                        break;
                    }
                case eStateAction.ACTION_DRAW:
                    {
                        // Only the level and the HUD are drawn, both in white, and then flushed.
                        gfx2d.setColor(Color.White);

                        drawLevel();

                        gfx2d.setColor(Color.White);
                        drawHUD();

                        gfx2d.flush();
                        break;
                    }
            }

            return 0;
        }
    }
}
