/*
 * Handles the end of a level in the normal, survival and challenge modes, and moves the camera
 * after the player each frame. Each completion method resets the completion screen and updates the
 * saved cLevelData at an index built from chapter, level and mode offsets. It then sends
 * achievements, saves, and switches the state manager to StateLevelComplete. The normal and
 * challenge paths also advance currentLevel and fire a confetti burst at the map's "complete"
 * element. The constructor splits its level number with the same offsets (50 per chapter, 250 for
 * challenge, SCORE_SUGAR for survival), so the two must stay in step. updateView eases viewPos and
 * viewScale toward their targets, clamps them to the level bounds and rebuilds the view boxes.
 */
#region

using System;
using System.Collections.Generic;
using Box2D.XNA;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;

#endregion



namespace Gardatra
{
    internal partial class cGame
    {
        #region state functions

        /// <summary>
        /// Extra data for each live Box2D contact, keyed by the engine's own Contact object.
        /// </summary>
        private Dictionary<Contact, cContactInfo> contacts = new Dictionary<Contact, cContactInfo>();
        private List<cCameraZone> cameras = new List<cCameraZone>();
        private List<cHole> holes = new List<cHole>();
        private List<cJoint> joints = new List<cJoint>();
        private List<cSpringJoint> sjoints = new List<cSpringJoint>();

        private cSprite[] numbers = new cSprite[10];

        /// <summary>
        /// Oriented view rectangle, rebuilt by updateView every call; viewBoundsAA is then set from
        /// it.
        /// </summary>
        private cOBox2f viewBounds = new cOBox2f();
        private cAABox2f viewBoundsAA = new cAABox2f();

        #endregion state functions

