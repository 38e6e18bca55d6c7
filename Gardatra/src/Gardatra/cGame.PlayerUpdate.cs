/*
 * Runs the player's per-frame game logic and input for the game class. updatePlayer first eases
 * the storm loop's volume and pitch toward targets that decay each call. It then walks the holes
 * list once to raise ambient sound levels, spawn particles by hole type and react to the player
 * standing inside a hole. After that it picks the camera mode from camera zones, handles
 * checkpoints, and returns early on death. Otherwise it goes on to collect pickups and lets
 * dynamic objects block dynamic updrafts for one frame. updateControls turns the hole-type bit,
 * keys and touches into HUD animations, steering force and boosts.
 */
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;

//---------
// Storm!
// Game/Game State Class
// Primary Game Class
//---------
namespace Gardatra
{
    //-------------
    // Game Class
    //---------
    partial class cGame
    {
        /// <summary>
        /// Called once per frame; it reads and writes many game fields (sound levels, view state,
        /// spawn data, score) that other methods of the class also use. The early return after the
        /// checkpoint pass means pickups and the dynamic-updraft check run only while the player is
        /// not being killed or dead.
        /// </summary>
        void updatePlayer()
        {
            // Kept so the channel volume is only pushed to audio when the eased value actually
            // changed this call.
            float soundVolOld = stormVolume;

            // The target decays by 0.02 every call, so it must be raised elsewhere each frame for
            // the storm to stay loud.
            stormVolumeAim -= 0.02f;

            stormVolumeAim = GardatraMath.Clamp(stormVolumeAim, 0, 0.9f);

            // Steps the volume by at most 0.05 toward the target without overshooting; e.g. volume
            // 0.0 and target 0.9 decaying to 0.88 gives 0.05 after this call.
            if (stormVolume < stormVolumeAim)
            {
                stormVolume += 0.05f;
                if (stormVolume > stormVolumeAim)
                {
                    stormVolume = stormVolumeAim;
                }
            }
            else if (stormVolume > stormVolumeAim)
            {
                stormVolume -= 0.05f;
                if (stormVolume < stormVolumeAim)
                {
                    stormVolume = stormVolumeAim;
                }
            }
            stormVolume = GardatraMath.Clamp(stormVolume, 0, 0.9f);

            // Skips the audio call on frames where the eased volume is unchanged, such as when it
            // already sits on the target.
            if (stormVolume != soundVolOld)
            {
                GardatraAudio.SetVolumeOnChannel(0, stormVolume);
            }

            // While the storm is silent, every call plays a random boost clip on channel 0 at that
            // zero volume.
            if (stormVolume <= 0)
            {
                GardatraAudio.PlaySfxOnChannel(0, soundPlayerBoost.rand_element(), stormVolume, 1, 1);
            }

            // Same easing as the volume, but the target is clamped to 0.9..3 only after the step.
            // With target 0.9 and pitch 0.9, the target decays to 0.88 and the pitch moves to 0.88
            // before the target is clamped back up.
            stormPitchAim -= 0.02f;
            if (stormPitch < stormPitchAim)
            {
                stormPitch += 0.05f;
                if (stormPitch > stormPitchAim)
                {
                    stormPitch = stormPitchAim;
                }
            }
            else if (stormPitch > stormPitchAim)
            {
                stormPitch -= 0.05f;
                if (stormPitch < stormPitchAim)
                {
                    stormPitch = stormPitchAim;
                }
            }

            stormPitchAim = GardatraMath.Clamp(stormPitchAim, 0.9f, 3f); 



            // Declared here but only used by the camera-zone pass further down, where it means
            // "player is inside a camera zone".
            bool bInHole = false;
            // Cleared before the loop so the player is only marked as over a hole if some hole
            // contains it on this frame.
            playerController.clearHole();
            for (int i = 0; i < holes.Count; i++)
            {
                // Inactive holes are skipped entirely this pass: no sound, particles or
                // containment check. They are re-enabled after the check unless they are triggers.
                if (holes[i].getActive())
                {
                    if (holes[i].getType() == eHoleType.HOLE_UP)
                    {
                        // The hole position is in graphics units and converted to world units
                        // here; the distance is converted back to pixels below.
                        cVec2f camPos = viewPos - holes[i].getPos() * Globals.gfx2World;

                        float length = camPos.getLength();

                        float lengthPoint = PrimitiveTests2f.DistPointOBBox(new cOBox2f(holes[i].getPoly().getBounds()), viewPos);

                        float tvol;
                        float tvol2;

                        // Both volumes fall linearly from 1 at the hole to 0 at 768 pixels away. A
                        // camera 384 pixels from the hole centre gives tvol 0.5. The box distance
                        // gives tvol2, which is scaled by 0.3 and capped at 0.3.
                        tvol = (1.0f - (length * Globals.world2Gfx) / 768);
                        tvol2 = (1.0f - (lengthPoint * Globals.world2Gfx) / 768);
                        tvol2 *= 0.3f;
                        tvol2 = GardatraMath.Clamp(tvol2, 0, 0.3f);

                        tvol = GardatraMath.Clamp(tvol, 0, 1);

                        // The stored levels are only ever raised in this loop, so with several
                        // holes the nearest one wins.
                        if (tvol2 > soundWindVol)
                        {
                            soundWindVol = tvol2;
                        }
                        if (tvol > soundWindUpVol)
                        {
                            soundWindUpVol = tvol;
                        }
                        // Each looping sound starts once at volume 0 and is guarded by its flag,
                        // so later frames only change its level.
                        if (!bSoundWindUpAmb)
                        {
                            bSoundWindUpAmb = true;
                            GardatraAudio.PlaySfxOnChannel(17, soundWindUpLoop, 0, 1, 1);
                        }

                        if (!bSoundWindAmb)
                        {
                            bSoundWindAmb = true;
                            GardatraAudio.PlaySfxOnChannel(16, soundWindLoop, 0, 1, 1);
                        }

                        // One updraft particle every 9th frame; its lifetime is the hole's height
                        // in pixels divided by 5, e.g. a 200 pixel tall hole gives 40 frames.
                        if (frameCount % 9 == 0)
                        {
                            float holeSize = holes[i].getPoly().getBounds().getSizeY() * Globals.world2Gfx;
                            int lifeTime = (int)(holeSize / 5);

                            cParticle2D pParticle = gameParticles.addParticle();

                            if (pParticle != null)
                            {
                                pParticle.setVelocity(new cVec2f(0.0f, -5.0f), 0.0f);
                                pParticle.setSprite(particleIndiciesUpdraft[0]);

								// The hole position is passed straight through, since it is
								// already in graphics units.
								pParticle.setPosition(holes[i].getPos());

                                pParticle.setLifeDuration(lifeTime);
                                pParticle.setSize(1.0f, 2.5f);

                                pParticle.setDepth(HEIGHT_PARTICLES_BACK);


                                pParticle.finalise(256);

                            }
                        }
                    }
                    else if (holes[i].getType() == eHoleType.HOLE_UP_DYNAMIC)
                    {
                        // Same distance-to-volume mapping as the plain updraft. The box-distance
                        // volume here is scaled by 0.75 and capped at 0.7, so the general wind can
                        // get louder near a dynamic updraft.
                        cVec2f camPos = viewPos - holes[i].getPos() * Globals.gfx2World;

                        float length = camPos.getLength();

                        float lengthPoint = PrimitiveTests2f.DistPointOBBox(new cOBox2f(holes[i].getPoly().getBounds()), viewPos);


                        float tvol;
                        float tvol2;

                        tvol = (1.0f - (length * Globals.world2Gfx) / 768);
                        tvol2 = (1.0f - (lengthPoint * Globals.world2Gfx) / 768);
                        tvol2 *= 0.75f;

                        tvol2 = GardatraMath.Clamp(tvol2, 0, 0.7f);

                        tvol = GardatraMath.Clamp(tvol, 0, 1);

                        if (tvol2 > soundWindVol)
                        {
                            soundWindVol = tvol2;
                        }

                        if (tvol > soundWindDynamicVol)
                        {
                            soundWindDynamicVol = tvol;
                        }

                        if (!bSoundWindAmb)
                        {
                            bSoundWindAmb = true;
                            GardatraAudio.PlaySfxOnChannel(16, soundWindLoop, 0, 1, 1);
                        }

                        if (!bSoundWindDynamicAmb)
                        {
                            bSoundWindDynamicAmb = true;
                            GardatraAudio.PlaySfxOnChannel(15, soundWindDynamicLoop, 0, 1, 1);
                        }

                        // Unlike the other branches, a rain-sprite particle is spawned on every
                        // frame this hole is active.
                        cParticle2D pParticle = gameParticles.addParticle();

						if (pParticle != null)
						{
							// Speed 30 along (0,-30), turned by -3 degrees and then by Randf(6)
							// degrees, giving a slightly varied spray angle.
							cVec2f rainVel = new cVec2f(0, -30);
							rainVel.rotate(MathHelper.ToRadians(-3));
							rainVel.rotate(MathHelper.ToRadians(GardatraMath.Randf(6)));
							pParticle.setVelocity(rainVel, -0.05f);

							pParticle.setSprite(particleIndiciesRain.rand_element());

							// Spawn point is jittered -5..5 pixels horizontally and 20..60 pixels
							// vertically from the hole position.
							pParticle.setPosition(holes[i].getPos() + new cVec2f(GardatraMath.Randf(-5, 5), GardatraMath.Randf(20, 60)));

							pParticle.setLifeDuration(30);
							pParticle.setSize(2.5f, 2.5f);

							pParticle.setDepth(4900);

							pParticle.finalise(4352);
						}

                        // Every 4th frame an extra fire-sprite particle is added that drifts
                        // sideways with a sine wobble and fades in.
                        if (frameCount % 4 == 0)
                        {
                            pParticle = gameParticles.addParticle();

                            if (pParticle != null)
                            {
                                pParticle.setVelocity(new cVec2f(Gardatra.GardatraMath.Randf(-5, 5), -10.0f), 0.01f);
                                pParticle.setSinMove(Gardatra.GardatraMath.Randf(25, 50), 0.99f, Gardatra.GardatraMath.Randf(0.05f, 0.1f));
                                pParticle.setSprite(particleIndiciesFire[0]);


                                pParticle.setPosition(holes[i].getPos() + new cVec2f(0, GardatraMath.Randf(10, 30)));

                                pParticle.setLifeDuration(30);
                                pParticle.setSize(1.0f, 1.0f);



                                pParticle.setAlpha(0, 1.0f); // this particle fades in!

                                pParticle.setDepth(HEIGHT_PARTICLES_FRONT);

                                pParticle.finalise(256);
                            }
                        }
                    }

                    else if (holes[i].getType() == eHoleType.HOLE_FIRE)
                    {
                        // Get Distance from Camera
                        float point = PrimitiveTests2f.DistPointOBBox(new cOBox2f(holes[i].getPoly().getBounds()), viewPos);

                        // Only the box distance is used here, mapped to 0..1 over 768 pixels as
                        // for the updrafts.
                        float tvol;
                        tvol = (1.0f - (point * Globals.world2Gfx) / 768);
                        tvol = GardatraMath.Clamp(tvol, 0, 1);


                        if (tvol > soundLavaVol)
                        {
                            soundLavaVol = tvol;
                        }

                        if (!bSoundLavaAmb)
                        {
                            bSoundLavaAmb = true;
                            GardatraAudio.PlaySfxOnChannel(14, soundLavaLoop, 0, 1, 1);
                        }

                        // Channel 14 gets the running maximum lava level each time a fire hole is
                        // processed. Channel 14 is also where the rain loop is started.
                        GardatraAudio.SetVolumeOnChannel(14, soundLavaVol);


                        // Every 6th frame a particle spawns at a random point in the hole's
                        // bounds. The bounds are in world units (corners 0 and 2 as min and max),
                        // hence the conversion to pixels.
                        if (frameCount % 6 == 0)
                        {
                            cParticle2D pParticle = gameParticles.addParticle();

                            if (pParticle != null)
                            {
                                pParticle.setVelocity(new cVec2f(Gardatra.GardatraMath.Randf(-1, 1), -5.0f), 0.01f);
                                pParticle.setSinMove(50, 0.95f, 0.03f);
                                pParticle.setSprite(particleIndiciesFire[0]);

                                cVec2f pointMin = holes[i].getPoly().getBounds().getCorner(0);
                                cVec2f pointMax = holes[i].getPoly().getBounds().getCorner(2);
                                cVec2f rand = new cVec2f(GardatraMath.Randf(pointMin.x, pointMax.x), GardatraMath.Randf(pointMin.y, pointMax.y));

                                pParticle.setPosition(rand * Globals.world2Gfx);

                                pParticle.setLifeDuration(70);
                                pParticle.setSize(1.0f, 1.0f);

                                pParticle.setDepth(HEIGHT_PARTICLES_FRONT);
                                pParticle.finalise(256);
                            }
                        }
                    }
                    else if (holes[i].getType() == eHoleType.HOLE_SMOKE)
                    {
                        // Same particle setup as fire holes but drawn at ground-front depth, with
                        // no sound and no kill on contact.
                        if (frameCount % 6 == 0)
                        {
                            cParticle2D pParticle = gameParticles.addParticle();

                            if (pParticle != null)
                            {
                                pParticle.setVelocity(new cVec2f(Gardatra.GardatraMath.Randf(-1, 1), -5.0f), 0.01f);
                                pParticle.setSinMove(50, 0.95f, 0.03f);
                                pParticle.setSprite(particleIndiciesFire[0]);

                                cVec2f pointMin = holes[i].getPoly().getBounds().getCorner(0);
                                cVec2f pointMax = holes[i].getPoly().getBounds().getCorner(2);
                                cVec2f rand = new cVec2f(GardatraMath.Randf(pointMin.x, pointMax.x), GardatraMath.Randf(pointMin.y, pointMax.y));

                                pParticle.setPosition(rand * Globals.world2Gfx);

                                pParticle.setLifeDuration(70);
                                pParticle.setSize(1.0f, 1.0f);

                                pParticle.setDepth(HEIGHT_GROUND_FRONT);
                                pParticle.finalise(256);
                            }
                        }
                    }

                    else if (holes[i].getType() == eHoleType.HOLE_RIGHT)
                    {
                        // Get Distance from Camera
                        float point = PrimitiveTests2f.DistPointOBBox(new cOBox2f(holes[i].getPoly().getBounds()), viewPos);

                        // Side-wind holes only feed the general wind level, scaled by 0.3 and
                        // capped at 0.3.
                        float tvol;
                        tvol = (1.0f - (point * Globals.world2Gfx) / 768);
                        tvol *= 0.3f;
                        tvol = GardatraMath.Clamp(tvol, 0, 0.3f);

                        if (tvol > soundWindVol)
                        {
                            soundWindVol = tvol;
                        }

                        if (!bSoundWindAmb)
                        {
                            bSoundWindAmb = true;
                            GardatraAudio.PlaySfxOnChannel(16, soundWindLoop, 0, 1, 1);
                        }

                        // Candidate x range runs from 512 pixels behind the player to 1536 pixels
                        // (48 * 32) ahead, in world units.
                        float spawnXMin = playerController.getPosition().x - 512 * Globals.gfx2World;
                        float spawnXMax = playerController.getPosition().x + 48 * 32 * Globals.gfx2World;


                        cVec2f pointMin = holes[i].getPoly().getBounds().getCorner(0);
                        cVec2f pointMax = holes[i].getPoly().getBounds().getCorner(2);

                        // A random point is drawn each frame, x from the player band and y from
                        // the hole's vertical extent.
                        cVec2f point2 = new cVec2f(GardatraMath.Randf(spawnXMin, spawnXMax), GardatraMath.Randf(pointMin.y, pointMax.y));


                        // The particle is kept only if the random x also lies inside the hole's
                        // horizontal extent, so leaves appear only where the hole overlaps the
                        // band around the player.
                        if (point2.x > pointMin.x && point2.x < pointMax.x)
                        {
                            if (frameCount % 6 == 0)
                            {
                                cParticle2D pParticle = gameParticles.addParticle();

                                if (pParticle != null)
                                {
                                    // Leaves move right at 16 and start at zero height scale,
                                    // relying on the sine scale and spin to show them tumbling.
                                    pParticle.setVelocity(new cVec2f(16, 0.0f), 0.01f);
                                    pParticle.setSinMove(50, 0.95f, 0.03f);
                                    pParticle.setSprite(particleIndiciesLeafs.rand_element());


                                    pParticle.setPosition(point2 * Globals.world2Gfx);

                                    pParticle.setLifeDuration(70);
                                    pParticle.setSize(1.0f, 0.0f);
                                    pParticle.setSinScale(GardatraMath.Randf(0.005f, 0.06f), GardatraMath.Rand(0, 2));

                                    pParticle.setRotationAndSpeed(GardatraMath.Randf(2 * MathHelper.Pi), GardatraMath.Randf(-0.1f, 0.1f));

                                    pParticle.setDepth(HEIGHT_PARTICLES_FRONT);
                                    pParticle.finalise(256 + 16);
                                }
                            }
                        }
                    }
                    else if (holes[i].getType() == eHoleType.HOLE_LEFT)
                    {
                        // Get Distance from Camera
                        float point = PrimitiveTests2f.DistPointOBBox(new cOBox2f(holes[i].getPoly().getBounds()), viewPos);

                        float tvol;
                        tvol = (1.0f - (point * Globals.world2Gfx) / 768);
                        tvol *= 0.3f;
                        tvol = GardatraMath.Clamp(tvol, 0, 0.3f);

                        if (tvol > soundWindVol)
                        {
                            soundWindVol = tvol;
                        }

                        if (!bSoundWindAmb)
                        {
                            bSoundWindAmb = true;
                            GardatraAudio.PlaySfxOnChannel(16, soundWindLoop, 0, 1, 1);
                        }

                        // Mirror of the right-blowing case: the band reaches 1536 pixels behind
                        // and 600 pixels ahead of the player.
                        float spawnXMin = playerController.getPosition().x - 48 * 32 * Globals.gfx2World;
                        float spawnXMax = playerController.getPosition().x + 600 * Globals.gfx2World;




                        cVec2f pointMin = holes[i].getPoly().getBounds().getCorner(0);
                        cVec2f pointMax = holes[i].getPoly().getBounds().getCorner(2);

                        cVec2f point2 = new cVec2f(GardatraMath.Randf(spawnXMin, spawnXMax), GardatraMath.Randf(pointMin.y, pointMax.y));


                        if (point2.x > pointMin.x && point2.x < pointMax.x)
                        {
                            if (frameCount % 6 == 0)
                            {
                                cParticle2D pParticle = gameParticles.addParticle();

                                if (pParticle != null)
                                {
                                    // Leaves move left at 16, the opposite of the right-blowing
                                    // hole.
                                    pParticle.setVelocity(new cVec2f(-16, 0.0f), 0.01f);
                                    pParticle.setSinMove(50, 0.95f, 0.03f);
                                    pParticle.setSprite(particleIndiciesLeafs.rand_element());


                                    pParticle.setPosition(point2 * Globals.world2Gfx);

                                    pParticle.setLifeDuration(70);
                                    pParticle.setSize(1.0f, 0.0f);
                                    pParticle.setSinScale(GardatraMath.Randf(0.005f, 0.06f), GardatraMath.Rand(0, 2));

                                    pParticle.setRotationAndSpeed(GardatraMath.Randf(2 * MathHelper.Pi), GardatraMath.Randf(-0.1f, 0.1f));


                                    pParticle.setDepth(HEIGHT_PARTICLES_FRONT);
                                    pParticle.finalise(256 + 16);

                                }
                            }
                        }
                    }
                    else if (holes[i].getType() == eHoleType.HOLE_RAIN)
                    {
                        // Rain spawns across a band 400 pixels (16 * 25) behind to 1536 pixels
                        // ahead of the player. It is limited only vertically by the hole's bounds,
                        // so it is not confined to the hole's width.
                        float spawnXMin = playerController.getPosition().x - 16 * 25 * Globals.gfx2World;
                        float spawnXMax = playerController.getPosition().x + 48 * 32 * Globals.gfx2World;

                        if (!bSoundRainAmb)
                        {
                            bSoundRainAmb = true;
                            // Unlike the wind and lava loops, rain starts at a fixed 0.75 volume
                            // and is not changed here.
                            GardatraAudio.PlaySfxOnChannel(14, soundRainLoop, 0.75f, 1, 1);
                        }

                        // Two rain particles every 3rd frame, each with a fixed (-16, 32) velocity
                        // and a random size of 0.5..1.
                        if (frameCount % 3 == 0)
                        {
                            for (int particleCount = 0; particleCount < 2; particleCount++)
                            {

                                cParticle2D pParticle = gameParticles.addParticle();

                                if (pParticle != null)
                                {
                                    cVec2f rainVec = new cVec2f(0, GardatraMath.Randf(4, 12));
                                    rainVec.rotate(GardatraMath.Randf(0, 360));

                                    pParticle.setVelocity(new cVec2f(-16, 32), 0.01f);
                                    pParticle.setSprite(particleIndiciesRain.rand_element());

                                    cVec2f pointMin = holes[i].getPoly().getBounds().getCorner(0);
                                    cVec2f pointMax = holes[i].getPoly().getBounds().getCorner(2);

                                    cVec2f part = new cVec2f(GardatraMath.Randf(spawnXMin, spawnXMax), GardatraMath.Randf(pointMin.y, pointMax.y));

                                    pParticle.setPosition(part * Globals.world2Gfx);

                                    pParticle.setLifeDuration(60);

                                    pParticle.setSize(Gardatra.GardatraMath.Randf(0.5f, 1f));

                                    pParticle.setDepth(HEIGHT_PARTICLES_FRONT);
                                    pParticle.setRenderMode(2);
                                    pParticle.finalise(4352);
                                }
                            }
                        }
                    }


                    // Containment uses the player's world position directly against the hole
                    // polygon, unlike pickups, which test in the pickup's local frame.
                    if (holes[i].getPoly().isPointIn(playerController.getPosition()))
                    {
                        // Fire holes both make sound and particles and kill on contact; the kill
                        // itself is handled elsewhere through bKillPlayer.
                        if (holes[i].getType() == eHoleType.HOLE_DEATH || holes[i].getType() == eHoleType.HOLE_FIRE)
                        {
                            bKillPlayer = true;
                        }
                        else if (holes[i].getType() == eHoleType.HOLE_END && bLevelComplete == false)
                        {
                            // The bLevelComplete guard keeps completion from firing again on later
                            // frames while the player stays in the end hole.
                            if (bChallengeMode)
                            {
                                playerCompleteChallenge();
                            }
                            else
                            {
                                playerCompleteLevel();
                            }
                        }
                        else if (holes[i].getType() == eHoleType.HOLE_TRIGGER)
                        {
                            // The trigger's linked body is looked up as a game object and
                            // activated only if its controller is a dynamic object.
                            cGameObj go = getObject(holes[i].getTriggerBody());

                            if (go.getLogicController() is cDynamicObject)
                            {
                                cDynamicObject dObj = go.getLogicController() as cDynamicObject;
                                dObj.activate();
                            }

                            // Triggers are the one type not re-enabled at the end of the loop, so
                            // a trigger fires only once.
                            holes[i].setActive(false);

                        }
                        else
                        {


                            // Standing inside an updraft overrides the distance-based maximum with
                            // a fixed wind level, 0.6 for plain and 1.0 for dynamic updrafts.
                            if (holes[i].getType() == eHoleType.HOLE_UP)
                            {
                                soundWindVol = 0.6f;
                            }
                            else if (holes[i].getType() == eHoleType.HOLE_UP_DYNAMIC)
                            {
                                soundWindVol = 1.0f;
                            }
                            // Any other type marks the player as over this hole. If several
                            // contain the player, the last one in the list is kept.
                            playerController.setOverHole(holes[i]);
                        }
                    }
                }
                // Re-enabling here means a hole deactivated at the end of the previous call is
                // skipped for just one pass.
                if (holes[i].getType() != eHoleType.HOLE_TRIGGER)
                {
                    holes[i].setActive(true);
                }
            }

            // A dying player is not left marked as over a hole, even if containment set one above.
            if (bKillPlayer || bDeath)
            {
                playerController.clearHole();
            }
            bInHole = false;


            for (int i = 0; i < cameras.Count; i++)
            {
                if (cameras[i].getType() == eViewType.VIEW_CENTER_POINT ||
                    cameras[i].getType() == eViewType.VIEW_CENTER_X ||
                    cameras[i].getType() == eViewType.VIEW_CENTER_Y)
                {
                    if (cameras[i].getPoly().isPointIn(playerController.getPosition()))
                    {
                        bInHole = true;

                        // A zone only takes over from the default view, so the first matching zone
                        // in the list wins until the player leaves all zones.
                        if (viewType == (int)eViewType.VIEW_DEFAULT)
                        {
                            viewType = (int)cameras[i].getType();
                            bDefaultViewSet = false;

                            // A 26-frame camera move starts only if no move is already in
                            // progress.
                            if (viewMoveFrames == 0)
                            {
                                viewMoveFrames = 26;
                            }

                            viewPosTarget = cameras[i].getCenterPoint() * Globals.gfx2World;

                            // Scale factor is the default scale plus 0.45, capped at 1. For a
                            // default of 0.5 and zone zoom 2, vsd is 0.95 and the target scale is
                            // 2 * 0.5 * 0.95 = 0.95.
                            float vsd = viewScaleDefault + 0.45f;
                            vsd = GardatraMath.Clamp(vsd, 0, 1);

                            viewScaleTarget = cameras[i].getZoom() * viewScaleDefault * vsd;
                        }


                    }
                }
                else if (cameras[i].getType() == eViewType.VIEW_ZOOM)
                {
                    if (cameras[i].getPoly().isPointIn(playerController.getPosition()))
                    {
                        bInHole = true;

                        // Zoom zones change only the scale target and leave the view position
                        // target alone.
                        if (viewType == (int)eViewType.VIEW_DEFAULT)
                        {
                            viewType = (int)eViewType.VIEW_ZOOM;
                            bDefaultViewSet = false;

                            if (viewMoveFrames == 0)
                            {
                                viewMoveFrames = 26;
                            }

                            float vsd = viewScaleDefault + 0.45f;
                            vsd = GardatraMath.Clamp(vsd, 0, 1);

                            viewScaleTarget = cameras[i].getZoom() * viewScaleDefault * vsd;
                        }

                    }
                }
            }

            // Outside every zone the view type resets at once, but the 20-frame return move starts
            // only once, and only when no other move is running. If one is running, this branch
            // waits for it to reach 0 on a later frame.
            if (bInHole == false)
            {
                viewType = (int)eViewType.VIEW_DEFAULT;
                if (viewMoveFrames == 0)
                {
                    if (bDefaultViewSet == false)
                    {
                        bDefaultViewSet = true;
                        viewMoveFrames = 20;
                    }
                }

            }


            // Check for checkpoints
            bool bCheckpointTouched = false;
            // Only ACTIVE checkpoints react. Touching one records its position as the spawn point
            // and disables restart-on-death. It also snapshots keys, sugar count and gravity
            // rotation.
            foreach (cGameObj go in this.respawnObjects.objects)
            {
                if (go.getLogicController() is cRespawnObject)
                {
                    cRespawnObject respawnObj = (go.getLogicController() as cRespawnObject);

                    if (respawnObj.getState() == eRespawnActivity.ACTIVE)
                    {
                        if (respawnObj.getHole().getPoly().isPointIn(playerController.getPosition()))
                        {
                            {
								GardatraAudio.PlaySfxOnChannel(12, soundCheckpoint.rand_element(), 1, 1, 0);

                                bRestartLevelOnDeath = false;
                                this.spawnPoint = respawnObj.getPosition();
                                // SENTINEL marks the touched checkpoint so the second pass can
                                // tell it apart from the others.
                                respawnObj.setState(eRespawnActivity.SENTINEL);
                                bCheckpointTouched = true;

                                saveKeys();
                                this.savedSuger = this.currentSuger;

                                this.savedRot = this.gravRot;

                            }
                        }
                    }
                }
            }

            // Rotates states after a touch: every INACTIVE checkpoint is re-armed to ACTIVE and
            // the touched SENTINEL becomes INACTIVE. If A is touched while B was INACTIVE, A ends
            // INACTIVE and B ends ACTIVE.
            if (bCheckpointTouched)
            {
                foreach (cGameObj go in this.respawnObjects.objects)
                {
                    if (go.getLogicController() is cRespawnObject)
                    {
                        cRespawnObject respawnObj = (go.getLogicController() as cRespawnObject);

                        if (respawnObj.getState() == eRespawnActivity.INACTIVE)
                        {
                            respawnObj.setState(eRespawnActivity.ACTIVE);
                        }
                        else
                            if (respawnObj.getState() == eRespawnActivity.SENTINEL)
                            {
                                respawnObj.setState(eRespawnActivity.INACTIVE);
                            }
                    }
                }
            }
            // Returning here skips pickups, including the pickup saves for a checkpoint touched on
            // this same frame.
            if (bKillPlayer || bDeath)
            {
                return;
            }
            // END HOLES



            // Sticker/Sugar Holes
            foreach (cGameObj go in this.pickupObjects.objects)
            {
                // Each object in pickupObjects is expected to carry a cPickupObject controller.
                cPickupObject pickupObj = (go.getLogicController() as cPickupObject);

                // Pickup state is saved on the same frame the checkpoint snapshot of keys and
                // sugar is taken.
                if (bCheckpointTouched)
                {
                    pickupObj.save();
                }

                if (pickupObj.isActive())
                {
                    // Particle type holes
                    if (pickupObj.getType() >= eHolePickupType.HOLE_STICKER_BASE && pickupObj.getType() <= eHolePickupType.HOLE_STICKER_END)
                    {
                        // Active stickers sparkle every 2nd frame. Particles start at random
                        // points in a box from -30..+30 pixels across and -20..+30 pixels down
                        // around the pickup, and fade out.
                        if (frameCount % 2 == 0)
                        {
                            cParticle2D pParticle = gameParticles.addParticle();
                            if (pParticle != null)
                            {
                                pParticle.setVelocity(new cVec2f(Gardatra.GardatraMath.Randf(-1, 1), -2.0f), 0.01f);
                                pParticle.setSinMove(50, 0.95f, 0.01f);
                                pParticle.setSprite(particleIndiciesFire[0]);

                                cVec2f pointMin = pickupObj.getPosition() * Globals.world2Gfx - new cVec2f(30, 20);
                                cVec2f pointMax = pickupObj.getPosition() * Globals.world2Gfx + new cVec2f(30, 30);

                                cVec2f rand = new cVec2f(GardatraMath.Randf(pointMin.x, pointMax.x), GardatraMath.Randf(pointMin.y, pointMax.y));

                                pParticle.setPosition(rand);

                                pParticle.setLifeDuration(30);
                                pParticle.setSize(0.5f, 0.5f);

                                pParticle.setAlpha(1.0f, 0f);

                                pParticle.setDepth(HEIGHT_GROUND_BEHIND);
                                pParticle.finalise(256);
                            }
                        }
                    }
                }

                cCollisionPoly2f holePoly = pickupObj.getHole().getPoly();

                cVec2f playerPos = playerController.getPosition();

                // Moves the player into the pickup's local frame (translate, then rotate by the
                // negative rotation), so the hole polygon is defined around the pickup's origin
                // without rotation.
                playerPos = playerPos - pickupObj.getPosition();
                playerPos.rotate(-pickupObj.getRotation());

                if (pickupObj.isActive())
                {
                    if (holePoly.isPointIn(playerPos))
                    {
                        if (pickupObj.getType() >= eHolePickupType.HOLE_KEY_BASE && pickupObj.getType() <= eHolePickupType.HOLE_KEY_END)
                        {
                            GardatraAudio.PlaySfxOnChannel(12, soundKeyPickup.rand_element(), 1, 1, 0);
                            // Each key direction sets its own flag in the saved key set.
                            if (pickupObj.getType() == eHolePickupType.HOLE_KEY_LEFT)
                            {
                                setKeys(cGlobalPersist.KEY_LEFT, true);
                            }
                            else if (pickupObj.getType() == eHolePickupType.HOLE_KEY_RIGHT)
                            {
                                setKeys(cGlobalPersist.KEY_RIGHT, true);
                            }
                            else if (pickupObj.getType() == eHolePickupType.HOLE_KEY_UP)
                            {
                                setKeys(cGlobalPersist.KEY_UP, true);
                            }
                            else if (pickupObj.getType() == eHolePickupType.HOLE_KEY_DOWN)
                            {
                                setKeys(cGlobalPersist.KEY_DOWN, true);
                            }
                        }
                        else if (pickupObj.getType() == eHolePickupType.HOLE_SUGAR)
                        {
                            // Sugar adds to the count and score and enlarges the HUD sugar sprite
                            // to 1.1. It also bursts 10 particles outward at speed 2..6 in random
                            // directions.
                            currentSuger++;

                            // Add to Score
                            levelDataScore += cGame.SCORE_SUGAR;

                            float scale = 1.1f;
                            pHudScene.getSprite("suger").setScale(new cVec2f(scale, scale));
                            sfxSuger();

                            for (int particleCount = 0; particleCount < 10; particleCount++)
                            {
                                cParticle2D pParticle = gameParticles.addParticle();

                                if (pParticle != null)
                                {
                                    cVec2f vecPart = new cVec2f(0, GardatraMath.Randf(2, 6));
                                    vecPart.rotate(GardatraMath.Randf(0, 360));

                                    pParticle.setVelocity(vecPart, 0.1f);

                                    pParticle.setSprite(particleIndiciesSuger[0]);

                                    pParticle.setPosition(pickupObj.getPosition() * Globals.world2Gfx);

                                    pParticle.setLifeDuration(30);

                                    pParticle.setSize(1.0f, 0.0f);
                                    pParticle.setRotationAndSpeed(GardatraMath.Randf(2 * MathHelper.Pi), GardatraMath.Randf(-0.2f, cGame.WORLD_GRAVITY));
                                    pParticle.setDepth(HEIGHT_PARTICLES_BACK);
                                    pParticle.finalise(512 + 256);

                                }

                            }
                        }

                        else if (pickupObj.getType() >= eHolePickupType.HOLE_STICKER_BASE && pickupObj.getType() <= eHolePickupType.HOLE_STICKER_END)
                        {
							GardatraAudio.PlaySfxOnChannel(2, soundSticker.rand_element(), 1, 1, 0);
                            cVec2f pos = pickupObj.getPosition() * Globals.world2Gfx;
                            // Records that this level's sticker was collected, alongside the score
                            // bonus.
                            bLevelDataGotSticker = true;

                            levelDataScore += cGame.SCORE_STICKER;

                            {
                                cParticle2D pParticle = gameParticles.addParticle();

                                if (pParticle != null)
                                {
                                    pParticle.setVelocity(new cVec2f(0, 0), 0);

                                    pParticle.setSprite(particleIndiciesConfetti[4]);

                                    pParticle.setPosition(pos);

                                    // A single 6-frame flash that grows from size 0 to 2 while
                                    // fading out.
                                    pParticle.setLifeDuration(6);

                                    pParticle.setSize(0.0f, 2.0f);
                                    pParticle.setAlpha(1, 0);

                                    pParticle.setRotationAndSpeed(GardatraMath.Randf(2 * MathHelper.Pi), GardatraMath.Randf(-0.1f, 0.1f));
                                    pParticle.setDepth(cGame.SCORE_STICKER);
                                    pParticle.finalise(256);

                                }
                            }
                            // Then 20 confetti pieces burst at speed 3..12. Each waits Rand(0,10)
                            // + 3 frames, falls under its own gravity of 0.15..0.25, and sways on
                            // a sine path for 90 frames.
                            for (int particleCount = 0; particleCount < 20; particleCount++)
                            {
                                cParticle2D pParticle = gameParticles.addParticle();

                                if (pParticle != null)
                                {
                                    cVec2f vecPart = new cVec2f(0, GardatraMath.Randf(3, 12));
                                    vecPart.rotate(GardatraMath.Randf(0, 360));

                                    pParticle.setVelocity(vecPart, 0.1f);
                                    pParticle.setSprite(particleIndiciesConfetti[GardatraMath.Rand(0, 4)]);

                                    pParticle.setPosition(pos);

                                    pParticle.setLifeDuration(90);

                                    pParticle.setSize(Gardatra.GardatraMath.Randf(0.4f, 0.5f), Gardatra.GardatraMath.Randf(0.4f, 0.5f));

                                    pParticle.setDelay(Gardatra.GardatraMath.Rand(0, 10) + 3);
                                    pParticle.setGravity(new cVec2f(0, GardatraMath.Randf(0.15f, 0.25f)));
                                    pParticle.setSinGravityMove(GardatraMath.Randf(16, 64), 1f, GardatraMath.Randf(0.005f, 0.01f), 15);
                                    pParticle.setSinScale(GardatraMath.Randf(0.005f, 0.06f), GardatraMath.Rand(0, 2));

                                    pParticle.setRotationAndSpeed(GardatraMath.Randf(2 * MathHelper.Pi), GardatraMath.Randf(-0.1f, 0.1f));
                                    pParticle.setDepth(cGame.SCORE_STICKER);
                                    pParticle.finalise(256);

                                }
                            }
                        }


                        // Any collected pickup is deactivated so it cannot be taken twice.
                        pickupObj.deactivate();
                    }
                }
            }


            //-------
            // Dynamic Updraft
            if (bDynamicUpdraft)
            {
                // Any dynamic object inside a dynamic updraft disables that hole. On the next call
                // the hole gives no wind, particles or containment before being re-enabled, so the
                // block is rechecked every frame.
                foreach (cGameObj go in this.lAll.objects)
                {
                    if (go.getLogicController() is cDynamicObject)
                    {
                        cDynamicObject dObj = (go.getLogicController() as cDynamicObject);

                        for (int i = 0; i < holes.Count; i++)
                        {
                            if (holes[i].getType() == eHoleType.HOLE_UP_DYNAMIC)
                            {
                                if (holes[i].getPoly().isPointIn(dObj.getPosition()))
                                {
                                    holes[i].setActive(false);
                                }
                            }
                        }
                    }
                }
            }


        }


