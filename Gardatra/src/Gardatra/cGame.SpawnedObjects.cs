/*
 * Builds game objects from element definitions and drives the particle and looping-sound feedback
 * tied to object types. addMover and addSpawnedObject each create a new cGameObj and attach a
 * logic controller configured from the element's properties. They build rigid-body collision from
 * the CollisionZone entries of the element's referenced scene and queue the object on lAllToAdd
 * instead of inserting it directly. resetSpawnedObj reapplies the same property setup to an
 * existing object whose controller is already a cSpawnedObject. addObjectParticleDeath emits
 * one-off debris bursts. addObjectParticleLife raises shared per-sound volume fields to the
 * loudest nearby source and starts each ambient loop once, guarded by a per-sound flag.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Media;
using Box2D.XNA;
 
namespace Gardatra {

    partial class cGame
    {

        /// <summary>
        /// Creates a mover from the element. Its position comes from the element's own position
        /// plus posOffset, not from the OffsetX/OffsetY properties that spawned objects use.
        /// </summary>
        public void addMover(cGlaElementGameObj go, cVec2f posOffset, float rotOffset) {
            cGlaScene scene = go.getPropRefScene("scene");
            cGameObj newObj = new cGameObj(this);
            cVec2f pos = go.getPos(0) + posOffset;
            // The element rotation is in degrees and is converted to radians with the sign
            // flipped; e.g. an element rotation of 80 plus a rotOffset of 10 gives -π/2.
            float rot = -MathHelper.ToRadians(go.getRotation(0) + rotOffset);

            String name = go.getName();
            newObj.setName(name);
 
            newObj.setLogicController(new cMoverObject(go));
            // The controller is read back and cast so the scene can be set on the concrete
            // cMoverObject.
            cMoverObject mover = (cMoverObject)newObj.getLogicController();
            mover.setScene(scene);
 
            // Without a referenced scene the mover gets no rigid-body controller at all.
            if (scene != null) {
                List<cGlaElementZone> vZones = scene.findZones();
                cRigidBodyController rbc = null;
                foreach (cGlaElementZone z in vZones) {
                    if (z.getTemplateName() == "CollisionZone") {
                        // Only the first matching zone creates the controller and fixes the body
                        // type, so several zones add shapes to one compound body. If no zone
                        // matches, rbc stays null and no body is attached.
                        bool bNew = (rbc == null);
                        if (bNew) {
                            rbc = new cRigidBodyController();
                            newObj.setRigidBodyController(rbc);
                        }
                        // Dynamic movers filter against the combined object/world/player mask,
                        // while static ones list only the player bits in their mask.
                        if (go.getPropBool("Dynamic")) {
                            if (bNew) {
                                rbc.setupAsDynamicBody();
                                rbc.setFixedRotation(true);
                            }
                            // The two 0.1 values sit in the argument positions that
                            // addSpawnedObject fills from the zone's Friction and Restitution.
                            rbc.addCollisionShape(z,0.1f,0.1f,Globals.OBJECT_COLLISION_BITS, Globals.OBJECT_WORLD_PLAYER_COLLISION_MASK);
                        } else {
                            if (bNew) {
                                rbc.setupAsStaticBody();
                                rbc.setFixedRotation(true);
                            }
                            rbc.addCollisionShape(z, 0.1f, 0.1f, Globals.OBJECT_COLLISION_BITS, Globals.PLAYER_COLLISION_BITS);
                        }
                        // This runs again for every matching zone, always with the same value.
                        rbc.setLinearDamping(1.0f);
                    }
                }
            }
            // The position is applied as computed here, without a gfx2World factor.
            newObj.setPosition(pos);
            newObj.setRotation(rot);
            // The object is queued rather than inserted here.
            lAllToAdd.push_back(newObj);
        }

        /// <summary>
        /// Overload that reuses an object with a single-space name suffix and gravity enabled, and
        /// discards the returned object.
        /// </summary>
        public void resetSpawnedObj(cGameObj obj, cGlaElementGameObj go, cVec2f posOffset, float rotOffset, float dirRot) {
            resetSpawnedObj(obj, go, posOffset, rotOffset, " ", dirRot, true);
        }

        /// <summary>
        /// Reinitialises an existing object without allocating a new one. o must already carry a
        /// cSpawnedObject controller, or the cast throws. When the element has a scene, o must also
        /// have a rigid-body controller, which is reset rather than rebuilt. The object is not
        /// queued on lAllToAdd, and its collision filter, body type and mass are not touched here.
        /// </summary>
        public cGameObj resetSpawnedObj(cGameObj o, cGlaElementGameObj go, cVec2f posOffset, float rotOffset, string s, float dirRot, bool gravity) {
            cGlaScene scene = go.getPropRefScene("scene");
            // pos is in graphics units: the caller's offset plus the element's OffsetX/OffsetY,
            // scaled by gfx2World where it is applied. E.g. posOffset (100,50) with OffsetX 10 and
            // OffsetY 0 gives (110,50) before scaling.
            cVec2f pos = posOffset + new cVec2f(go.getPropFloat("OffsetX"), go.getPropFloat("OffsetY"));
            // rotOffset is used as given, without the degree conversion that addMover applies.
            float rot = rotOffset;

            String name = go.getName();
            // The final name is the element's name with s appended.
            name += s;
            o.setName(name);
            // Clearing the delete flag revives an object that had been marked for removal.
            o.setDelete(false);

            cSpawnedObject spawn = (cSpawnedObject)o.getLogicController();
            
            spawn.setScene(scene);

            if (go.getPropBool("Mover")) {
                // The ForceX/ForceY vector is rotated by dirRot before it is passed on, together
                // with the force frame count, pause and initial pause from the properties.
                spawn.setupMover(new cVec2f(go.getPropFloat("ForceX"), go.getPropFloat("ForceY")).rotate(dirRot), go.getPropInt("ForceFrames"), go.getPropInt("ForcePause"), go.getPropInt("ForceInitPause"));
            }

            if (go.getPropBool("EventOnDestroyed")) {
                // When EventOnDestroyed is set, EventObject must reference an element; only that
                // element's name is stored.
                spawn.setupEvent(go.getPropRefElement("EventObject").getName());
            }

            // The property can only switch gravity off, never on: a false property overrides the
            // caller's argument.
            if (!go.getPropBool("Gravity")) {
                gravity = false;
            }

            if (go.getPropBool("Sugar")) {
                spawn.bSpawnSugar = true;
            }

            spawn.setKiller(go.getPropBool("Killer"));
            spawn.setDieOnContact(go.getPropBool("DieOnContact"));
            spawn.setDeathFrames(go.getPropInt("DeathFrames"));
            spawn.setObjectType(go.getPropEnum("ObjectType"));

            // The spawn effect is placed at the world-space position and chosen by the ObjectType
            // enum value.
            addSpawnEffect(pos * Globals.gfx2World, go.getPropEnum("ObjectType"));

            spawn.setRotToDir(go.getPropBool("RotToDir"));

            if (scene != null) {
                // The existing body is reset instead of being rebuilt, so shapes and filter bits
                // from the original spawn remain.
                o.getRigidBodyController().reset();
            }

            o.setPosition(pos * Globals.gfx2World);
            o.setRotation(rot);

            // startPos is captured after setPosition, so it holds the world-space position.
            spawn.startPos = o.getPosition();

            if (go.getPropBool("LimitXAxis")) {
                spawn.bLimitX = true;
            }
            if (go.getPropBool("LimitYAxis")) {
                spawn.bLimitY = true;
            }

            spawn.life = go.getPropInt("Life");

            return o;
        }

        /// <summary>
        /// Overload with no name suffix, no direction rotation and gravity enabled.
        /// </summary>
        public cGameObj addSpawnedObject(cGlaElementGameObj go, cVec2f posOffset, float rotOffset) {
            String cs = "";
            return addSpawnedObject(go, posOffset, rotOffset, cs, 0, true);
        }

        /// <summary>
        /// Same as above, but the mover force is rotated by dirRot.
        /// </summary>
        public cGameObj addSpawnedObject(cGlaElementGameObj go, cVec2f posOffset, float rotOffset,float dirRot) {
            String cs = "";
            return addSpawnedObject(go, posOffset, rotOffset, cs, dirRot, true);
        }

        /// <summary>
        /// Builds a new spawned object. It follows the same property steps as resetSpawnedObj, then
        /// creates the collision body and scales its mass.
        /// </summary>
        public cGameObj addSpawnedObject(cGlaElementGameObj go, cVec2f posOffset, float rotOffset, string s, float dirRot, bool gravity) {
            cGlaScene scene = go.getPropRefScene("scene");
            cGameObj newObj = new cGameObj(this);
            cVec2f pos = posOffset + new cVec2f(go.getPropFloat("OffsetX"),go.getPropFloat("OffsetY"));
            float rot = rotOffset;

            String name = go.getName();
            name += s;
            newObj.setName(name);

            newObj.setLogicController(new cSpawnedObject(go));
            cSpawnedObject spawn = (cSpawnedObject)newObj.getLogicController();

            spawn.setScene(scene);

            if (go.getPropBool("Mover")) {
                spawn.setupMover(new cVec2f(go.getPropFloat("ForceX"), go.getPropFloat("ForceY")).rotate(dirRot), go.getPropInt("ForceFrames"), go.getPropInt("ForcePause"), go.getPropInt("ForceInitPause"));
            }

            if (go.getPropBool("EventOnDestroyed")) {
                spawn.setupEvent(go.getPropRefElement("EventObject").getName());
            }

            if (!go.getPropBool("Gravity")) {
                gravity = false;
            }

            if (go.getPropBool("Sugar")) {
                spawn.bSpawnSugar = true;
            }

            spawn.setKiller(go.getPropBool("Killer"));
            spawn.setDieOnContact(go.getPropBool("DieOnContact"));
            spawn.setDeathFrames(go.getPropInt("DeathFrames"));
            spawn.setObjectType(go.getPropEnum("ObjectType"));

            addSpawnEffect(pos * Globals.gfx2World, go.getPropEnum("ObjectType"));

            spawn.setRotToDir(go.getPropBool("RotToDir"));
            // The same reference is configured below, so queueing it before the body exists still
            // leaves it fully set up.
            lAllToAdd.push_back(newObj);

            if (scene != null) {
                cRigidBodyController rbc = new cRigidBodyController();
                newObj.setRigidBodyController(rbc);

                // Default filter: object category, masked by OBJECT_PLAYER_COLLISION_MASK.
                ushort bits = Globals.OBJECT_COLLISION_BITS;
                ushort mask = Globals.OBJECT_PLAYER_COLLISION_MASK;

                // Collide picks the category and mask; 0 and values above 7 keep the defaults.
                // E.g. 3 moves the object into the not-player object category, colliding with both
                // object categories. 4 keeps the object category but collides only with player and
                // world. 7 puts it in the player category.
                int c = go.getPropEnum("Collide");
                if (c > 0) {
                    if (c == 1) {
                        mask = Globals.PLAYER_COLLISION_BITS;
                        
                    } else if (c == 2) {
                        mask = Globals.WORLD_COLLISION_BITS;
                        
                    } else if (c == 3) {
                        bits = Globals.OBJECT_NOT_PLAYER_COLLISION_BITS;
                        mask = (ushort)(Globals.OBJECT_COLLISION_BITS | Globals.OBJECT_NOT_PLAYER_COLLISION_BITS);
                    } else if (c == 4) {
                        mask = (ushort)(Globals.PLAYER_COLLISION_BITS | Globals.WORLD_COLLISION_BITS);
                    } else if (c == 5) {
                        mask = Globals.OBJECT_WORLD_PLAYER_COLLISION_MASK;
                    } else if (c == 6) {
                        bits = Globals.OBJECT_NOT_PLAYER_COLLISION_BITS;
                        mask = (ushort)(Globals.WORLD_COLLISION_BITS | Globals.OBJECT_COLLISION_BITS | Globals.OBJECT_NOT_PLAYER_COLLISION_BITS);
                    } else if (c == 7) {
                        bits = Globals.PLAYER_COLLISION_BITS;
                        mask = Globals.OBJECT_WORLD_PLAYER_COLLISION_MASK;
                    }
                }

                // Static bodies get fixed rotation and stronger linear damping. Dynamic bodies
                // take FixedRotation from the property and use light linear and angular damping.
                if (go.getPropBool("StaticObject")) {
                    rbc.setupAsStaticBody();
                    rbc.setFixedRotation(true);
                    rbc.setLinearDamping(1.0f);
                } else {
                    rbc.setupAsDynamicBody();
                    rbc.setFixedRotation(go.getPropBool("FixedRotation"));
                    rbc.setLinearDamping(0.1f);
                    rbc.setAngularDamping(0.1f);
                    // A Box2D bullet uses continuous collision against other dynamic bodies, which
                    // keeps fast objects from passing through them between steps.
                    if (!gravity) {
                        rbc.getB2Body().SetBullet(true);
                    }
                }

                // Polygon shapes come from zones and circle shapes from markers with the same
                // template name. Each shape uses its own Friction/Restitution but shares the
                // filter chosen above.
                List<cGlaElementZone> vZones = scene.findZones();
                foreach (cGlaElementZone z in vZones) {
                    if (z.getTemplateName() == "CollisionZone") {
                        rbc.addCollisionShape(z, z.getPropFloat("Friction"), z.getPropFloat("Restitution"), bits, mask);
                    }
                }

                List<cGlaElementMarker> vMarkers = scene.findMarkers();
                foreach (cGlaElementMarker m in vMarkers) {
                    if (m.getTemplateName() == "CollisionZone") {
                        // The marker position and x scale are converted to world units for the
                        // circle's centre and size.
                        rbc.addCollisionSphere(m.getPos(0) * Globals.gfx2World, m.getScale(0).x * Globals.gfx2World, m.getPropFloat("Friction"), m.getPropFloat("Restitution"), bits, mask);
                    }
                }
            }

            // Mass data is read after all shapes are added, because Box2D derives mass and inertia
            // from the fixtures. Mass and MassRotation then act as multipliers; e.g. a computed
            // mass of 4 with Mass 0.5 becomes 2.
            MassData massData;
            newObj.getRigidBodyController().getB2Body().GetMassData(out massData);
            massData.mass = massData.mass * go.getPropFloat("Mass");
            massData.I = massData.I * go.getPropFloat("MassRotation");
            newObj.getRigidBodyController().getB2Body().SetMassData(ref massData);

            newObj.setPosition(pos * Globals.gfx2World);
            newObj.setRotation(rot);


            // The start position is read back after setPosition, so it is in world units.
            spawn.startPos = newObj.getPosition();

            if (go.getPropBool("LimitXAxis")) {
                spawn.bLimitX = true;
            }
            if (go.getPropBool("LimitYAxis")) {
                spawn.bLimitY = true;
            }
            

            spawn.life = go.getPropInt("Life");

            return newObj;
        }

        /// <summary>
        /// Emits a one-off debris burst for the listed types; any other type produces nothing. pos
        /// is used directly as the particle position. vel is added to each particle's random
        /// velocity, except in the sugar jar case.
        /// </summary>
        public void addObjectParticleDeath(cVec2f pos,int type,cVec2f vel) {
            switch(type) {
                // If the particle pool returns null, break leaves the whole switch, so this
                // single-particle case emits nothing.
                case (int)eObjectType.GAME_OBJECT_TYPE_KEG: {
                        cParticle2D p = gameParticles.addParticle();
                        if (p == null) {
                            break;
                        }

                        cVec2f vv = vel;
                        // A random speed of 1–2 in a random direction is added to the object's
                        // velocity; e.g. vel (3,0) with a sampled (0,-1.5) gives (3,-1.5).
                        cVec2f v = new cVec2f(0.0f, GardatraMath.Randf(1, 2));
                        v.rotate(GardatraMath.Randf(360.0f));
                        p.setVelocity(vv + v, 0.05f);

                        p.setSprite(particleIndiciesBarrel.rand_element());
                        // The start point is jittered up to 2 units from pos.
                        cVec2f w = new cVec2f(0.0f, GardatraMath.Randf(0, 2));
                        w.rotate(GardatraMath.Randf(360.0f));
                        p.setPosition(pos + w);
                        p.setLifeDuration(60);
                        p.setSize(1.0f, 1.1f);
                        p.setGravity(new cVec2f(0, 0.5f));
                        p.setRotationAndSpeed(GardatraMath.Randf(3.1415927f * 2.0f), GardatraMath.Randf(0.02f));
                        p.setDepth(HEIGHT_PARTICLES_BACK);
                        p.finalise((uint)Gardatra.eBlendMode.BLEND_NORMAL | (uint)Gardatra.eRenderState.RENDER_MIPMAP);
                    }
                    break;
                // Same debris as the keg, tinted red-orange through setColor.
                case (int)eObjectType.GAME_OBJECT_TYPE_FIRE_FLASK: {
                        cParticle2D p = gameParticles.addParticle();
                        if (p == null) {
                            break;
                        }

                        cVec2f vv = vel;
                        cVec2f v = new cVec2f(0.0f, GardatraMath.Randf(1, 2));
                        v.rotate(GardatraMath.Randf(360.0f));
                        p.setVelocity(vv + v, 0.05f);

                        p.setSprite(particleIndiciesBarrel.rand_element());
                        cVec2f w = new cVec2f(0.0f, GardatraMath.Randf(0, 2));
                        w.rotate(GardatraMath.Randf(360.0f));
                        p.setPosition(pos + w);
                        p.setLifeDuration(60);
                        p.setSize(1.0f, 1.1f);
                        p.setColor(new Color(235, 73, 54, 255));
                        p.setGravity(new cVec2f(0, 0.5f));
                        p.setRotationAndSpeed(GardatraMath.Randf(3.1415927f * 2.0f), GardatraMath.Randf(0.02f));
                        p.setDepth(HEIGHT_PARTICLES_BACK);
                        p.finalise((uint)Gardatra.eBlendMode.BLEND_NORMAL | (uint)Gardatra.eRenderState.RENDER_MIPMAP);
                    }
                    break;
                case (int)eObjectType.GAME_OBJECT_TYPE_SUGAR_JAR: {
                       
                        // Six heart particles that ignore vel. A failed allocation only skips its
                        // own iteration, so the remaining iterations still try the pool.
                        for (int i = 0; i < 6; i++) {
                            cParticle2D p = gameParticles.addParticle();
                            if (p == null) {
                                continue;
                            }

                            cVec2f v = new cVec2f(0.0f, GardatraMath.Randf(6, 24));
                            v.rotate(GardatraMath.Randf(0.0f, 360.0f));
                            p.setVelocity(v, 0.1f);

                            p.setSprite(particleIndiciesHeart.rand_element());
                            p.setPosition(pos);
                            p.setLifeDuration(120);
                            float ss = GardatraMath.Randf(0.26f, 0.76f);
                            p.setSize(ss, 0.0f);
                            // Starts are staggered by 3 plus a random value from Rand(0, 10).
                            p.setDelay(GardatraMath.Rand(0, 10) + 3);
                            p.setGravity(new cVec2f(0.0f, GardatraMath.Randf(0.3f, 0.5f)));
                            p.setSinGravityMove(GardatraMath.Randf(32.0f, 128.0f), 1.0f, GardatraMath.Randf(0.0050f, 0.010f),15);
                            p.setSinScale(GardatraMath.Randf(0.005f, 0.06f), GardatraMath.Rand(0, 2));
                            p.setRotationAndSpeed(GardatraMath.Randf(3.1415927f * 2.0f), GardatraMath.Randf(-0.1f, 0.1f));
                            p.setDepth(3200);
                            p.finalise((uint)Gardatra.eBlendMode.BLEND_NORMAL | (uint)Gardatra.eRenderState.RENDER_MIPMAP);
                        }
                    }
                    break;
                case (int)eObjectType.GAME_OBJECT_TYPE_BANDWAGON: {
                        
                        // Ten water-cloud particles, launched faster (8–18) than the keg debris
                        // and carrying the object's velocity.
                        for (int i = 0; i < 10; i++) {
                            cParticle2D p = gameParticles.addParticle();
                            if (p == null) {
                                continue;
                            }

                            cVec2f vv = vel;
                            cVec2f v = new cVec2f(0.0f, GardatraMath.Randf(8, 18));
                            v.rotate(GardatraMath.Randf(360.0f));
                            p.setVelocity(vv + v, 0.05f);

                            p.setSprite(particleIndiciesWaterCloud.rand_element());
                            cVec2f w = new cVec2f(0.0f, GardatraMath.Randf(0, 2));
                            w.rotate(GardatraMath.Randf(360.0f));
                            p.setPosition(pos + w);
                            p.setLifeDuration(60);
                            p.setSize(1.0f, 1.1f);
                            p.setGravity(new cVec2f(0, 0.5f));
                            p.setRotationAndSpeed(GardatraMath.Randf(3.1415927f * 2.0f), GardatraMath.Randf(0.02f));
                            p.setDepth(HEIGHT_PARTICLES_BACK);
                            p.finalise((uint)Gardatra.eBlendMode.BLEND_NORMAL | (uint)Gardatra.eRenderState.RENDER_MIPMAP);
                        }
                    }
                    break;

            }
        }

        /// <summary>
        /// Ambient feedback per source. Each case derives a distance-based volume, keeps the
        /// largest value seen in the type's shared volume field, and starts the type's loop only
        /// while its flag is false. This method never clears those flags or lowers the volumes, so
        /// once set, later calls for the same type can only raise the volume.
        /// </summary>
        public void addObjectParticleLife(cVec2f pos,int type,cVec2f vel) {
            switch(type) {
                case (int)eObjectType.GAME_OBJECT_TYPE_BANDSAW_POINTS: {

                        // pos is in graphics units and viewPos in world units, so pos is scaled
                        // before the subtraction and the length is converted back with world2Gfx.
                        // Volume falls linearly from 1 at the view to 0 at 768 graphics units;
                        // e.g. 192 units gives 0.75, and 1000 units clamps to 0.
                        cVec2f d = viewPos - pos * Globals.gfx2World;
                        float L = d.getLength();
                        float g = 1.0f - ((L * Globals.world2Gfx) / 768.0f);
                        g = GardatraMath.Clamp(g, 0.0f, 1.0f);
                        if (g > soundSawVol) {
                            soundSawVol = g;
                        }

                        // The loop starts on channel 15 at most once while bSoundSawAmb stays set;
                        // this case emits no particles.
                        if (bSoundSawAmb) {
                            break;
                        }
                        bSoundSawAmb = true;

                        GardatraAudio.PlaySfxOnChannel(15, soundSawLoop, 0.0f, 0.5f, 1);
                    }
                    break;
                case (int)eObjectType.GAME_OBJECT_TYPE_BANDSAW: {

                        cVec2f d = viewPos - pos * Globals.gfx2World;
                        float L = d.getLength();
                        float g = 1.0f - ((L * Globals.world2Gfx) / 768.0f);
                        g = GardatraMath.Clamp(g, 0.0f, 1.0f);
                        if (g > soundSawVol) {
                            soundSawVol = g;
                        }

                        // This case shares the saw flag and volume with BANDSAW_POINTS, so
                        // whichever type is processed first starts the single loop.
                        if (!bSoundSawAmb) {
                            bSoundSawAmb = true;

                            GardatraAudio.PlaySfxOnChannel(15, soundSawLoop, 0.0f, 0.5f, 1);
                        }


                        // The sound step above runs on every call, but sparks appear only when
                        // frameCount is a multiple of 6; e.g. frames 0, 6 and 12 emit, and frames
                        // 1 to 5 do not.
                        if ((frameCount % 6) != 0) {
                            break;
                        }
                        cParticle2D p = gameParticles.addParticle();
                        if (p == null) {
                            break;
                        }

                        cVec2f v = new cVec2f(0.0f, GardatraMath.Randf(5, 16));
                        v.rotate(GardatraMath.Randf(360.0f));
                        p.setVelocity(v, 0.03f);
                        p.setSprite(particleIndiciesSpark.rand_element());
                        p.setPosition(pos);
                        p.setLifeDuration(30);
                        p.setSize(1.0f, WORLD_GRAVITY);
                        p.setGravity(new cVec2f(0, 0.5f));
                        p.setAlpha(1.0f, 1.0f);
                        p.setDepth(4999);
                        // Additive blending brightens the sparks over whatever lies beneath them.
                        p.finalise((uint)Gardatra.eBlendMode.BLEND_ADDITIVE | (uint)Gardatra.eRenderState.RENDER_MIPMAP);
                    }
                    break;
                // Dynamite and GUN_J share one volume field, one flag and the loop from the second
                // soundDynamite entry on channel 17. Unlike the loop-only cases, the sound check
                // does not end the case, so a spark follows on every call.
                case (int)eObjectType.GAME_OBJECT_TYPE_DYNAMITE:
                case (int)eObjectType.GAME_OBJECT_TYPE_GUN_J: {
                        cVec2f d = viewPos - pos * Globals.gfx2World;
                        float L = d.getLength();
                        float g = 1.0f - ((L * Globals.world2Gfx) / 768.0f);
                        g = GardatraMath.Clamp(g, 0.0f, 1.0f);
                        if (g > soundDynamiteVol) {
                            soundDynamiteVol = g;
                        }

                        if (!bSoundDynamiteAmb) {
                            bSoundDynamiteAmb = true;

                            GardatraAudio.PlaySfxOnChannel(17, soundDynamite[1], 0.0f, 0.5f, 1);
                        }
                        cParticle2D p = gameParticles.addParticle();
                        if (p == null) {
                            break;
                        }

                        p.setSprite(particleIndiciesDynamiteSpark[1]);
                        // The spark lives for a life duration of 1 and is jittered up to ±1 on
                        // each axis with a random angle, so it is re-created at a slightly
                        // different spot on each call.
                        cVec2f w = new cVec2f(GardatraMath.Randf(-1, 1), GardatraMath.Randf(-1, 1));
                        p.setPosition(pos + w);
                        p.setLifeDuration(1);
                        p.setSize(1.0f, 1.0f);
                        p.setAlpha(1.0f, 1.0f);
                        p.setDepth(2000);
                        p.setRotationAndSpeed(GardatraMath.Randf(-3.1415927f, 3.1415927f), 0.0f);
                        p.finalise((uint)Gardatra.eBlendMode.BLEND_ADDITIVE | (uint)Gardatra.eRenderState.RENDER_MIPMAP);
                    }
                    break;
                case (int)eObjectType.GAME_OBJECT_TYPE_FAN: {

                        cVec2f d = viewPos - pos * Globals.gfx2World;
                        float L = d.getLength();
                        // The fan uses a wider falloff of 1024 graphics units; e.g. 512 units away
                        // gives 0.5.
                        float gf = 1.0f - ((L * Globals.world2Gfx) / 1024.0f);
                        gf = GardatraMath.Clamp(gf, 0.0f, 1.0f);
                        if (gf > soundFanVol) {
                            soundFanVol = gf;
                        }

                        if (bSoundFanAmb) {
                            break;
                        }
                        bSoundFanAmb = true;

                        GardatraAudio.PlaySfxOnChannel(17, soundFanLoop, 0.0f, 1.0f, 1);
                    }
                    break;

                case (int)eObjectType.GAME_OBJECT_TYPE_JET: {
                        // Same 1024 falloff as the fan, feeding the large-engine loop on channel
                        // 18.
                        cVec2f dd = viewPos - pos * Globals.gfx2World;
                        float L = dd.getLength();
                        float g = 1.0f - ((L * Globals.world2Gfx) / 1024.0f);
                        g = GardatraMath.Clamp(g, 0.0f, 1.0f);
                        if (g > soundLargeEngineVol) {
                            soundLargeEngineVol = g;
                        }

                        if (bSoundLargeEngineAmb) {
                            break;
                        }
                        bSoundLargeEngineAmb = true;

                        GardatraAudio.PlaySfxOnChannel(18, soundLargeEngineLoop, 0.0f, 1.0f, 1);
                    }
                    break;
                case (int)eObjectType.GAME_OBJECT_TYPE_DRILL: {
                        // 768-unit falloff; the drill loop also plays on channel 18.
                        cVec2f dd = viewPos - pos * Globals.gfx2World;
                        float L = dd.getLength();
                        float g = 1.0f - ((L * Globals.world2Gfx) / 768.0f);
                        g = GardatraMath.Clamp(g, 0.0f, 1.0f);
                        if (g > soundDrillVol) {
                            soundDrillVol = g;
                        }

                        if (bSoundDrillAmb) {
                            break;
                        }
                        bSoundDrillAmb = true;

                        GardatraAudio.PlaySfxOnChannel(18, soundDrillLoop, 0.0f, 1.0f, 1);
                    }
                    break;

                case (int)eObjectType.GAME_OBJECT_TYPE_FIRE_CLOUD: {
                        // 768-unit falloff; the fire-cloud loop plays on channel 19.
                        cVec2f dd = viewPos - pos * Globals.gfx2World;
                        float L = dd.getLength();
                        float g = 1.0f - ((L * Globals.world2Gfx) / 768.0f);
                        g = GardatraMath.Clamp(g, 0.0f, 1.0f);
                        if (g > soundFireCloudVol) {
                            soundFireCloudVol = g;
                        }

                        if (bSoundFireCloudAmb) {
                            break;
                        }
                        bSoundFireCloudAmb = true;

                        GardatraAudio.PlaySfxOnChannel(19, soundFireCloudLoop, 0.0f, 1.0f, 1);
                    }
                    break;

                case (int)eObjectType.GAME_OBJECT_TYPE_TILE_WHEEL_OBJ: {
                        // 768-unit falloff; the wheel loop plays on channel 18.
                        cVec2f dd = viewPos - pos * Globals.gfx2World;
                        float L = dd.getLength();
                        float g = 1.0f - ((L * Globals.world2Gfx) / 768.0f);
                        g = GardatraMath.Clamp(g, 0.0f, 1.0f);
                        if (g > soundWheelVol) {
                            soundWheelVol = g;
                        }

                        if (bSoundWheelAmb) {
                            break;
                        }
                        bSoundWheelAmb = true;

                        GardatraAudio.PlaySfxOnChannel(18, soundWheelLoop, 0.0f, 1.0f, 1);
                    }
                    break;

                case (int)eObjectType.GAME_OBJECT_TYPE_ROCK_MOVER: {
                        

                        // 768-unit falloff; the rock-move loop plays on channel 22.
                        cVec2f dd = viewPos - pos * Globals.gfx2World;
                        float smv1 = dd.getLength();
                        float smv2 = 1.0f - ((smv1 * Globals.world2Gfx) / 768.0f);
                        smv2 = GardatraMath.Clamp(smv2, 0.0f, 1.0f);
                        if (smv2 > soundRockMoveVol) {
                            soundRockMoveVol = smv2;
                        }

                        if (bSoundRockMoveAmb) {
                            break;
                        }
                        bSoundRockMoveAmb = true;

                        GardatraAudio.PlaySfxOnChannel(22, soundRockMoveLoop, 0.0f, 1.0f, 1);
                    }
                    break;
            }
        }
    }
}