        /// <summary>
        /// Finishes a normal chapter level: updates and saves its record, grants unlocks and
        /// achievements, posts a leaderboard entry on a perfect run, then moves to the
        /// level-complete state with a confetti burst.
        /// </summary>
        private void playerCompleteLevel()
        {
            pLevelCompleteScreen.resetAnimation();

            // Play Sound.
            GardatraAudio.PlaySfxOnChannel(2, soundLevelComplete.rand_element());
            
            // Flat save index, 50 slots per chapter: chapter 1, level 3 gives 3 + 1 * 50 = 53. It
            // is computed before currentLevel is incremented further down.
            int levelIndex = currentLevel + currentChapter * 50;
            cLevelData currLevel = cMainGame.get().getData().getLevelData(levelIndex);

            // Checked before bComplete is set below, so these unlocks fire only on the first
            // full-game completion of the level; trial runs never unlock.
            if (!cMainGame.get().isTrial() && !currLevel.bComplete)
            {
                switch (levelIndex)
                {
                    case 4:
                    case 9:
                    case 19:
                    case 29:
                    case 38:
                        bSurvivalUnlocked = true;
                        break;
                }

                // Index 19 is in the survival list above and also sets the bonus unlock.
                if (levelIndex == 19)
                {
                    bBonusUnlocked = true;
                }
            }

            currLevel.bComplete = true;
            // Base score plus time bonus, then SCORE_STICKER is added once for collecting all
            // sugar and once more for a perfect run.
            int finalScore = levelDataScore + levelDataTimeBonus;
            if (currentSuger == totalSuger)
            {
                currLevel.bSugar = true;
                finalScore += SCORE_STICKER;
            }

            if (bLevelDataGotSticker)
            {
                currLevel.bSticker = true;
            }

            // A perfect run needs zero deaths, all sugar and the sticker together; bSugar and
            // bSticker above are set on their own.
            if (levelDataDeaths == 0 && currentSuger == totalSuger && bLevelDataGotSticker)
            {
                currLevel.bPerfect = true;
                finalScore += SCORE_STICKER;
                finalLevelTime = levelDataTime;

                // perfectTime only ever goes down, so it holds the best perfect time seen.
                if (levelDataTime < currLevel.perfectTime)
                {
                    currLevel.perfectTime = levelDataTime;
                }

                if (cMainGame.get().wantXBL())
                {
                    SignedInGamer gamer = Gamer.SignedInGamers[PlayerIndex.One];
                    if (gamer != null)
                    {
                        // Rating is int.MaxValue minus the scaled total, so a lower total perfect
                        // time gives a higher rating on a best-score board.
                        int totalTime = int.MaxValue;
                        int currentLevelTotalTime = 0;
                        LeaderboardEntry entry = null;
                        if (currentChapter == 0)
                        {
                            // The chapter's summed perfect time is scaled by 1000 / 30: a total of
                            // 900 becomes 30000, giving a rating of int.MaxValue - 30000.
                            currentLevelTotalTime =
                                (int) ((cMainGame.get().getData().getTotalPerfectTime(0)/(float) 30)*1000);
                            // Board 0 is chapter 0 and board 1 is chapter 1; challenge uses board
                            // 2 and survival starts at 3.
                            LeaderboardIdentity id = LeaderboardIdentity.Create(LeaderboardKey.BestScoreLifeTime, 0);
                            entry = gamer.LeaderboardWriter.GetLeaderboard(id);
                        }
                        else if (currentChapter == 1)
                        {
                            currentLevelTotalTime =
                                (int) ((cMainGame.get().getData().getTotalPerfectTime(1)/(float) 30)*1000);
                            LeaderboardIdentity id = LeaderboardIdentity.Create(LeaderboardKey.BestScoreLifeTime, 1);
                            entry = gamer.LeaderboardWriter.GetLeaderboard(id);
                        }

                        totalTime -= currentLevelTotalTime;
                        // Rating is clamped so it is not negative.
                        entry.Rating = (long) Math.Max(totalTime, 0.0f);
                        entry.Columns.SetValue("Outcome", LeaderboardOutcome.Win);
                        entry.Columns.SetValue("TimeStamp", DateTime.Now);
                    }
                }
            }

            // The stored score is only raised, never lowered by a worse run.
            if (finalScore > currLevel.score)
            {
                currLevel.score = finalScore;
            }
            // The edited record is written back before SaveState so the save includes it.
            cMainGame.get().getData().setLevelData(levelIndex, currLevel);

            // Achievement flags are only set to true here, never cleared; a level finished with no
            // sugar earns index 4.
            if (currentSuger == 0)
            {
                cMainGame.get().getData().setAchievement(4, true);
            }
            if (bAchievementNoJump)
            {
                cMainGame.get().getData().setAchievement(3, true);
            }

            // Level-specific achievements: index 0 on level 37 with no keys held, index 1 on level
            // 14 with at most two sugar, index 2 on level 21 when bAchievementNoBack is still set.
            if (levelIndex == 37)
            {
                if (getKeys() == 0)
                {
                    cMainGame.get().getData().setAchievement(0, true);
                }
            }
            else if (levelIndex == 14)
            {
                if (currentSuger <= 2)
                {
                    cMainGame.get().getData().setAchievement(1, true);
                }
            }
            else if (levelIndex == 21)
            {
                if (bAchievementNoBack)
                {
                    cMainGame.get().getData().setAchievement(2, true);
                }
            }
            // Achievements are sent and the game saved before the state change, so progress is
            // stored even if the completion screen is left early.
            cMainGame.get().sendAchievements();
            cMainGame.get().SaveState();

            // Advances to the next level for the completion screen; levelIndex above still refers
            // to the level just finished.
            currentLevel++;
            bLevelComplete = true;
            levelCompleteFrames = 90;

            states.gotoState(StateLevelComplete);

            // The burst is centred on the map scene's "complete" element.
            cVec2f pos = pMapScene.getElement("complete").getPosition();

            // complete marker
            cParticle2D p = gameParticles.addParticle();
            // addParticle can return null when gameParticles has no free slot, so each particle is
            // skipped rather than set up.
            if (p != null)
            {
                p.setVelocity(new cVec2f(0, 0), 0);
                // Marker particle: stays still, grows from size 0 to 5 and fades alpha from 1 to 0
                // over its short life.
                p.setSprite(particleIndiciesConfetti[4]);
                p.setPosition(pos);
                p.setLifeDuration(6);
                p.setSize(0, 5);
                p.setAlpha(1, 0);
                p.setRotationAndSpeed(GardatraMath.Randf(2 * (float) Math.PI), GardatraMath.Randf(-0.1f, 0.1f));
                p.setDepth(SCORE_STICKER);
                p.finalise(256);
            }
            // Up to 256 confetti pieces; fewer appear if the pool runs out.
            for (int i = 0; i < 256; i++)
            {
                p = gameParticles.addParticle();
                if (p != null)
                {
                    // A speed of 12 to 48 along y, turned by a random angle, sends each piece out
                    // in a random direction from the marker.
                    cVec2f dir = new cVec2f(0, GardatraMath.Randf(12, 48));
                    dir.rotate(GardatraMath.Randf(0, 360));
                    p.setVelocity(dir, 0.1f);
                    p.setSprite(particleIndiciesConfetti[GardatraMath.Rand( 0, 4 ) ]);
                    p.setPosition(pos);
                    p.setLifeDuration(HEIGHT_GROUND_FRONT);
                    p.setSize(GardatraMath.Randf(0.6f, 0.8f), GardatraMath.Randf(0.6f, 0.8f));
                    // A random extra delay of at least 3 staggers the pieces so the burst does not
                    // appear in one frame.
                    p.setDelay(GardatraMath.Rand(0, 10) + 3);
                    p.setGravity(new cVec2f(0, GardatraMath.Randf(0.3f, 0.5f)));
                    p.setSinGravityMove(GardatraMath.Randf(32.0f, 128.0f), 1.0f, GardatraMath.Randf(0.005f, 0.01f), 15);
                    p.setSinScale(GardatraMath.Randf(0.005f, 0.06f), GardatraMath.Rand(0, 2));
                    p.setRotationAndSpeed(GardatraMath.Randf(2 * (float) Math.PI), GardatraMath.Randf(-0.1f, 0.1f));
                    p.setDepth(SCORE_STICKER);
                    p.finalise(256);
                }
            }

            // The player controller is told last, after state, save and effects are all set.
            playerController.levelComplete();
        }

