/*
 * Plays the sound and spawns the particle effects for a destroyed game object, picking the effect
 * from the object's type constant in addObjectDeathParticles; both saw types go to caseSparkSaw.
 * Most cases first compute a volume that fades with distance from viewPos and play a sound on the
 * shared channelExplode field, which both methods advance through channels 8 to 11. Each case then
 * requests particles from gameParticles, sets position, velocity, sprite, lifetime, size, spin and
 * depth, and calls finalise as the last call on each particle. An unmatched type gets no sound and
 * no particles.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input.Touch;

namespace Gardatra
{
    partial class cGame
    {
        // -------------------------------------------------------
        // addObjectDeathParticles  ------------------------------
        // -------------------------------------------------------
        public void addObjectDeathParticles(cVec2f pos, int type, cVec2f vel)
        {
            // dist and vol are declared once and reused by every case that plays a distance-scaled
            // sound. pos is the object's position and vel its velocity, and some cases build
            // particle velocities from vel.
            float dist, vol;
            cParticle2D particle;
            // The switch has no default branch, so a type not listed here produces neither sound
            // nor particles. Several cases are near copies of each other, so a change made in one
            // case does not reach the others.
            switch (type)
            {
                // Wood crate: a distance-scaled wood sound, one short colour burst and 20 debris
                // pieces thrown outward from the object's velocity.
                case cGameObj.TYPE_WOOD_CRATE_SPAWN:

                    // pos is scaled by gfx2World before being compared with viewPos, so dist is
                    // the length of the gap between the object and the view position in viewPos's
                    // units.
                    dist = (this.viewPos - pos * Globals.gfx2World).getLength();
                    // The gap is scaled by world2Gfx and divided by half of VIEW_WIDTH. For
                    // example, a gap of a quarter of VIEW_WIDTH gives 1 - 0.25 / 0.5 = 0.5, a gap
                    // of zero gives 1, and any gap beyond half of VIEW_WIDTH gives a negative
                    // value.
                    vol = (1.0f - (dist * Globals.world2Gfx) / (Dimensions.VIEW_WIDTH / 2));
                    // Clamping keeps the volume in the range 0 to 1, so an object too far from the
                    // view ends at 0 instead of a negative volume.
                    vol = GardatraMath.Clamp(vol, 0, 1);

                    // A silent object plays nothing and leaves channelExplode unchanged, so only
                    // audible explosions use up a channel.
                    if (vol > 0)
                    {
                        // The wood sound is picked at random from soundWoodExplode each time, and
                        // is played at pitch-like argument 1.0 with the computed volume on the
                        // current explosion channel.
                        GardatraAudio.PlaySfxOnChannel(channelExplode, this.soundWoodExplode.rand_element(), vol, 1.0f, 0);                        
                        // Moving to the next channel after each play lets up to four overlapping
                        // explosion sounds share channels instead of cutting each other off at
                        // once.
                        channelExplode++;
                        // Once channelExplode is inside 8 to 11 it cycles 8, 9, 10, 11, 8; the
                        // counter is only reset after passing 11, so its starting value decides
                        // where the cycle begins.
                        if (channelExplode > 11)
                        {
                            channelExplode = 8;
                        }
                    }
                    //  Burst of color
                    particle = gameParticles.addParticle();
                    // addParticle can return null, and in that case this particle's setup is
                    // skipped and the case carries on with the rest of its effect.
                    if (particle != null)
                    {
                        // The burst does not move. It lasts 6, grows from size 2 to 3 and fades
                        // alpha from 1 to 0, and this same block appears in many of the cases
                        // below.
                        particle.setVelocity(new cVec2f(0, 0), 0.0f);
                        particle.setSprite(particleIndiciesConfetti[4]);
                        particle.setPosition(pos);
                        particle.setLifeDuration(6);
                        particle.setSize(2, 3);
                        particle.setAlpha(1, 0);
                        // Each burst starts at a random angle within a full turn and spins at a
                        // random rate between -0.1 and 0.1, so repeated bursts do not look the
                        // same.
                        particle.setRotationAndSpeed(GardatraMath.Randf((float)System.Math.PI * 2), GardatraMath.Randf(-0.1f, 0.1f));
                        particle.setDepth(HEIGHT_PARTICLES_BACK);
                        particle.finalise();
                    }

                    //  Debris flying off along the object's velocity
                    for (int i = 0; i < 20; i++)
                    {
                        // Each of the 20 passes requests its own particle, so a null return only
                        // loses that one piece of debris and the loop continues.
                        particle = gameParticles.addParticle();
                        if (particle != null)
                        {
                            // The debris velocity is the object's velocity plus an offset whose
                            // length is between 6 and 16 and whose direction is random, so the
                            // pieces spread around the object's direction of travel.
                            cVec2f randVel = vel;
                            cVec2f randOffset = new cVec2f(0, GardatraMath.Randf(6, 16));
                            randOffset.rotate(GardatraMath.Randf(360));

                            particle.setVelocity(randVel + randOffset, 0.05f);
                            particle.setSprite(particleIndiciesBarrel.rand_element());
                            particle.setPosition(pos);
                            // Debris lasts 60, ten times longer than the burst, and keeps almost
                            // the same size from start to end.
                            particle.setLifeDuration(60);
                            particle.setSize(1, 1.1f);
                            // A constant gravity of 0.5 on the y axis bends each piece's path as
                            // it flies.
                            particle.setGravity(new cVec2f(0, 0.5f));
                            particle.setRotationAndSpeed(GardatraMath.Randf((float)System.Math.PI * 2), GardatraMath.Randf(0.02f));
                            particle.setDepth(HEIGHT_PARTICLES_BACK);
                            particle.finalise();
                        }
                    }
                    break;

                // Wood explosive barrel: the same sound, burst and debris as the wood crate,
                // except that every debris piece is tinted red.
                case cGameObj.TYPE_WOOD_BARREL_EXPLOSIVE_SPAWN:

                    dist = (this.viewPos - pos * Globals.gfx2World).getLength();
                    vol = (1.0f - (dist * Globals.world2Gfx) / (Dimensions.VIEW_WIDTH / 2));
                    vol = GardatraMath.Clamp(vol, 0, 1);

                    if (vol > 0)
                    {
                        GardatraAudio.PlaySfxOnChannel(channelExplode, this.soundWoodExplode.rand_element(), vol, 1.0f, 0);
                        channelExplode++;
                        if (channelExplode > 11)
                        {
                            channelExplode = 8;
                        }
                    }
                    //  Burst of color
                    particle = gameParticles.addParticle();
                    if (particle != null)
                    {
                        particle.setVelocity(new cVec2f(0, 0), 0.0f);
                        particle.setSprite(particleIndiciesConfetti[4]);
                        particle.setPosition(pos);
                        particle.setLifeDuration(6);
                        particle.setSize(2, 3);
                        particle.setAlpha(1, 0);
                        particle.setRotationAndSpeed(GardatraMath.Randf((float)System.Math.PI * 2), GardatraMath.Randf(-0.1f, 0.1f));
                        particle.setDepth(HEIGHT_PARTICLES_BACK);
                        particle.finalise();
                    }

                    //  Debris flying off along the object's velocity
                    for (int i = 0; i < 20; i++)
                    {
                        particle = gameParticles.addParticle();
                        if (particle != null)
                        {
                            cVec2f randVel = vel;
                            cVec2f randOffset = new cVec2f(0, GardatraMath.Randf(6, 16));
                            randOffset.rotate(GardatraMath.Randf(360));

                            particle.setVelocity(randVel + randOffset, 0.05f);
                            particle.setSprite(particleIndiciesBarrel.rand_element());
                            particle.setPosition(pos);
                            particle.setLifeDuration(60);
                            particle.setSize(1, 1.1f);
                            // This colour call is the only difference from the wood crate's
                            // debris, which keeps its untinted sprites.
                            particle.setColor(new Color(235, 73, 54, 255));
                            particle.setGravity(new cVec2f(0, 0.5f));
                            particle.setRotationAndSpeed(GardatraMath.Randf((float)System.Math.PI * 2), GardatraMath.Randf(0.02f));
                            particle.setDepth(HEIGHT_PARTICLES_BACK);
                            particle.finalise();
                        }
                    }
                    break;

                // Wood plank: the same sound and burst as the wood crate, but the debris is thrown
                // mostly backwards against the object's velocity.
                case cGameObj.TYPE_WOOD_PLANK_SPAWN:

                    dist = (this.viewPos - pos * Globals.gfx2World).getLength();
                    vol = (1.0f - (dist * Globals.world2Gfx) / (Dimensions.VIEW_WIDTH / 2));
                    vol = GardatraMath.Clamp(vol, 0, 1);

                    if (vol > 0)
                    {
                        GardatraAudio.PlaySfxOnChannel(channelExplode, this.soundWoodExplode.rand_element(), vol, 1.0f, 0);
                        channelExplode++;
                        if (channelExplode > 11)
                        {
                            channelExplode = 8;
                        }
                    }
                    //  Burst of color
                    particle = gameParticles.addParticle();
                    if (particle != null)
                    {
                        particle.setVelocity(new cVec2f(0, 0), 0.0f);
                        particle.setSprite(particleIndiciesConfetti[4]);
                        particle.setPosition(pos);
                        particle.setLifeDuration(6);
                        particle.setSize(2, 3);
                        particle.setAlpha(1, 0);
                        particle.setRotationAndSpeed(GardatraMath.Randf((float)System.Math.PI * 2), GardatraMath.Randf(-0.1f, 0.1f));
                        particle.setDepth(HEIGHT_PARTICLES_BACK);
                        particle.finalise();
                    }

                    //  Couple of particles moving backwards, at an angle, from the direction that the saw must have traveled
                    for (int i = 0; i < 20; i++)
                    {
                        particle = gameParticles.addParticle();
                        if (particle != null)
                        {
                            // vel is turned half a turn and scaled to a quarter, so a velocity of
                            // (8, 0) becomes roughly (-2, 0) before the random offset is added.
                            cVec2f randVel = vel;
                            randVel.rotate(MathHelper.ToRadians(180));
                            randVel *= 0.25f;
                            // The random offset here is 6 to 12 long, shorter than the crate's 6
                            // to 16, so the plank's debris cloud is tighter.
                            cVec2f randOffset = new cVec2f(0, GardatraMath.Randf(6, 12));
                            randOffset.rotate(GardatraMath.Randf(360));

                            // The second argument is 0.02 here instead of the crate's 0.05, while
                            // the rest of the setup matches the crate's debris.
                            particle.setVelocity(randVel + randOffset, 0.02f);
                            particle.setSprite(particleIndiciesBarrel.rand_element());
                            particle.setPosition(pos);
                            particle.setLifeDuration(60);
                            particle.setSize(1, 1.1f);
                            particle.setGravity(new cVec2f(0, 0.5f));
                            particle.setRotationAndSpeed(GardatraMath.Randf((float)System.Math.PI * 2), GardatraMath.Randf(0.02f));
                            particle.setDepth(HEIGHT_PARTICLES_BACK);
                            particle.finalise();
                        }
                    }
                    break;

                // Rock crate: a rock sound, a colour burst, 12 dust puffs and 20 rock pieces, all
                // drawn at depth SCORE_STICKER instead of HEIGHT_PARTICLES_BACK.
                case cGameObj.TYPE_ROCK_CRATE_SPAWN:

                    dist = (this.viewPos - pos * Globals.gfx2World).getLength();
                    vol = (1.0f - (dist * Globals.world2Gfx) / (Dimensions.VIEW_WIDTH / 2));
                    vol = GardatraMath.Clamp(vol, 0, 1);

                    if (vol > 0)
                    {
                        // The sound comes at random from soundRockExplode rather than the wood
                        // set.
                        GardatraAudio.PlaySfxOnChannel(channelExplode, this.soundRockExplode.rand_element(), vol, 1.0f, 0);
                        channelExplode++;
                        if (channelExplode > 11)
                        {
                            channelExplode = 8;
                        }
                    }

                    particle = gameParticles.addParticle();
                    if (particle != null)
                    {
                        particle.setVelocity(new cVec2f(0, 0), 0.0f);
                        particle.setSprite(particleIndiciesConfetti[4]);
                        particle.setPosition(pos);
                        particle.setLifeDuration(6);
                        particle.setSize(2, 3);
                        particle.setAlpha(1, 0);
                        particle.setRotationAndSpeed(GardatraMath.Randf((float)System.Math.PI * 2), GardatraMath.Randf(-0.1f, 0.1f));
                        particle.setDepth(SCORE_STICKER);
                        particle.finalise();
                    }

                    //  Small Dust puff
                    for (int i = 0; i < 12; i++)
                    {
                        // 12 dust puffs, each requested separately, so running out of particles
                        // only shortens the puff.
                        particle = gameParticles.addParticle();
                        if (particle != null)
                        {
                            // Every puff moves with the same small velocity of (0, -1), so the
                            // dust drifts together instead of scattering.
                            cVec2f randVel = new cVec2f(0.0f, -1.0f);

                            particle.setVelocity(randVel, 0.05f);
                            particle.setSprite(this.particleIndiciesDust.rand_element());
                            // Subtracting half of each bound centres the scatter on pos, giving a
                            // 128 by 192 area when Randf(n) ranges over 0 to n.
                            cVec2f randOffset = new cVec2f(GardatraMath.Randf(128) - 64, GardatraMath.Randf(192) - 96);
                            particle.setPosition(pos + randOffset);
                            particle.setLifeDuration(30);
                            // Dust grows from size 0 to 2 over its 30-long life, so each puff
                            // appears from nothing and then swells.
                            particle.setSize(0, 2);
                            // Subtracting 0.02 from a value up to 0.04 gives a spin between -0.02
                            // and 0.02, so puffs turn either way.
                            particle.setRotationAndSpeed(GardatraMath.Randf((float)System.Math.PI * 2), GardatraMath.Randf(0.04f) - 0.02f);
                            particle.setDepth(SCORE_STICKER);
                            particle.finalise();
                        }
                    }

                    //  Debris flying off along the object's velocity
                    for (int i = 0; i < 20; i++)
                    {
                        particle = gameParticles.addParticle();
                        if (particle != null)
                        {
                            // Rock debris uses the crate's outward velocity, 6 to 16 in a random
                            // direction around vel, with sprites from particleIndiciesRock.
                            cVec2f randVel = vel;
                            cVec2f randOffset = new cVec2f(0, GardatraMath.Randf(6, 16));
                            randOffset.rotate(GardatraMath.Randf(360));

                            particle.setVelocity(randVel + randOffset, 0.05f);
                            particle.setSprite(this.particleIndiciesRock.rand_element());
                            // A second, independent scatter offset is drawn for the start
                            // position, so the rock pieces start spread over the same area as the
                            // dust instead of at one point.
                            cVec2f randOffset2 = new cVec2f(GardatraMath.Randf(128) - 64, GardatraMath.Randf(192) - 96);
                            particle.setPosition(pos + randOffset2);
                            particle.setLifeDuration(60);
                            particle.setSize(1, 1.1f);
                            particle.setGravity(new cVec2f(0, 0.5f));
                            particle.setRotationAndSpeed(GardatraMath.Randf((float)System.Math.PI * 2), GardatraMath.Randf(0.02f));
                            particle.setDepth(SCORE_STICKER);
                            particle.finalise();
                        }
                    }
                    break;

                // Rock explosive barrel: a dynamite sound, two layered spark flashes and 20 debris
                // pieces thrown backwards against vel.
                case cGameObj.TYPE_ROCK_BARREL_EXPLOSIVE_SPAWN:

                    dist = (this.viewPos - pos * Globals.gfx2World).getLength();
                    vol = (1.0f - (dist * Globals.world2Gfx) / (Dimensions.VIEW_WIDTH / 2));
                    vol = GardatraMath.Clamp(vol, 0, 1);

                    if (vol > 0)
                    {
                        // Unlike most cases, this one always plays the first entry of
                        // soundDynamite rather than a random element.
                        GardatraAudio.PlaySfxOnChannel(channelExplode, this.soundDynamite[0], vol, 1.0f, 0);
                        channelExplode++;
                        if (channelExplode > 11)
                        {
                            channelExplode = 8;
                        }
                    }

                    particle = gameParticles.addParticle();
                    if (particle != null)
                    {
                        particle.setVelocity(new cVec2f(0, 0), 0.0f);
                        // The first flash uses spark sprite 2, lasts 8, grows from 1 to 2 and
                        // fades out.
                        particle.setSprite(particleIndiciesDynamiteSpark[2]);
                        particle.setPosition(pos);
                        particle.setLifeDuration(8);
                        particle.setSize(1, 2);
                        particle.setAlpha(1, 0);
                        particle.setRotationAndSpeed(GardatraMath.Randf((float)System.Math.PI * 2), GardatraMath.Randf(-0.1f, 0.1f));
                        particle.setDepth(SCORE_STICKER);
                        particle.finalise();
                    }

                    particle = gameParticles.addParticle();
                    if (particle != null)
                    {
                        particle.setVelocity(new cVec2f(0, 0), 0.0f);
                        // The second flash uses spark sprite 3, grows from 0.5 to 3 and fades out
                        // over 6.
                        particle.setSprite(particleIndiciesDynamiteSpark[3]);
                        particle.setPosition(pos);
                        particle.setLifeDuration(6);
                        particle.setSize(0.5f, 3);
                        particle.setAlpha(1, 0);
                        // The delay of 3 staggers the second flash so it starts after the first
                        // one has already appeared rather than at the same moment.
                        particle.setDelay(3);
                        particle.setRotationAndSpeed(GardatraMath.Randf((float)System.Math.PI * 2), GardatraMath.Randf(-0.1f, 0.1f));
                        particle.setDepth(SCORE_STICKER);
                        particle.finalise();
                    }

                    //  Couple of particles moving backwards, at an angle, from the direction that the saw must have traveled
                    for (int i = 0; i < 20; i++)
                    {
                        particle = gameParticles.addParticle();
                        if (particle != null)
                        {
                            cVec2f randVel = vel;
                            randVel.rotate(MathHelper.ToRadians(180));
                            randVel *= 0.25f;
                            // The random offset is 12 to 24 long, twice the plank's range, so this
                            // debris spreads farther.
                            cVec2f randOffset = new cVec2f(0, GardatraMath.Randf(12, 24));
                            randOffset.rotate(GardatraMath.Randf(360));

                            particle.setVelocity(randVel + randOffset, 0.02f);
                            particle.setSprite(particleIndiciesBarrel.rand_element());
                            particle.setPosition(pos);
                            particle.setLifeDuration(60);
                            particle.setSize(1, 1.1f);
                            particle.setGravity(new cVec2f(0, 0.5f));
                            particle.setRotationAndSpeed(GardatraMath.Randf((float)System.Math.PI * 2), GardatraMath.Randf(0.02f));
                            // The debris is drawn at HEIGHT_PARTICLES_BACK while both flashes
                            // above use SCORE_STICKER, so the flashes and the debris sit at
                            // different depths.
                            particle.setDepth(HEIGHT_PARTICLES_BACK);
                            particle.finalise();
                        }
                    }
                    break;

                // Dynamite: the same sound and two delayed spark flashes as the rock explosive
                // barrel, with no debris.
                case cGameObj.TYPE_ROCK_DYNAMITE_SPAWN:

                    dist = (this.viewPos - pos * Globals.gfx2World).getLength();
                    vol = (1.0f - (dist * Globals.world2Gfx) / (Dimensions.VIEW_WIDTH / 2));
                    vol = GardatraMath.Clamp(vol, 0, 1);

                    if (vol > 0)
                    {
                        GardatraAudio.PlaySfxOnChannel(channelExplode, this.soundDynamite[0], vol, 1.0f, 0);
                        channelExplode++;
                        if (channelExplode > 11)
                        {
                            channelExplode = 8;
                        }
                    }

                    particle = gameParticles.addParticle();
                    if (particle != null)
                    {
                        particle.setVelocity(new cVec2f(0, 0), 0.0f);
                        particle.setSprite(particleIndiciesDynamiteSpark[2]);
                        particle.setPosition(pos);
                        particle.setLifeDuration(8);
                        particle.setSize(1, 2);
                        particle.setAlpha(1, 0);
                        particle.setRotationAndSpeed(GardatraMath.Randf((float)System.Math.PI * 2), GardatraMath.Randf(-0.1f, 0.1f));
                        particle.setDepth(SCORE_STICKER);
                        particle.finalise();
                    }

                    particle = gameParticles.addParticle();
                    if (particle != null)
                    {
                        particle.setVelocity(new cVec2f(0, 0), 0.0f);
                        particle.setSprite(particleIndiciesDynamiteSpark[3]);
                        particle.setPosition(pos);
                        particle.setLifeDuration(6);
                        particle.setSize(0.5f, 3);
                        particle.setAlpha(1, 0);
                        particle.setDelay(3);
                        particle.setRotationAndSpeed(GardatraMath.Randf((float)System.Math.PI * 2), GardatraMath.Randf(-0.1f, 0.1f));
                        particle.setDepth(SCORE_STICKER);
                        particle.finalise();
                    }
                    break;

                // Water cloud: a flash and 20 droplets, with a sound that can be heard from
                // farther away than the other cases.
                case cGameObj.TYPE_WATER_CLOUD_PARTICLE_SPAWN:

                    dist = (this.viewPos - pos * Globals.gfx2World).getLength();
                    // The divisor is half of 1.5 times VIEW_WIDTH, so the sound reaches zero at
                    // 0.75 of VIEW_WIDTH; a gap of 0.375 of VIEW_WIDTH gives 1 - 0.375 / 0.75 =
                    // 0.5.
                    vol = (1.0f - (dist * Globals.world2Gfx) / ((Dimensions.VIEW_WIDTH * 1.5f) / 2));
                    vol = GardatraMath.Clamp(vol, 0, 1);

                    if (vol > 0)
                    {
                        GardatraAudio.PlaySfxOnChannel(channelExplode, this.soundWaterCloudExplode.rand_element(), vol, 1.0f, 0);
                        channelExplode++;
                        if (channelExplode > 11)
                        {
                            channelExplode = 8;
                        }
                    }
                    //  Flash
                    particle = gameParticles.addParticle();
                    if (particle != null)
                    {
                        particle.setVelocity(new cVec2f(0, 0), 0.0f);
                        // The flash sprite replaces the confetti sprite, while its timing, size,
                        // fade and depth match the colour bursts.
                        particle.setSprite(particleIndiciesFlash[0]);
                        particle.setPosition(pos);
                        particle.setLifeDuration(6);
                        particle.setSize(2, 3);
                        particle.setAlpha(1, 0);
                        particle.setRotationAndSpeed(GardatraMath.Randf((float)System.Math.PI * 2), GardatraMath.Randf(-0.1f, 0.1f));
                        particle.setDepth(HEIGHT_PARTICLES_BACK);
                        particle.finalise();
                    }

                    //  Droplets flying off along the object's velocity
                    for (int i = 0; i < 20; i++)
                    {
                        particle = gameParticles.addParticle();
                        if (particle != null)
                        {
                            // Droplets move like the wood crate debris, but no rotation is set,
                            // and their sprites come from particleIndiciesWaterCloud.
                            cVec2f randVel = vel;
                            cVec2f randOffset = new cVec2f(0, GardatraMath.Randf(6, 16));
                            randOffset.rotate(GardatraMath.Randf(360));

                            particle.setVelocity(randVel + randOffset, 0.05f);
                            particle.setSprite(particleIndiciesWaterCloud.rand_element());
                            particle.setPosition(pos);
                            particle.setLifeDuration(60);
                            particle.setSize(1, 1.1f);
                            particle.setGravity(new cVec2f(0, 0.5f));
                            particle.setDepth(HEIGHT_PARTICLES_BACK);
                            particle.finalise();
                        }
                    }
                    break;

                // Ice log: a raindrop sound and a ring of 10 short-lived raindrop particles.
                case cGameObj.TYPE_ICE_LOG_SPAWN:

                    dist = (this.viewPos - pos * Globals.gfx2World).getLength();
                    vol = (1.0f - (dist * Globals.world2Gfx) / (Dimensions.VIEW_WIDTH / 2));
                    vol = GardatraMath.Clamp(vol, 0, 1);

                    if (vol > 0)
                    {
                        GardatraAudio.PlaySfxOnChannel(channelExplode, this.soundLargeRainDrop.rand_element(), vol, 1.0f, 0);
                        channelExplode++;
                        if (channelExplode > 11)
                        {
                            channelExplode = 8;
                        }
                    }

                    //  Circle of particles
                    for (int i = 0; i < 10; i++)
                    {
                        particle = gameParticles.addParticle();
                        if (particle != null)
                        {
                            // Each drop gets a random speed between 6 and 12 pointing along the y
                            // axis before it is turned to its place in the ring.
                            cVec2f randVel = new cVec2f(0, GardatraMath.Randf(6, 12));
                            // Turning particle i by 36 * i degrees spaces the 10 drops evenly: 0,
                            // 36, 72 and so on up to 324 degrees, a full circle.
                            randVel.rotate(MathHelper.ToRadians(36 * i));
                            particle.setVelocity(randVel, 0.02f);
                            particle.setSprite(particleIndiciesRainDrop.rand_element());
                            // Adding a zero vector leaves the start position at pos.
                            particle.setPosition(pos + new cVec2f(0, 0));
                            // A life of 10 keeps the ring brief compared with the 60-long debris
                            // elsewhere.
                            particle.setLifeDuration(10);
                            particle.setSize(1, 1.1f);
                            particle.setDepth(HEIGHT_PARTICLES_BACK);
                            particle.finalise();
                        }
                    }
                    break;

                // Wood rope: no sound, only 20 rope pieces that burst out and then sway as they
                // fall.
                case cGameObj.TYPE_WOOD_ROPE_SPAWN:

                    //  Burst of particles
                    for (int i = 0; i < 20; i++)
                    {
                        particle = gameParticles.addParticle();
                        if (particle != null)
                        {
                            // Speeds range widely from 1 to 16 in a random direction, so some
                            // pieces stay near pos while others fly out.
                            cVec2f randVel = new cVec2f(0, GardatraMath.Randf(1, 16));
                            randVel.rotate(GardatraMath.Randf(360));
                            particle.setVelocity(randVel, 0.1f);
                            particle.setSprite(particleIndiciesRope.rand_element());
                            particle.setPosition(pos + new cVec2f(0, 0));
                            particle.setLifeDuration(90);
                            particle.setSize(1, 1.1f);
                            // These pieces fall under WORLD_GRAVITY instead of the fixed 0.5 used
                            // by the debris above.
                            particle.setGravity(new cVec2f(0, WORLD_GRAVITY));
                            // The sine-gravity motion gets a random amplitude-like first argument
                            // of 6 to 32 and a random rate of 0.01 to 0.02, so each piece sways
                            // differently.
                            particle.setSinGravityMove(GardatraMath.Randf(6, 32), 1, GardatraMath.Randf(0.01f, 0.02f), 15);
                            particle.setDepth(HEIGHT_PARTICLES_BACK);
                            // Each piece is set at 90 degrees plus up to a fifth of pi, and the
                            // spin speed of 0 keeps it at that angle.
                            particle.setRotationAndSpeed(MathHelper.ToRadians(90) + GardatraMath.Randf((float)System.Math.PI / 5), 0.0f);
                            particle.finalise();
                        }
                    }
                    break;

                // Wood beanbag: a hit sound, one dust puff and a ring of 10 beanbag particles.
                case cGameObj.TYPE_WOOD_BEANBAG_SPAWN:
                    
                    // The volume is a fixed 1, so this sound ignores distance and always plays and
                    // always advances channelExplode.
                    GardatraAudio.PlaySfxOnChannel(channelExplode, this.soundBeanbagHit_wood.rand_element(), 1, 1.0f, 0);
                    channelExplode++;
                    if (channelExplode > 11)
                    {
                        channelExplode = 8;
                    }
                                       
                    //  Puff of dust
                    particle = gameParticles.addParticle();
                    if (particle != null)
                    {
                        cVec2f randVel = new cVec2f(0.0f, -1.0f);
                        particle.setVelocity(randVel, 0.05f);
                        particle.setSprite(this.particleIndiciesDust.rand_element());
                        particle.setPosition(pos);
                        particle.setLifeDuration(8);
                        // The puff grows from 0 to 3 within 8, a quick swell.
                        particle.setSize(0, 3);
                        particle.setRotationAndSpeed(GardatraMath.Randf((float)System.Math.PI * 2), GardatraMath.Randf(0.02f));
                        particle.setDepth(HEIGHT_PARTICLES_BACK);
                        particle.finalise();
                    }

                    //  Circle of particles
                    for (int i = 0; i < 10; i++)
                    {
                        particle = gameParticles.addParticle();
                        if (particle != null)
                        {
                            // The ring matches the ice log's spacing of 36 degrees per particle,
                            // with speeds from 3 to 12 and a random spin on each piece.
                            cVec2f randVel = new cVec2f(0, GardatraMath.Randf(3, 12));
                            randVel.rotate(MathHelper.ToRadians(36 * i));
                            particle.setVelocity(randVel, 0.02f);
                            particle.setSprite(particleIndiciesBeanBag.rand_element());
                            particle.setPosition(pos + new cVec2f(0, 0));
                            particle.setLifeDuration(10);
                            particle.setSize(1, 1.1f);
                            particle.setDepth(HEIGHT_PARTICLES_BACK);
                            particle.setRotationAndSpeed(GardatraMath.Randf((float)System.Math.PI * 2), GardatraMath.Randf(-0.1f, 0.1f));
                            particle.finalise();
                        }
                    }
                    break;

                // Both lava types share this case: stacked labels run the same code for a crate
                // and a barrel.
                case cGameObj.TYPE_LAVA_CRATE_SPAWN:
                case cGameObj.TYPE_LAVA_BARREL_SPAWN:

                    dist = (this.viewPos - pos * Globals.gfx2World).getLength();
                    vol = (1.0f - (dist * Globals.world2Gfx) / (Dimensions.VIEW_WIDTH / 2));
                    vol = GardatraMath.Clamp(vol, 0, 1);

                    if (vol > 0)
                    {
                        // The lava sound is picked at random from soundLavaExplode and scaled by
                        // the same falloff as the wood cases.
                        GardatraAudio.PlaySfxOnChannel(channelExplode, this.soundLavaExplode.rand_element(), vol, 1.0f, 0);
                        channelExplode++;
                        if (channelExplode > 11)
                        {
                            channelExplode = 8;
                        }
                    }
                    //  Puff of dust
                    particle = gameParticles.addParticle();
                    if (particle != null)
                    {
                        cVec2f randVel = new cVec2f(0.0f, -1.0f);
                        particle.setVelocity(randVel, 0.05f);
                        particle.setSprite(particleIndiciesDust.rand_element());
                        particle.setPosition(pos);
                        particle.setLifeDuration(8);
                        // The lava puff grows from 1 to 4, larger than the beanbag's puff of 0 to
                        // 3.
                        particle.setSize(1, 4);
                        particle.setRotationAndSpeed(GardatraMath.Randf((float)System.Math.PI * 2), GardatraMath.Randf(0.02f));
                        particle.setDepth(HEIGHT_PARTICLES_BACK);
                        particle.finalise();
                    }

                    //  Couple of particles moving backwards, at an angle, from the direction that the saw must have traveled
                    for (int i = 0; i < 10; i++)
                    {
                        // Ten lava pieces are thrown backwards: vel turned half a turn and
                        // quartered, plus a random 6 to 12 offset, the same motion as the plank
                        // debris.
                        particle = gameParticles.addParticle();
                        if (particle != null)
                        {
                            cVec2f randVel = vel;
                            randVel.rotate(MathHelper.ToRadians(180));
                            randVel *= 0.25f;
                            cVec2f randOffset = new cVec2f(0, GardatraMath.Randf(6, 12));
                            randOffset.rotate(GardatraMath.Randf(360));

                            particle.setVelocity(randVel + randOffset, 0.02f);
                            particle.setSprite(particleInciciesLava.rand_element());
                            particle.setPosition(pos + new cVec2f(0, 0));
                            particle.setLifeDuration(15);
                            // Size runs from 1 down to 0.1, so each piece shrinks away over its
                            // 15-long life.
                            particle.setSize(1, 0.1f);
                            // Alpha stays at 1 from start to end, so the pieces stay opaque while
                            // they shrink instead of fading.
                            particle.setAlpha(1, 1);
                            particle.setDepth(HEIGHT_PARTICLES_BACK);
                            particle.finalise();
                        }
                    }

                    //  Couple of particles moving backwards, at an angle, from the direction that the saw must have traveled
                    for (int i = 0; i < 10; i++)
                    {
                        // A second set of ten pieces uses the same motion, size and alpha but
                        // spark sprites, so lava and sparks are mixed together.
                        particle = gameParticles.addParticle();
                        if (particle != null)
                        {
                            cVec2f randVel = vel;
                            randVel.rotate(MathHelper.ToRadians(180));
                            randVel *= 0.25f;
                            cVec2f randOffset = new cVec2f(0, GardatraMath.Randf(6, 12));
                            randOffset.rotate(GardatraMath.Randf(360));

                            particle.setVelocity(randVel + randOffset, 0.02f);
                            particle.setSprite(particleIndiciesSpark.rand_element());
                            particle.setPosition(pos + new cVec2f(0, 0));
                            particle.setLifeDuration(15);
                            particle.setSize(1, 0.1f);
                            particle.setAlpha(1, 1);
                            particle.setDepth(HEIGHT_PARTICLES_BACK);
                            // Only this loop passes an argument to finalise; every other particle
                            // in this file calls finalise with none.
                            particle.finalise(4352u);
                        }
                    }
                    break;

                // Space dies when hit -----------------------
                case cGameObj.TYPE_SPACE_CIRCLE_SPAWN:

                    dist = (this.viewPos - pos * Globals.gfx2World).getLength();
                    vol = (1.0f - (dist * Globals.world2Gfx) / (Dimensions.VIEW_WIDTH / 2));
                    vol = GardatraMath.Clamp(vol, 0, 1);

                    if (vol > 0)
                    {
                        GardatraAudio.PlaySfxOnChannel(channelExplode, this.soundSpaceDie.rand_element(), vol, 1.0f, 0);
                        channelExplode++;
                        if (channelExplode > 11)
                        {
                            channelExplode = 8;
                        }
                    }
                    //  Burst of color
                    particle = gameParticles.addParticle();
                    if (particle != null)
                    {
                        particle.setVelocity(new cVec2f(0, 0), 0.0f);
                        particle.setSprite(particleIndiciesConfetti[4]);
                        particle.setPosition(pos);
                        particle.setLifeDuration(6);
                        particle.setSize(2, 3);
                        particle.setAlpha(1, 0);
                        particle.setRotationAndSpeed(GardatraMath.Randf((float)System.Math.PI * 2), GardatraMath.Randf(-0.1f, 0.1f));
                        particle.setDepth(HEIGHT_PARTICLES_BACK);
                        particle.finalise();
                    }
                    break;

                // Space square: the same sound and burst as the space circle.
                case cGameObj.TYPE_SPACE_SQUARE_SPAWN:

                    dist = (this.viewPos - pos * Globals.gfx2World).getLength();
                    vol = (1.0f - (dist * Globals.world2Gfx) / (Dimensions.VIEW_WIDTH / 2));
                    vol = GardatraMath.Clamp(vol, 0, 1);

                    if (vol > 0)
                    {
                        GardatraAudio.PlaySfxOnChannel(channelExplode, this.soundSpaceDie.rand_element(), vol, 1.0f, 0);
                        channelExplode++;
                        if (channelExplode > 11)
                        {
                            channelExplode = 8;
                        }
                    }
                    //  Burst of color
                    particle = gameParticles.addParticle();
                    if (particle != null)
                    {
                        particle.setVelocity(new cVec2f(0, 0), 0.0f);
                        particle.setSprite(particleIndiciesConfetti[4]);
                        particle.setPosition(pos);
                        particle.setLifeDuration(6);
                        particle.setSize(2, 3);
                        particle.setAlpha(1, 0);
                        particle.setRotationAndSpeed(GardatraMath.Randf((float)System.Math.PI * 2), GardatraMath.Randf(-0.1f, 0.1f));
                        particle.setDepth(HEIGHT_PARTICLES_BACK);
                        particle.finalise();
                    }
                    break;

                // Space triangle: the same sound and burst as the space circle.
                case cGameObj.TYPE_SPACE_TRIANGLE_SPAWN:

                    dist = (this.viewPos - pos * Globals.gfx2World).getLength();
                    vol = (1.0f - (dist * Globals.world2Gfx) / (Dimensions.VIEW_WIDTH / 2));
                    vol = GardatraMath.Clamp(vol, 0, 1);

                    if (vol > 0)
                    {
                        GardatraAudio.PlaySfxOnChannel(channelExplode, this.soundSpaceDie.rand_element(), vol, 1.0f, 0);
                        channelExplode++;
                        if (channelExplode > 11)
                        {
                            channelExplode = 8;
                        }
                    }
                    particle = gameParticles.addParticle();
                    if (particle != null)
                    {
                        particle.setVelocity(new cVec2f(0, 0), 0.0f);
                        particle.setSprite(particleIndiciesConfetti[4]);
                        particle.setPosition(pos);
                        particle.setLifeDuration(6);
                        particle.setSize(2, 3);
                        particle.setAlpha(1, 0);
                        particle.setRotationAndSpeed(GardatraMath.Randf((float)System.Math.PI * 2), GardatraMath.Randf(-0.1f, 0.1f));
                        particle.setDepth(HEIGHT_PARTICLES_BACK);
                        particle.finalise();
                    }
                    break;

                // Space hexagon: the same sound and burst as the space circle.
                case cGameObj.TYPE_SPACE_HEXAGON_SPAWN:

                    dist = (this.viewPos - pos * Globals.gfx2World).getLength();
                    vol = (1.0f - (dist * Globals.world2Gfx) / (Dimensions.VIEW_WIDTH / 2));
                    vol = GardatraMath.Clamp(vol, 0, 1);

                    if (vol > 0)
                    {
                        GardatraAudio.PlaySfxOnChannel(channelExplode, this.soundSpaceDie.rand_element(), vol, 1.0f, 0);
                        channelExplode++;
                        if (channelExplode > 11)
                        {
                            channelExplode = 8;
                        }
                    }
                    particle = gameParticles.addParticle();
                    if (particle != null)
                    {
                        particle.setVelocity(new cVec2f(0, 0), 0.0f);
                        particle.setSprite(particleIndiciesConfetti[4]);
                        particle.setPosition(pos);
                        particle.setLifeDuration(6);
                        particle.setSize(2, 3);
                        particle.setAlpha(1, 0);
                        particle.setRotationAndSpeed(GardatraMath.Randf((float)System.Math.PI * 2), GardatraMath.Randf(-0.1f, 0.1f));
                        particle.setDepth(HEIGHT_PARTICLES_BACK);
                        particle.finalise();
                    }
                    break;

                // Fire: no sound, and particles only when the position check below passes.
                case cGameObj.TYPE_FIRE_SPAWN:

                    // Only positions with y below 1 get the ring of fire particles; any other
                    // position makes this case do nothing.
                    if (pos.y < 1)
                    {
                        for (int i = 0; i < 6; i++)
                        {
                            particle = gameParticles.addParticle();
                            if (particle != null)
                            {
                                cVec2f randVel = new cVec2f(0, GardatraMath.Randf(6, 12));
                                // Six particles turned by 60 * i degrees give an even ring at 0,
                                // 60, 120, 180, 240 and 300 degrees, each using the first fire
                                // sprite.
                                randVel.rotate(MathHelper.ToRadians(60 * i));
                                particle.setVelocity(randVel, 0.02f);
                                particle.setSprite(particleIndiciesFire[0]);
                                particle.setPosition(pos + new cVec2f(0, 0));
                                particle.setLifeDuration(10);
                                particle.setSize(1, 1.1f);
                                particle.setDepth(HEIGHT_PARTICLES_BACK);
                                particle.finalise();
                            }
                        }
                    }
                    break;

                // Hearts: no sound, only 16 hearts that burst out, then drift, sway, pulse and
                // spin over a long life.
                case cGameObj.TYPE_HEARTS_PARTICLE_SPAWN:

                    //  Burst of particles
                    for (int i = 0; i < 16; i++)
                    {
                        particle = gameParticles.addParticle();
                        if (particle != null)
                        {
                            // Speeds of 12 to 48 in a random direction make this the fastest burst
                            // in the switch.
                            cVec2f randVel = new cVec2f(0, GardatraMath.Randf(12, 48));
                            randVel.rotate(GardatraMath.Randf(0, 360));
                            particle.setVelocity(randVel, 0.1f);
                            particle.setSprite(particleIndiciesHeart.rand_element());
                            particle.setPosition(pos);
                            // A life of 120 is the longest in this file, twice the debris life.
                            particle.setLifeDuration(120);
                            // A single random size between 0.6 and 0.8 is drawn per heart and
                            // passed as the first size, with 0 as the second.
                            float size = GardatraMath.Randf(0.6f, 0.8f);
                            particle.setSize(size, 0);
                            // Each heart starts after 3 plus Rand(0, 10), so the hearts appear one
                            // after another instead of all at once.
                            particle.setDelay(GardatraMath.Rand(0, 10) + 3);
                            // Gravity is randomised per heart between 0.3 and 0.5, so the hearts
                            // separate as they fall.
                            particle.setGravity(new cVec2f(0, GardatraMath.Randf(0.3f, 0.5f)));
                            particle.setSinGravityMove(GardatraMath.Randf(32, 128), 1, GardatraMath.Randf(0.005f, 0.01f), 15);
                            // Each heart gets its own random scale pulse from setSinScale, so
                            // their sizes beat out of step.
                            particle.setSinScale(GardatraMath.Randf(0.005f, 0.06f), GardatraMath.Rand(0, 2));
                            particle.setRotationAndSpeed(GardatraMath.Randf((float)System.Math.PI * 2), GardatraMath.Randf(-0.1f, 0.1f));
                            // Hearts use the fixed depth 3200 rather than one of the named depth
                            // constants used by the other cases.
                            particle.setDepth(3200);
                            particle.finalise();
                        }
                    }
                    break;

                // Both saw types share one effect, sent to caseSparkSaw with the same pos and vel.
                case cGameObj.TYPE_WOOD_SAW_SPAWN:
                    
                    caseSparkSaw(pos, vel);
                    break;

                case cGameObj.TYPE_METAL_SAW_SPAWN:
                    
                    caseSparkSaw(pos, vel);
                    break;
            }                        
        }

        /// <summary>
        /// Builds the saw effect: a distance-scaled wood sound on the rotating explosion channel,
        /// one colour burst and 12 metal pieces. It uses the same falloff and channel cycle as the
        /// switch cases, so a change to either should be made in both places. Every particle here
        /// is drawn at depth SCORE_STICKER.
        /// </summary>
        private void caseSparkSaw(cVec2f pos, cVec2f vel)
        {
            float dist = (this.viewPos - pos * Globals.gfx2World).getLength();
            // Same falloff as the switch: a gap of a quarter of VIEW_WIDTH after scaling gives
            // volume 0.5, and beyond half of VIEW_WIDTH the clamp below makes it 0.
            float vol = (1.0f - (dist * Globals.world2Gfx) / (Dimensions.VIEW_WIDTH / 2));
            vol = GardatraMath.Clamp(vol, 0, 1);

            if (vol > 0)
            {
                // The saw reuses the wood explosion sounds rather than a separate saw sound set.
                GardatraAudio.PlaySfxOnChannel(channelExplode, this.soundWoodExplode.rand_element(), vol, 1.0f, 0);
                channelExplode++;
                if (channelExplode > 11)
                {
                    channelExplode = 8;
                }
            }
            //  Burst of color
            cParticle2D particle = gameParticles.addParticle();
            // A null particle skips only the burst; the metal debris below is still attempted.
            if (particle != null)
            {
                particle.setVelocity(new cVec2f(0, 0), 0.0f);
                particle.setSprite(particleIndiciesConfetti[4]);
                particle.setPosition(pos);
                particle.setLifeDuration(6);
                particle.setSize(2, 3);
                particle.setAlpha(1, 0);
                particle.setRotationAndSpeed(GardatraMath.Randf((float)System.Math.PI * 2), GardatraMath.Randf(-0.1f, 0.1f));
                particle.setDepth(SCORE_STICKER);
                particle.finalise();
            }

            //  Metal debris flying off along the saw's velocity
            for (int i = 0; i < 12; i++)
            {
                // Twelve metal pieces are requested, fewer than the 20 used by the crate debris.
                particle = gameParticles.addParticle();
                if (particle != null)
                {
                    // Each piece moves at the saw's velocity plus a random offset of length 6 to
                    // 16, so the debris carries on in the saw's direction of travel.
                    cVec2f randVel = vel;
                    cVec2f randOffset = new cVec2f(0, GardatraMath.Randf(6, 16));
                    randOffset.rotate(GardatraMath.Randf(360));

                    particle.setVelocity(randVel + randOffset, 0.05f);
                    particle.setSprite(this.particleIndiciesMetal.rand_element());
                    // The start position is scattered separately from the velocity offset, over
                    // the same 128 by 192 area used by the rock crate.
                    cVec2f randOffset2 = new cVec2f(GardatraMath.Randf(128) - 64, GardatraMath.Randf(192) - 96);
                    particle.setPosition(pos + randOffset2);
                    particle.setLifeDuration(60);
                    particle.setSize(1, 1.1f);
                    // Gravity of 0.5 and a life of 60 match the wood and rock debris, so the metal
                    // pieces fall the same way.
                    particle.setGravity(new cVec2f(0, 0.5f));
                    particle.setRotationAndSpeed(GardatraMath.Randf((float)System.Math.PI * 2), GardatraMath.Randf(0.02f));
                    particle.setDepth(SCORE_STICKER);
                    particle.finalise();
                }
            }
        }
    }
}