        /// <summary>
        /// Called per frame to refresh the HUD hint and apply input. Keyboard and touch effects add
        /// up, so both can push the player on the same frame.
        /// </summary>
        void updateControls()
        {

            // Update HUD
            if ((playerController.getHoleType() & 16384) != 0)
            {
                if (hudControlType != 1)
                {
                    hudControlType = 1;
                    pHudJumpToFire.setFrame(0);
                    pHudJumpToFire.playAnimation(false);
                }
            }
            else
            {
                if (hudControlType != 0)
                {
                    {
                        hudControlType = 0;
                        pHudFireToJump.setFrame(0);
                        pHudFireToJump.playAnimation(false);
                    }
                }
            }
            // Both animations advance every call whichever mode is current.
            pHudJumpToFire.updateAnimation();
            pHudFireToJump.updateAnimation();



            //--------
            // Standard Inputs
            KeyboardState keyboardState = Keyboard.GetState();

            // Right or D wins when both directions are held. Only steering left clears the no-back
            // achievement flag.
            if ((keyboardState.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.Right)) ||
                (keyboardState.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.D)))
            {
                {
                    playerController.applyForce(2.8f);
                }
            }
            else if ((keyboardState.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.Left)) ||
                (keyboardState.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.A)))
            {
                {
                    playerController.applyForce(-2.8f);

					bAchievementNoBack = false;
                }
            }

			// Space boosts on every frame it is held and clears the no-jump achievement flag.
			if (keyboardState.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.Space))
			{
				playerController.boost();
				bAchievementNoJump = false;
			}





            // Debug drawing runs on every frame B is held.
            if (Microsoft.Xna.Framework.Input.Keyboard.GetState().IsKeyDown(Microsoft.Xna.Framework.Input.Keys.B))
            {
                DBGdebugDraw();
            }

            cTouches ts;

            GardatraSystem.GetTouches(out ts);
            // Each pressed touch is tested against the brake zone first, then left, then right, so
            // a touch in overlapping zones counts only for the first. Two touches in the right
            // zone call applyForce twice in one frame.
            for (int i = 0; i < ts.size(); i++)
            {
                if (ts.isPressed(i))
                {
                    if (PrimitiveTests2f.IntersectPointConvexPoly(ts.get(i).position, brakeZone))
                    {
                        playerController.boost();

						bAchievementNoJump = false;

                    }
                    else if (PrimitiveTests2f.IntersectPointConvexPoly(ts.get(i).position, steerLeftZone))
                    {
                        playerController.applyForce(-2.8f);


						bAchievementNoBack = false;
                    }
                    else if (PrimitiveTests2f.IntersectPointConvexPoly(ts.get(i).position, steerRightZone))
                    {
                        {
                            playerController.applyForce(2.8f);
                        }
                    }
                }
            }
        }
    }
}