        /// <summary>
        /// Finishes a survival run: posts the sugar count to that level's leaderboard, keeps the
        /// best sugar count as the score, saves and enters the completion state. Unlike the other
        /// paths it plays no sound, fires no confetti and does not advance currentLevel.
        /// </summary>
        private void playerCompleteSurvival()
        {
            pLevelCompleteScreen.resetAnimation();

            if (!cMainGame.get().isTrial())
            {
                SignedInGamer gamer = Gamer.SignedInGamers[PlayerIndex.One];
                if (gamer != null)
                {
                    int LEADERBOARD_SURVIVAL_OFFSET = 3;
                    
                    // Survival boards follow the three boards used by the chapters and challenge:
                    // survival level 0 uses board 3, level 1 uses board 4.
                    int leaderboardId = currentLevel + LEADERBOARD_SURVIVAL_OFFSET;
                    LeaderboardIdentity id = LeaderboardIdentity.Create(LeaderboardKey.BestScoreLifeTime, leaderboardId);
                    LeaderboardEntry entry = gamer.LeaderboardWriter.GetLeaderboard(id);

                    // In survival the rating is simply the sugar collected.
                    entry.Rating = currentSuger;
                    entry.Columns.SetValue("Outcome", LeaderboardOutcome.Win);
                    entry.Columns.SetValue("TimeStamp", DateTime.Now);
                }
            }

            // Survival records sit at currentLevel + SCORE_SUGAR, the same offset the constructor
            // strips off.
            cLevelData currLevel = cMainGame.get().getData().getLevelData((currentLevel + SCORE_SUGAR));
            // Only a higher sugar count replaces the saved score.
            if (currentSuger > currLevel.score)
            {
                currLevel.score = currentSuger;
            }

            cMainGame.get().getData().setLevelData((currentLevel + SCORE_SUGAR), currLevel);
            cMainGame.get().sendAchievements();
            cMainGame.get().SaveState();

            bLevelComplete = true;
            levelCompleteFrames = 90;

            states.gotoState(StateLevelComplete);

            playerController.levelComplete();
        }

        /// <summary>
        /// Finishes a challenge level. It scores like playerCompleteLevel but saves at index
        /// currentLevel + 250, grants no unlocks or level achievements, and posts a combined time
        /// for all challenge levels.
        /// </summary>
        private void playerCompleteChallenge()
        {
            pLevelCompleteScreen.resetAnimation();
            
            // Play Sound.
            GardatraAudio.PlaySfxOnChannel(2, soundLevelComplete.rand_element());

            // Challenge records start at save index 250, matching the offset the constructor
            // removes.
            int LEVEL_OFFSET = 250;

            int levelIndex = currentLevel + LEVEL_OFFSET;
            cLevelData currLevel = cMainGame.get().getData().getLevelData(levelIndex);

            currLevel.bComplete = true;
            int finalScore = levelDataScore + levelDataTimeBonus;
            if (currentSuger == totalSuger)
            {
                currLevel.bSugar = true;
                finalScore += SCORE_STICKER;
            }

            if (bLevelDataGotSticker)
            {
                currLevel.bSticker = true;
            }

            // Same perfect-run rule as normal levels; only a perfect run can lower perfectTime.
            if (levelDataDeaths == 0 && currentSuger == totalSuger && bLevelDataGotSticker)
            {
                currLevel.bPerfect = true;
                finalScore += SCORE_STICKER;
                finalLevelTime = levelDataTime;

                if (levelDataTime < currLevel.perfectTime)
                {
                    currLevel.perfectTime = levelDataTime;
                }
            }

            if (finalScore > currLevel.score)
            {
                currLevel.score = finalScore;
            }
            cMainGame.get().getData().setLevelData(levelIndex, currLevel);

            cMainGame.get().sendAchievements();

            cMainGame.get().SaveState();

            // The leaderboard post runs after SaveState and only in challenge mode with a
            // signed-in first player.
            SignedInGamer gamer = Gamer.SignedInGamers[PlayerIndex.One];
            if (bChallengeMode && gamer != null)
            {
                int totalTime = int.MaxValue;

                float currentTime = 0;
                // Sums perfectTime over the five challenge records 250 to 254, whether or not each
                // has been finished.
                for (int i = 0; i < 5; i++)
                {
                    currentTime += cMainGame.get().getData().getLevelData(250 + i).perfectTime;
                }
                // Same 1000 / 30 scaling as the chapter boards: a sum of 1500 becomes 50000, so
                // the rating is int.MaxValue - 50000.
                int currentLevelTotalTime = (int) ((currentTime / (float) 30) * 1000);

                totalTime -= currentLevelTotalTime;
                LeaderboardIdentity id = LeaderboardIdentity.Create(LeaderboardKey.BestScoreLifeTime, 2);
                LeaderboardEntry entry = gamer.LeaderboardWriter.GetLeaderboard(id);
                entry.Rating = totalTime;
                entry.Columns.SetValue("Outcome", LeaderboardOutcome.Win);
                entry.Columns.SetValue("TimeStamp", DateTime.Now);
            }


            // Moves on to the next challenge level; the save index above was built before this
            // step.
            currentLevel++;
            bLevelComplete = true;
            levelCompleteFrames = 90;

            states.gotoState(StateLevelComplete);

            cVec2f pos = pMapScene.getElement("complete").getPosition();

            // complete marker
            cParticle2D p = gameParticles.addParticle();
            if (p != null)
            {
                p.setVelocity(new cVec2f(0, 0), 0);
                p.setSprite(particleIndiciesConfetti[4]);
                p.setPosition(pos);
                p.setLifeDuration(6);
                p.setSize(0, 5);
                p.setAlpha(1, 0);
                p.setRotationAndSpeed(GardatraMath.Randf(2 * (float) Math.PI), GardatraMath.Randf(-0.1f, 0.1f));
                p.setDepth(SCORE_STICKER);
                p.finalise(256);
            }
            for (int i = 0; i < 256; i++)
            {
                p = gameParticles.addParticle();
                if (p != null)
                {
                    cVec2f dir = new cVec2f(0, GardatraMath.Randf(12, 48));
                    dir.rotate(GardatraMath.Randf(0, 360));
                    p.setVelocity(dir, 0.1f);
                    p.setSprite(particleIndiciesConfetti[GardatraMath.Rand( 0, 4 ) ]);
                    p.setPosition(pos);
                    p.setLifeDuration(HEIGHT_GROUND_FRONT);
                    p.setSize(GardatraMath.Randf(0.6f, 0.8f), GardatraMath.Randf(0.6f, 0.8f));
                    p.setDelay(GardatraMath.Rand(0, 10) + 3);
                    p.setGravity(new cVec2f(0, GardatraMath.Randf(0.3f, 0.5f)));
                    p.setSinGravityMove(GardatraMath.Randf(32.0f, 128.0f), 1.0f, GardatraMath.Randf(0.005f, 0.01f), 15);
                    p.setSinScale(GardatraMath.Randf(0.005f, 0.06f), GardatraMath.Rand(0, 2));
                    p.setRotationAndSpeed(GardatraMath.Randf(2 * (float) Math.PI), GardatraMath.Randf(-0.1f, 0.1f));
                    p.setDepth(SCORE_STICKER);
                    p.finalise(256);
                }
            }

            playerController.levelComplete();
        }

        /// <summary>
        /// Four slots for key objects.
        /// </summary>
        public cGlaElementGameObj[] keyObjects = new cGlaElementGameObj[4];

        // the generic object holder type
        public cObjList<cGameObj> lAll = new cObjList<cGameObj>();
        /// <summary>
        /// Objects queued to join lAll.
        /// </summary>
        public cObjList<cGameObj> lAllToAdd = new cObjList<cGameObj>();
        public cObjList<cGameObj> respawnObjects = new cObjList<cGameObj>();
        public cObjList<cGameObj> pickupObjects = new cObjList<cGameObj>();
        public cObjList<cGameObj> backgroundObjects = new cObjList<cGameObj>();
        public cObjList<cGameObj> allWorldObjects = new cObjList<cGameObj>();

        /// <summary>
        /// Particle pools with fixed capacities: 1024 for world effects such as the completion
        /// confetti and 256 for the HUD.
        /// </summary>
        public cParticleManager2D gameParticles = new cParticleManager2D(1024);
        public cParticleManager2D hudParticles = new cParticleManager2D(256);

        public cParicleSprites particleIndiciesUpdraft = new cParicleSprites();
        public cParicleSprites particleIndiciesTrail = new cParicleSprites();
        public cParicleSprites particleIndiciesFire = new cParicleSprites();
        public cParicleSprites particleIndiciesDeath = new cParicleSprites();
        public cParicleSprites particleIndiciesRadar = new cParicleSprites();
        public cParicleSprites particleIndiciesSuger = new cParicleSprites();
        public cParicleSprites particleIndiciesConfetti = new cParicleSprites();
        public cParicleSprites particleIndiciesDeathConfetti = new cParicleSprites();
        public cParicleSprites particleIndiciesShootingStar = new cParicleSprites();
        public cParicleSprites particleIndiciesRespawn = new cParicleSprites();
        public cParicleSprites particleIndiciesLeafs = new cParicleSprites();
        public cParicleSprites particleIndiciesBarrel = new cParicleSprites();
        public cParicleSprites particleIndiciesRainDrop = new cParicleSprites();
        public cParicleSprites particleIndiciesDust = new cParicleSprites();
        public cParicleSprites particleIndiciesRope = new cParicleSprites();
        public cParicleSprites particleIndiciesBeanBag = new cParicleSprites();
        public cParicleSprites particleIndiciesSpark = new cParicleSprites();
        public cParicleSprites particleInciciesLava = new cParicleSprites();
        public cParicleSprites particleIndiciesSpace = new cParicleSprites();
        public cParicleSprites particleIndiciesRain = new cParicleSprites();
        public cParicleSprites particleIndiciesWaterCloud = new cParicleSprites();
        public cParicleSprites particleIndiciesFlash = new cParicleSprites();
        public cParicleSprites particleIndiciesHeart = new cParicleSprites();
        public cParicleSprites particleIndiciesSticker = new cParicleSprites();
        public cParicleSprites particleIndiciesRock = new cParicleSprites();
        public cParicleSprites particleIndiciesMetal = new cParicleSprites();
        public cParicleSprites particleIndiciesDynamiteSpark = new cParicleSprites();


        #region sounds

        // All the SFX
        public cSoundHolder soundAirCannon = new cSoundHolder();
        public cSoundHolder soundBeanbagHit_wood = new cSoundHolder();
        public cSoundHolder soundBeanbagHit_rope = new cSoundHolder();
        public cSoundHolder soundKeyPickup = new cSoundHolder();
        public cSoundHolder soundKeyUnlock = new cSoundHolder();
        public cSoundHolder soundCheckpoint = new cSoundHolder();
        public cSoundHolder soundSugar = new cSoundHolder();
        public cSoundHolder soundPlayerBoost = new cSoundHolder();
        public cSoundHolder soundSticker = new cSoundHolder();
        public cSoundHolder soundLevelComplete = new cSoundHolder();
        public cSoundHolder soundBounce = new cSoundHolder();
        public cSoundHolder soundWoodExplode = new cSoundHolder();
        public cSoundHolder soundLavaShootAir = new cSoundHolder();
        public cSoundHolder soundLavaShoot = new cSoundHolder();
        public cSoundHolder soundLavaExplode = new cSoundHolder();
        public cSoundHolder soundRainSpit = new cSoundHolder();
        public cSoundHolder soundRope = new cSoundHolder();
        public cSoundHolder soundRopeLong = new cSoundHolder();
        public cSoundHolder soundPlayerDeath = new cSoundHolder();
        public cSoundHolder soundPlayerHit = new cSoundHolder();
        public cSoundHolder soundRockExplode = new cSoundHolder();
        public cSoundHolder soundWaterCloudExplode = new cSoundHolder();
        public cSoundHolder soundPlayerStart = new cSoundHolder();
        public cSoundHolder soundMetalSpin = new cSoundHolder();
        public cSoundHolder soundMetalGrind = new cSoundHolder();
        public cSoundHolder soundWoodWood = new cSoundHolder();
        public cSoundHolder soundWoodMetal = new cSoundHolder();
        public cSoundHolder soundWoodCard = new cSoundHolder();
        public cSoundHolder soundDinoOpen = new cSoundHolder();
        public cSoundHolder soundDinoClose = new cSoundHolder();
        public cSoundHolder soundKeyArcade = new cSoundHolder();
        public cSoundHolder soundKeySpace = new cSoundHolder();
        public cSoundHolder soundSpaceDie = new cSoundHolder();
        public cSoundHolder soundLargeRainDrop = new cSoundHolder();
        public cSoundHolder soundWaterCloud = new cSoundHolder();
        public cSoundHolder soundSharkBite = new cSoundHolder();
        public cSoundHolder soundDynamite = new cSoundHolder();

        public cSoundHolder soundStickerHud = new cSoundHolder();

        #endregion

        #region methods

        /// <summary>
        /// Moves the camera one frame toward its target by viewType, keeps it inside the level
        /// bounds, then rebuilds viewBounds and viewBoundsAA from the result.
        /// </summary>
        private void updateView()
        {
            // The countdown is lowered before easing, so on the last eased frame the divisor is 1
            // and the view lands exactly on the target.
            if (viewMoveFrames > 0)
            {
                viewMoveFrames--;
            }
            switch (viewType)
            {
                // Center view: targets the player at the default scale.
                case 0: // center view
                {
                    viewPosTarget = new cVec2f(playerObj.getPosition());
                    viewScaleTarget = viewScaleDefault;
                    if (viewMoveFrames > 0)
                    {
                        // Moves a 1 / viewMoveFrames share of the remaining gap: a 30-unit gap
                        // with 3, 2, then 1 frames left closes by 10 each frame and ends on the
                        // target.
                        viewPos -= (viewPos - viewPosTarget)/(float) viewMoveFrames;
                        viewScale -= (viewScale - viewScaleTarget)/(float) viewMoveFrames;
                    }
                    else
                    {
                        viewPos = viewPosTarget;
                        viewScale = viewScaleTarget;
                    }
                }
                    break;
                // Focus view: eases toward a viewPosTarget and viewScaleTarget set elsewhere,
                // without reading the player.
                case 1: // focus view
                {
                    if (viewMoveFrames > 0)
                    {
                        viewPos -= (viewPos - viewPosTarget)/(float) viewMoveFrames;
                        viewScale -= (viewScale - viewScaleTarget)/(float) viewMoveFrames;
                    }
                    else
                    {
                        viewPos = viewPosTarget;
                        viewScale = viewScaleTarget;
                    }
                }
                    break;
                // Follows the player on y only; the x target stays as it was.
                case 3: // y follow view
                {
                    viewPosTarget.y = playerObj.getPosition().y;
                    if (viewMoveFrames > 0)
                    {
                        viewPos -= (viewPos - viewPosTarget)/(float) viewMoveFrames;
                        viewScale -= (viewScale - viewScaleTarget)/(float) viewMoveFrames;
                    }
                    else
                    {
                        viewPos = viewPosTarget;
                        viewScale = viewScaleTarget;
                    }
                }
                    break;
                // Follows the player on x only; the y target stays as it was.
                case 4: // x follow view
                {
                    viewPosTarget.x = playerObj.getPosition().x;
                    if (viewMoveFrames > 0)
                    {
                        viewPos -= (viewPos - viewPosTarget)/(float) viewMoveFrames;
                        viewScale -= (viewScale - viewScaleTarget)/(float) viewMoveFrames;
                    }
                    else
                    {
                        viewPos = viewPosTarget;
                        viewScale = viewScaleTarget;
                    }
                }
                    break;
                // Instant view: position snaps to the player at once while scale still eases.
                case 2: // instant view
                {
                    viewPosTarget = playerObj.getPosition();
                    if (viewMoveFrames > 0)
                    {
                        viewPos = viewPosTarget;
                        viewScale -= (viewScale - viewScaleTarget)/(float) viewMoveFrames;
                    }
                    else
                    {
                        viewPos = viewPosTarget;
                        viewScale = viewScaleTarget;
                    }
                }
                    break;
            }

            // Half the visible width in graphics units at the current scale. The centre is clamped
            // so that half-width stays inside levelBoundsMin and levelBoundsMax, converted to
            // world units by gfx2World.
            float x = GardatraSystem.GetScreenWidth()*0.5f/viewScale;
            viewPos.x = GardatraMath.Clamp(viewPos.x, (levelBoundsMin.x + x)*Globals.gfx2World,
                                        (levelBoundsMax.x - x)*Globals.gfx2World);

            // Same clamp on the vertical axis with half the screen height.
            float y = GardatraSystem.GetScreenHeight()*0.5f/viewScale;
            viewPos.y = GardatraMath.Clamp(viewPos.y, (levelBoundsMin.y + y)*Globals.gfx2World,
                                        (levelBoundsMax.y - y)*Globals.gfx2World);

            // With bDrawPh set the box uses a fixed 1.6 times the screen size instead of the
            // scaled screen size. The box is centred at viewPos in graphics units and turned by
            // gravRot.
            if (bDrawPh)
            {
                viewBounds.set(viewPos*Globals.world2Gfx,
                               new cVec2f(GardatraSystem.GetScreenWidth()*1.6f,
                                          GardatraSystem.GetScreenHeight()*1.6f),
                               gravRot);
            }
            else if (currentChapter == 1)
            {
                viewBounds.set(viewPos*Globals.world2Gfx,
                               new cVec2f(GardatraSystem.GetScreenWidth()/viewScale,
                                          GardatraSystem.GetScreenHeight()/viewScale),
                               gravRot);
            }
            else
            {
                viewBounds.set(viewPos*Globals.world2Gfx,
                               new cVec2f(GardatraSystem.GetScreenWidth()/viewScale,
                                          GardatraSystem.GetScreenHeight()/viewScale),
                               gravRot);
            }

            // Creates the axis-aligned box only if it is null; otherwise it is reset from
            // viewBounds.
            if (viewBoundsAA == null)
            {
                viewBoundsAA = new cAABox2f(viewBounds);
            }
            else
            {
                viewBoundsAA.set(viewBounds);
            }
        }

        #endregion methods



        /// <summary>
        /// Decodes the flat level number into mode, chapter and level. It is the reverse of the
        /// index built when a level is completed.
        /// </summary>
        public cGame(int level)
        {
            frameCount = 0;

            states = new cStateManager<cGame>(this);

            bChallengeMode = false;
            bSurvivalMode = false;
            currentChapter = 0;

            currentLevel = level;
            // Indices from 250 upward are challenge levels: 252 becomes challenge level 2.
            if (currentLevel >= 250)
            {
                bChallengeMode = true;
                currentLevel -= 250;
            }

            // Anything still at or above SCORE_SUGAR is a survival level and keeps chapter 0.
            if (currentLevel >= SCORE_SUGAR)
            {
                bSurvivalMode = true;
                currentLevel -= SCORE_SUGAR;
            }
            else
            {
                // Otherwise 50 levels per chapter: 53 gives chapter 1, level 3.
                currentChapter = currentLevel/50;
                currentLevel -= currentChapter*50;
            }

            gfx2d = new cGfx2D(GardatraSystem.GetRenderer());

            fontMain = cMainGame.get().pMenuFont;
            fontChalk = cMainGame.get().pChalkFont;
        }


        /// <summary>
        /// Runs when the garbage collector finalizes the object, so resources are freed at a time
        /// the game does not control.
        /// </summary>
        ~cGame()
        {
            unloadAllResources();
        }

    }
}
