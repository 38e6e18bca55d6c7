/*
 * Runs the player-controlled storm as a state machine with start, waiting, dying, respawn and
 * complete states. update() advances the current state and draw() renders it, and each state
 * function handles the START, UPDATE and DRAW actions. Every state except dying calls
 * updatePhysics. That step keeps the body hovering with an upward push and a raycast-scaled hover
 * force, refills or drains boost power and carries the storm along moving objects, then calls
 * rotateToGround to tilt to the slope and updateTrail to emit trail particles. Input comes in
 * through applyForce and boost, and zone effects through the setOverHole and setHoleType flags.
 * gravityRotate turns gravRot, which rotates the hover, input and boost forces and the raycasts;
 * initPlay must run before update or draw, since it creates the scenes and callbacks they use and
 * enters the start state.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics; 
using Box2D.XNA;

namespace Gardatra
{
    class cStorm : cLogicController
    {
        /// <summary>
        /// Holds the current state function; each state is a method taking an eStateAction, and
        /// gotoState switches to another.
        /// </summary>
        private cStateManager<cStorm> states;

        private int frame;
        /// <summary>
        /// Spawn phase: 0 while the start animation plays, 3 during respawn, 4 once in play. draw()
        /// spins and scales the storm in phases 0 and 3, updateTrail emits only in 1 or 4, and
        /// applyForce and boost move 1 to 2 and play anim_startHide.
        /// </summary>
        private int startState;
        /// <summary>
        /// Spawn progress from 0 to 1, used by draw() both as the scale and as the fraction of a
        /// 720 degree spin.
        /// </summary>
        private float startProgress;
        /// <summary>
        /// World position taken when the start state begins; draw() renders anim_startFirst there,
        /// so the effect stays put while the body moves.
        /// </summary>
        private cVec2f startPos;
        /// <summary>
        /// Cleared by stateComplete so that applyForce and boost stop acting.
        /// </summary>
        private bool bInControl;
        /// <summary>
        /// Set to 3 or 2 by boost() and counted down by resetControls, so it stays above 0 only
        /// while boost keeps being called.
        /// </summary>
        private int controlBoostState;    
        private cGfx2D gfx2D;
        private bool bDidRotate;
        private bool bRotateTo;
        private float rotateTo;
        /// <summary>
        /// Set by boost() and consumed by the next updatePhysics, which then drains power instead
        /// of refilling it.
        /// </summary>
        private bool bSpeedChange;
        /// <summary>
        /// Set by applyForce when it pushes and cleared at the end of updatePhysics; while it is
        /// set, ground friction is skipped.
        /// </summary>
        private bool bMove;
        
		private float minSpeed;        

        /// <summary>
        /// Constant push against gravity applied every physics step, rotated by tilt and gravRot.
        /// </summary>
        private static float ANTI_GRAVITY = 10.0f;
		private static float DEFAULT_GRAVITY = 5.0f;
		/// <summary>
		/// Unit for power changes: 0.0225 per refill step, 0.225 extra on the ground, and 0.09
		/// drained per boosted step.
		/// </summary>
		private static float POWER_SPEED = 0.045f;		
		private static float MAX_SPEED = 10.0f;
        private static float DOWN_SPEED = 10.0f;
        private static float UP_SPEED = 1.0f;

        /// <summary>
        /// Peak hover force is 1.6 times this value, 25.6, reached at zero distance from the
        /// ground.
        /// </summary>
        private static float HOVER_POWER = 16.0f;
        private cVec2f gravity;
        /// <summary>
        /// Rotation of the gravity frame in radians, wrapped by gravityRotate; forces, raycasts and
        /// drawing are turned by it.
        /// </summary>
        private float gravRot;
        /// <summary>
        /// Smoothed angle used for drawing, eased toward rot + gravRot each step.
        /// </summary>
        private float rotToDraw;
        /// <summary>
        /// Tilt relative to the gravity frame, taken from the ground slope and clamped to ±0.5
        /// radians.
        /// </summary>
        private float rot;
        /// <summary>
        /// Counts consecutive rotateToGround calls in which the two slope rays did not both hit;
        /// above 10, the tilt decays.
        /// </summary>
        int noGroundFrames;
        private bool bBoost;
        private int boostFrames;
        private int stopFrames;
        /// <summary>
        /// x position held fixed by stateComplete.
        /// </summary>
        private float endX;
        /// <summary>
        /// Boost power, clamped to 0..1 at the end of every updatePhysics.
        /// </summary>
        private float power;
        private int zeroCounter;
        /// <summary>
        /// World y at the last ground contact or full power. Power refills in the air only while y
        /// &gt; lastGroundHeight - 12, that is, less than 12 units higher; negative y is up, as the
        /// boost and HOLE_UP forces use it.
        /// </summary>
        private float lastGroundHeight;

        /// <summary>
        /// Carry state for a player-move object: whether the previous step hovered over one, that
        /// object's position then, and its name, so that switching to another object is not read as
        /// movement.
        /// </summary>
        private bool bOverMovingObject;
        private cVec2f hoverObjectLastPos;
        string movingObjectName;

        private cGlaControllerScene idleRight;
        private cGlaControllerScene idleLeft;

        /// <summary>
        /// Start effect: its frame counter times stateStart, and draw() shows it at startPos while
        /// it animates.
        /// </summary>
        private cGlaControllerScene anim_startFirst;
        private cGlaControllerScene anim_startHide;
        private cGlaControllerScene stormAnim;

        /// <summary>
        /// Bit flags set by setOverHole: 2 up, 1024 dynamic up, 2048 follow, 4096 move, 16384
        /// control (blocks boost), and 128 right and 256 left (change the applyForce speed caps).
        /// They are removed only by clearHole or setHoleType.
        /// </summary>
        private int holeType;

        /// <summary>
        /// When false, update() does not advance the states; startPlayer and stopPlayer toggle it.
        /// </summary>
        private bool bPlaying;

        /// <summary>
        /// Reused raycast callbacks; each one's fixture is reset before its cast, so a hit from an
        /// earlier cast is not read as this step's result.
        /// </summary>
        private cRayTraceCallback rotateToGroundCallback1;
        private cRayTraceCallback rotateToGroundCallback2;
        private cRayTraceCallback updatePhysicsCallback;

        /// <summary>
        /// Normal play state. anim_startFirst keeps updating here, so a start effect still running
        /// when stateStart switches over can finish, and draw() shows it until isAnimating turns
        /// false.
        /// </summary>
        private int stateWaiting(eStateAction action, Int32 param)
        {
            switch (action)
            {
                case eStateAction.ACTION_UPDATE:
                    {
                        updatePhysics();
                        stormAnim.updateAnimation();
                        anim_startFirst.updateAnimation();
                    } break;
                case eStateAction.ACTION_DRAW:
                    {
                        stormAnim.draw(gfx2D);
                    } break;
                case eStateAction.ACTION_START:
                    {
                    } break;
                case eStateAction.ACTION_END:
                    {
                    } break;
            }
            return 0;
        }

        /// <summary>
        /// Entered through kill(): stops the body and turns physics off. DRAW draws nothing, so the
        /// storm vanishes until respawn() switches state.
        /// </summary>
        private int stateDying(eStateAction action, Int32 param)
        {
            switch (action)
            {
                case eStateAction.ACTION_START:
                {
                    getGameObj().getRigidBodyController().setLinearVelocity(new cVec2f(0, 0));
                    getGameObj().getRigidBodyController().enablePhysics(false);
                    break;
                }
                case eStateAction.ACTION_UPDATE:
                {
                    stormAnim.updateAnimation();
                    break;
                }
                case eStateAction.ACTION_DRAW:
                {
                    break;
                }
            }
            return 0;
        }

        /// <summary>
        /// Replays the spawn effect in place. Physics is off and startState is 3, so draw() spins
        /// and scales with startProgress. That value rises 0.033 per update and reaches 1 on the
        /// 31st (30 steps give only 0.99); then physics resumes and play goes on in stateWaiting.
        /// </summary>
        private int stateRespawn(eStateAction action, Int32 param)
        {
            switch (action)
            {
                case eStateAction.ACTION_START:
                {
                    getGameObj().getRigidBodyController().enablePhysics(false);
                    startState = 3;
                    frame = 0;
                    startProgress = 0;
                    break;
                }
                case eStateAction.ACTION_UPDATE:
                {
                    // Counts updates since the respawn began; the particle timing below keys on it
                    // the way stateStart keys on anim_startFirst's frame.
                    frame++;

                    // For the first 19 updates, four particles per update get a random speed of 4
                    // to 12 in a random direction. Each is placed 20 velocity steps back from the
                    // centre, so moving at that velocity it reaches the storm as its 20-frame life
                    // ends.
                    if (frame < 20)
                    {
                        for (int i = 0; i < 4; i++)
                        {
                            cParticle2D particle = getGame().gameParticles.addParticle();

                            // A null particle is skipped, so the effect simply thins when none is
                            // handed out.
                            if (particle != null)
                            {
                                cVec2f velocity = new cVec2f(0, GardatraMath.Randf(4.0f, 12.0f));
                                velocity.rotate(GardatraMath.Randf(0.0f, 360.0f));
                                cVec2f offset = velocity * 20.0f;

                                particle.setVelocity(velocity, 0.0f);
                                particle.setSprite(getGame().particleIndiciesRespawn[0]);
                                particle.setPosition((getGameObj().getPosition() * Globals.world2Gfx) - offset);
                                particle.setLifeDuration(20);
                                particle.setSize(0.0f, 1.0f);
                                particle.setRotationAndSpeed(GardatraMath.Randf(6.2831855f), GardatraMath.Randf(-0.2f, 0.2f));
                                particle.setDepth(3600);
                                particle.setRenderMode(2); // add with alpha
                                particle.finalise(256); // motion and rotation
                            }
                        }
                    }

                    // On the 19th update, the last of the ring, a single smoke puff grows from
                    // size 0 to 3 at the centre.
                    if (frame == 19)
                    {
                        {
                            // puff of smoke

                            cParticle2D particle = getGame().gameParticles.addParticle();

                            if (particle != null)
                            {
                                cVec2f velocity = new cVec2f(0, 0);

                                particle.setVelocity(velocity, 0.0f);
                                particle.setSprite(getGame().particleIndiciesRadar[0]);
                                particle.setPosition((getGameObj().getPosition() * Globals.world2Gfx));
                                particle.setLifeDuration(20);
                                particle.setSize(0.0f, 3.0f);
                                particle.setDepth(3600);
                                particle.finalise(256); // motion and rotation
                            }
                        }
                    }

                    // Physics is off, yet updatePhysics still runs, so tilt and power keep
                    // updating while the body is frozen.
                    updatePhysics();

                    stormAnim.update();
                    stormAnim.updateAnimation();

                    startProgress += 0.033f;
                    if (startProgress >= 1.0f)
                    {
                        getGameObj().getRigidBodyController().enablePhysics(true);
                        startState = 4;
                        states.gotoState(stateWaiting);
                    }
                } break;

                case eStateAction.ACTION_DRAW:
                {
                    stormAnim.draw(gfx2D);
                    break;
                } 
            }

            return 0;
        }

        /// <summary>
        /// Entered through levelComplete(): input is cut, and the storm is held at the x it had on
        /// entry while it keeps hovering vertically.
        /// </summary>
        private int stateComplete(eStateAction action, Int32 param)
        {
            switch (action)
            {
                case eStateAction.ACTION_START:
                {
                    this.bInControl = false;
                    cVec2f newVel = getGameObj().getRigidBodyController().getLinearVelocity();
                    newVel.x = 0;
                    getGameObj().getRigidBodyController().setLinearVelocity(newVel);
                    this.endX = this.getGameObj().getPosition().x;
                    break;
                }
                case eStateAction.ACTION_UPDATE:
                {
                    // Horizontal velocity is zeroed before the physics step and x is pinned after
                    // it, so neither forces nor carrying by a moving object can shift the storm
                    // sideways.
                    cVec2f newVel = getGameObj().getRigidBodyController().getLinearVelocity();
                    newVel.x = 0;
                    getGameObj().getRigidBodyController().setLinearVelocity(newVel);
                    // update with no input

                    this.updatePhysics();

                    cVec2f newPos = this.getGameObj().getPosition();
                    newPos.x = this.endX;
                    this.getGameObj().setPosition(newPos);

                    // Tilt is reset after rotateToGround set it, so the next step's anti-gravity
                    // and hover pushes, which are rotated by rot, point straight against gravity.
                    rot = 0;

                    stormAnim.updateAnimation();

                    break;
                }
                case eStateAction.ACTION_DRAW:
                {
                    stormAnim.draw(gfx2D);
                    break;
                }
            }

            return 0;
        }

        /// <summary>
        /// Initial spawn: physics stays off while anim_startFirst plays once. Its frame drives the
        /// particles, and startProgress = frame / 30 drives the spin and scale in draw(); frame 15
        /// gives 0.5, a 360 degree turn at half size.
        /// </summary>
        private int stateStart(eStateAction action, Int32 param)
        {
            switch (action)
            {
                case eStateAction.ACTION_START:
                {
                    getGameObj().getRigidBodyController().enablePhysics(false);
                    startState = 0;
                    startProgress = 0;
                    anim_startFirst.playAnimation(false);

                    startPos = this.getGameObj().getPosition();
                    
					break;
                }
                case eStateAction.ACTION_UPDATE:
                {
                    // The same inward particle ring as stateRespawn, keyed to the animation frame
                    // instead of a counter.
                    if (anim_startFirst.getFrame() < 20)
                    {
                        for (int i = 0; i < 4; i++)
                        {
                            cParticle2D particle = getGame().gameParticles.addParticle();

                            if (particle != null)
                            {
                                cVec2f velocity = new cVec2f(0, GardatraMath.Randf(4.0f, 12.0f));
                                velocity.rotate(GardatraMath.Randf(0.0f, 360.0f));
                                cVec2f offset = velocity * 20.0f;

                                particle.setVelocity(velocity, 0.0f);
                                particle.setSprite(getGame().particleIndiciesRespawn[0]);
                                particle.setPosition((getGameObj().getPosition() * Globals.world2Gfx) - offset);
                                particle.setLifeDuration(20);
                                particle.setSize(0.0f, 1.0f);
                                particle.setRotationAndSpeed(GardatraMath.Randf(6.2831855f), GardatraMath.Randf(-0.2f, 0.2f));
                                particle.setDepth(3600);
                                particle.setRenderMode(2); // add with alpha
                                particle.finalise(256); // motion and rotation
                            }
                        }
                    }

                    // Smoke puff when the animation reaches frame 19.
                    if (anim_startFirst.getFrame() == 19)
                    {
                        {
                            // puff of smoke

                            cParticle2D particle = getGame().gameParticles.addParticle();

                            if (particle != null)
                            {
                                cVec2f velocity = new cVec2f(0, 0);

                                particle.setVelocity(velocity, 0.0f);
                                particle.setSprite(getGame().particleIndiciesRadar[0]);
                                particle.setPosition((getGameObj().getPosition() * Globals.world2Gfx));
                                particle.setLifeDuration(20);
                                particle.setSize(0.0f, 3.0f);
                                particle.setDepth(3600);
                                particle.finalise(256); // motion and rotation
                            }
                        }
                    }

                    updatePhysics();
					
					stormAnim.updateAnimation();
					
					anim_startFirst.updateAnimation(); 

                    startProgress = (float)anim_startFirst.getFrame() / 30.0f;

                    // At frame 30 the start sound plays on audio channel 2, physics is enabled,
                    // and startState 4 lets trails emit and lets draw() use the normal tilt.
                    if (anim_startFirst.getFrame() >= 30)
                    {
                        GardatraAudio.PlaySfxOnChannel(2, getGame().soundPlayerStart.rand_element(), 1.0f, 1.0f, 0);
                        getGameObj().getRigidBodyController().enablePhysics(true);
                        startState = 4;
                        states.gotoState(stateWaiting);
                    }                        
                } break;
                case eStateAction.ACTION_DRAW:
                {
                    stormAnim.draw(gfx2D);
                    break;
                }
            }

            return 0;
        }

        /// <summary>
        /// Binds the state manager to this instance; no state is entered until initPlay.
        /// </summary>
        public cStorm()
        {
            states = new cStateManager<cStorm>(this);
        }

        ~cStorm()
        {
            states = null;
            gfx2D = null;
            movingObjectName = null;
            idleRight = null;
            idleLeft = null;
            anim_startFirst = null;
            anim_startHide = null;
            stormAnim = null;
        }

        /// <summary>
        /// Resets play state, builds the four animation scenes and three raycast callbacks, and
        /// enters stateStart. It must run before update() or draw(), which use these objects.
        /// </summary>
        public override void initPlay()
        {
            this.bInControl = true;
            controlBoostState = 0;            
            this.bBoost = false;
            this.rot = 0;
            this.rotToDraw = 0;
            this.noGroundFrames = 0;

            rotateTo = 0.0f;
            bRotateTo = true;

            // Both facing scenes loop from the start; stormAnim points at whichever one applyForce
            // last chose, beginning with the right-facing scene.
            idleRight = new cGlaControllerScene(null, getGame().stormSceneIdleRight);
            idleLeft = new cGlaControllerScene(null, getGame().stormSceneIdleLeft);
            anim_startFirst = new cGlaControllerScene(null, getGame().stormSceneStartFirst);
            anim_startHide = new cGlaControllerScene(null, getGame().stormSceneStartEnd);

            idleRight.playAnimation(true);
            idleLeft.playAnimation(true);

            stormAnim = idleRight;

            this.states.gotoState(stateStart);

			power = 1.0f;
            zeroCounter = 0;
            this.bMove = false;
            
            bOverMovingObject = false;
            bPlaying = true;

            this.holeType = 0;

            gravity = new cVec2f(0.0f, 20.0f);
            gravRot = 0.0f;

            rotateToGroundCallback1 = new cRayTraceCallback();
            rotateToGroundCallback2 = new cRayTraceCallback();

            // Each callback gets the player's collision bit and a mask of the world and object
            // bits to filter what it reports.
            rotateToGroundCallback1.setBit(Globals.PLAYER_COLLISION_BITS);
            rotateToGroundCallback1.setMask((ushort)(Globals.WORLD_COLLISION_BITS | Globals.OBJECT_COLLISION_BITS));

            rotateToGroundCallback2.setBit(Globals.PLAYER_COLLISION_BITS);
            rotateToGroundCallback2.setMask((ushort)(Globals.WORLD_COLLISION_BITS | Globals.OBJECT_COLLISION_BITS));

            updatePhysicsCallback = new cRayTraceCallback();
            
            updatePhysicsCallback.setBit(Globals.PLAYER_COLLISION_BITS);
            updatePhysicsCallback.setMask((ushort)(Globals.WORLD_COLLISION_BITS | Globals.OBJECT_COLLISION_BITS));
        }

        /// <summary>
        /// States advance once per call; the timings inside them count calls, not dt.
        /// </summary>
        public override void update(float dt)
        {
            if (bPlaying) {
				states.update();
			}
		}

        /// <summary>
        /// Scratch vectors for rotateToGround, overwritten on every call.
        /// </summary>
        cVec2f gpoint1 = new cVec2f(), tp = new cVec2f(), gpoint2 = new cVec2f(), gpoint3  = new cVec2f(),
            gpoint4 = new cVec2f(), p1 = new cVec2f();

        /// <summary>
        /// One physics step: a constant push against gravity, then a probe ray straight down along
        /// gravity. A hit adds hover force, refills power, applies ground friction, pushes the body
        /// below and carries the storm with moving objects. It then updates tilt and trail, settles
        /// boost drain, and clamps power.
        /// </summary>
        public void updatePhysics()
        {
            float g = 5.0f + getGameObj().getRigidBodyController().getLinearVelocity().getLength();

            g = GardatraMath.Clamp<float>(g, 0.0f, 10.0f); 

            cVec2f push = new cVec2f(0.0f, -ANTI_GRAVITY);
            push.rotate(rot + gravRot);
            getGameObj().getRigidBodyController().addForceWorld(getGameObj().getPosition(), push);

            cVec2f gpoint = new cVec2f(0, 0);
            // The probe runs 60 graphics units along gravity's down from the centre, converted to
            // world units.
            cVec2f tp = new cVec2f(0, 60.0f * Globals.gfx2World);
            tp.rotate(gravRot);

            updatePhysicsCallback.m_fixture = null;

            getGame().getPhWorld().RayCast(updatePhysicsCallback.callback, Globals.vec2(getGameObj().getPosition()), Globals.vec2(tp + getGameObj().getPosition()));

            if (updatePhysicsCallback.m_fixture != null)
            {
                cVec2f nPoint = new cVec2f(updatePhysicsCallback.m_point);

                nPoint = nPoint - getGameObj().getPosition();

                // Distance from the centre to the hit point, which scales the hover force.
                float nDist = (nPoint - gpoint).getLength();

                addHoverPower(nDist);

                lastGroundHeight = getGameObj().getPosition().y;
                // On the ground without boost, this line, the next and the airborne check below
                // add 0.0225 + 0.225 + 0.0225 = 0.27 per step, refilling from 0 in four steps.
                // With boost the step is +0.0225 - 0.09, a net drain of 0.0675.
                power += POWER_SPEED * 0.5f;

                if (!bSpeedChange) 
                    power += POWER_SPEED * 5.0f;

                // Velocity turned into the gravity frame, so x is the sideways component.
                cVec2f v = getGameObj().getRigidBodyController().getLinearVelocity();
                v.rotate(gravRot);

                // Within 32 graphics units of a fixture with friction, and with no input this
                // step, sideways speed loses 5% per step; 4 becomes 3.8.
                if (nDist < 32 * Globals.gfx2World && !bMove)
                {
                    if (updatePhysicsCallback.m_fixture.GetFriction() > 0)
                    {
                        v.x *= 0.95f;
                        getGameObj().getRigidBodyController().setLinearVelocity(v.rotate(-gravRot));
                    }
                }

                {
                    // Downward reaction force of 64 along gravity, applied to whatever the probe
                    // hit.
                    cVec2f grav = new cVec2f(0.0f, 64.0f);
                    grav.rotate(gravRot);

                    // Dynamic objects get this branch only while the storm is not rising faster
                    // than 16 (v.y > -16 in the gravity frame). In every other case, including any
                    // other body, the else branch pushes the body down and drops the carry state.
                    if (updatePhysicsCallback.m_fixture.GetBody().GetUserData() != null && 
                        updatePhysicsCallback.m_fixture.GetBody().GetUserData() is cRigidBodyController && 
                        ((cRigidBodyController)updatePhysicsCallback.m_fixture.GetBody().GetUserData()).getGameObj().getLogicController() is cDynamicObject &&
                        v.y > -16)
                    {
                        cGameObj rCont = ((cRigidBodyController)updatePhysicsCallback.m_fixture.GetBody().GetUserData()).getGameObj();

                        cDynamicObject rObj = (cDynamicObject)rCont.getLogicController();

                        // Killer objects get no push here.
                        if (!rObj.isKiller())
                        {
                            // Objects flagged for player force get the 64 push at the storm's
                            // position.
                            if (rObj.isPlayerForce())
                            {
                                {
                                    Microsoft.Xna.Framework.Vector2 wPoint;
                                    wPoint = Globals.vec2(getGameObj().getPosition());
                                    updatePhysicsCallback.m_fixture.GetBody().ApplyForce(Globals.vec2(grav), wPoint);
                                }
                            }

                            // For player-move objects, the storm shifts by how far that object
                            // moved since the last step, with the component along gravity removed.
                            // With gravRot 0 and the object going from (5,3) to (5.2,3.1), the
                            // storm moves 0.2 sideways only.
                            if (rObj.isPlayerMove())
                            {
                                cVec2f newObjPos = ((cRigidBodyController)updatePhysicsCallback.m_fixture.GetBody().GetUserData()).getPosition();

                                // Carrying needs the same named object on two steps in a row; the
                                // first step over an object only records it.
                                if (bOverMovingObject && rCont.getName() == movingObjectName)
                                {
                                    cVec2f newVec = new cVec2f(newObjPos - hoverObjectLastPos);
                                    newVec.rotate(gravRot);
                                    newVec.y = 0;
                                    newVec.rotate(-gravRot);

                                    getGameObj().setPosition(new cVec2f(getGameObj().getPosition().x + newVec.x,
                                        getGameObj().getPosition().y + newVec.y));
                                }

                                bOverMovingObject = true;
                                movingObjectName = rCont.getName();
                                hoverObjectLastPos = newObjPos;
                            }
                            else
                            {
                                bOverMovingObject = false;
                            }
                        }
                    }
                    else
                    {
                        {
                            updatePhysicsCallback.m_fixture.GetBody().ApplyForce(Globals.vec2(grav), Globals.vec2(getGameObj().getPosition()));
                        }

                        bOverMovingObject = false;
                    }
                }
            }
            else
            {
                bOverMovingObject = false;
            }
            
			// Tilt and trail update after the forces and carrying, on every step, whether or not
			// the probe hit.
			rotateToGround();
			updateTrail();

			// A boosted step drains 0.09 and consumes the flag, so a full bar lasts about eleven
			// boosted steps. Otherwise power refills 0.0225 near the last ground height, and a
			// full bar moves that height to the current y so the refill window follows the storm.
			if (bSpeedChange) {
				power -= POWER_SPEED*2;
				bSpeedChange = false;
			} else {
				// With lastGroundHeight 10, y = 0 (10 units higher) still refills, while y = -5
				// (15 units higher) does not.
				if (getGameObj().getPosition().y > (lastGroundHeight - 12.0f)) {
					power += POWER_SPEED*0.5f;
				}

				if (power >= 1.0f) {
					lastGroundHeight = getGameObj().getPosition().y;
				}
			}
            
			// Clearing here means bMove reflects only input given since the previous physics step.
			bMove = false;
           
			power = GardatraMath.Clamp<float>(power, 0.0f, 1.0f);
            bDidRotate = false;
        }

        /// <summary>
        /// Caches gfx for the state draw handlers, which use gfx2D. It then draws the start effect
        /// at startPos and the storm at its body position, converting world positions to graphics
        /// units with world2Gfx.
        /// </summary>
        public override void draw(cGfx2D gfx)
        {
            gfx2D = gfx;

            if (anim_startFirst.isAnimating())
            {
                gfx2D.pushMatrix();
                gfx2D.translate(startPos * Globals.world2Gfx);
                gfx2D.pushZ();
                gfx2D.translateZ(1000);
                anim_startFirst.draw(gfx2D);
                gfx2D.popZ();
                gfx2D.popMatrix();
            }

            gfx2D.pushMatrix();

            gfx2D.translate(getGameObj().getPosition() * Globals.world2Gfx);

            // During spawn or respawn the storm spins up to 720 degrees and grows from nothing as
            // startProgress goes from 0 to 1.
            if (startState == 0 || startState == 3)
            {
                float amt = MathHelper.ToRadians(720) * startProgress;
                gfx2D.rotate(amt);

				gfx2D.scale(startProgress);
            }
            else if (rotToDraw >= 0.01f || rotToDraw <= -0.01f)
            {
                gfx2D.rotate(rotToDraw);
            }
				
            gfx2D.pushZ();
            gfx2D.translateZ(3401); // push to top
            // Draws through the current state's DRAW handler, under the transform set above.
            states.draw();

            // Debug overlay when physics drawing is on: prints the combined angle rot + gravRot.
            if (getGame().bDrawPh)
            {
                cVec2f gpoint1 = new cVec2f(20, 0); gpoint1 = gpoint1 * Globals.gfx2World;
                cVec2f gpoint2 = new cVec2f(20, 60); gpoint2 = gpoint2 * Globals.gfx2World;
                cVec2f gpoint3 = new cVec2f(-20, 0); gpoint3 = gpoint3 * Globals.gfx2World;
                cVec2f gpoint4 = new cVec2f(-20, 60); gpoint4 = gpoint4 * Globals.gfx2World;

                gfx2D.setColor(Color.Black);
                gfx2D.setFont(cMainGame.@get().getFont());

                gfx2D.drawString(0, ("rot=" + (rot + gravRot)).ToCharArray());
                gfx2D.setColor(Color.White);
            }
			
			gfx2D.popZ();
			gfx2D.popMatrix();
        }

        /// <summary>
        /// Horizontal input. The force is a signed amount scaled to 10 per unit, tilted by rot and
        /// turned by gravRot. It is applied only while velocity in that direction is below the cap,
        /// and it also sets the facing animation and marks bMove.
        /// </summary>
        public void applyForce(float force)
        {
            if (!bInControl) return;
			
            if (startState == 1)
            {
                startState = 2;
                this.anim_startHide.playAnimation(false);
            }

            cVec2f f = new cVec2f(10.0f, 0.0f);
            f = f * force;
            f.rotate(rot);

            cVec2f velNoRot = getGameObj().getRigidBodyController().getLinearVelocity();
            velNoRot.rotate(-gravRot);

            // Speed caps default to ±8. A HOLE_RIGHT flag (128) allows 16 to the right but only 6
            // to the left, HOLE_LEFT (256) the reverse, and 128 wins if both flags are set.
            float maxRight = 8;
            float maxLeft = -8;

            if ((holeType & 128) != 0)
            {
                maxRight = 16;
                maxLeft = -6;
            }
            else if ((holeType & 256) != 0)
            {
                maxRight = 6;
                maxLeft = -16;
            }

            // A zero force does nothing, not even a change of facing.
            if (force > 0.0f)
            {
                if (f.x > 0.0f && velNoRot.x < maxRight)
                {
                    stormAnim = idleRight;
                    bMove = true;
                    getGameObj().getRigidBodyController().addForceWorld(getGameObj().getPosition(), f.rotate(gravRot));
                } 
            } 
            else if (force < 0.0f)
            {
                if (f.x < 0.0f && velNoRot.x > maxLeft)
                {
                    stormAnim = idleLeft;
                    bMove = true;
                    getGameObj().getRigidBodyController().addForceWorld(getGameObj().getPosition(), f.rotate(gravRot));
                }
            }
        }

        /// <summary>
        /// Records the press first, even when control is off. Unless control is off or the
        /// control-zone flag 16384 is set, it marks the step as boosted so updatePhysics drains
        /// power. The upward force of 40, along gravity's up, is added only while power remains and
        /// the storm is not already rising faster than 10.
        /// </summary>
        public void boost()
        {
            // A call after the counter has fallen to 0 sets 3; a call while it is still above 0
            // sets 2.
            if (controlBoostState <= 0) controlBoostState = 3;
			else controlBoostState = 2;

            if (!bInControl || ((holeType & 16384) != 0)) return;

			if (startState == 1) {
				startState = 2;
				this.anim_startHide.playAnimation(false);
			}

			bSpeedChange = true;

			if (power > 0.0f) {
				cVec2f vel = getGameObj().getRigidBodyController().getLinearVelocity();
                vel.rotate(gravRot);

				getGame().addStormVolume(0.1f);
				getGame().addStormPitch(0.1f);
				
				if (vel.y > -10.0f) { 
					cVec2f f = new cVec2f(0.0f, -40.0f);
					f.rotate(gravRot);
					getGameObj().getRigidBodyController().addForceWorld(getGameObj().getPosition(), f); 
				}
			}
        }

        /// <summary>
        /// For r of at least 1, velocity is zeroed and replaced by a force of 512 * r along
        /// getNormal() of the prior velocity; r = 1.5 gives 768. A smaller r leaves the storm
        /// untouched.
        /// </summary>
        public void hitObject(float r, float f, float objectRot )
        {
            cVec2f vel = getGameObj().getRigidBodyController().getLinearVelocity();

            if (r >= 1.0f)
            {
                cVec2f v = getGameObj().getRigidBodyController().getLinearVelocity();

                vel = new cVec2f();

                vel = v.getNormal(); 
                vel = vel * (512.0f * r);

                getGameObj().getRigidBodyController().setLinearVelocity(new cVec2f(0,0));
                getGameObj().getRigidBodyController().addForceWorld(getGameObj().getPosition(), vel);
            }
        }

        /// <summary>
        /// An r of at least 1 pushes back with 256 against the direction of travel, an r of exactly
        /// 0 stops the body and counts stopFrames, and any other value does nothing.
        /// </summary>
        public void endContact(float r, float f)
        {
            if (r >= 1.0f)
            {
                cVec2f v = getGameObj().getRigidBodyController().getLinearVelocity();
                v.normalise();
                v = v * 256.0f;

                getGameObj().getRigidBodyController().addForceWorld(getGameObj().getPosition(), -v);
            }
            else if (r == 0)
            {
                stopFrames++;
                getGameObj().getRigidBodyController().setLinearVelocity(new cVec2f(0, 0));
            }
        }

        public void kill()
        {
            // stateDying has no exit of its own; respawn() moves on from it.
            states.gotoState(stateDying);
        }

        public void respawn()
        {
            states.gotoState(stateRespawn);
        }

        public void levelComplete()
        {
            states.gotoState(stateComplete);
        }

        /// <summary>
        /// Zone entry: each hole type sets its flag in holeType, and some add a one-off force on
        /// world axes, not rotated by gravRot. HOLE_UP pushes 32 up unless the storm is already
        /// rising faster than 10, HOLE_UP_DYNAMIC pushes 128 up regardless, and HOLE_RIGHT and
        /// HOLE_LEFT push 14 sideways unless it is already moving faster than 10 that way.
        /// </summary>
        public void setOverHole(cHole hole )
        {
            if (hole.getType() == eHoleType.HOLE_UP)
            {
                // Resetting lastGroundHeight keeps the airborne power refill window around the
                // storm while it is lifted.
                lastGroundHeight = getGameObj().getPosition().y;
                
                cVec2f upf = new cVec2f(0.0f, -32.0f);
                cVec2f vel = getGameObj().getRigidBodyController().getLinearVelocity();
                setHoleType(2, true);
                if (vel.y > -10.0f)
                    getGameObj().getRigidBodyController().addForceWorld(getGameObj().getPosition(), upf);
            }
            else if (hole.getType() == eHoleType.HOLE_UP_DYNAMIC)
            {
                lastGroundHeight = getGameObj().getPosition().y;
                
                cVec2f upf = new cVec2f(0.0f, -128.0f);
                
                setHoleType(1024, true);
                
                getGameObj().getRigidBodyController().addForceWorld(getGameObj().getPosition(), upf);
            }
            else if (hole.getType() == eHoleType.HOLE_FOLLOW_ZONE)
            {
                setHoleType(2048, true);
            }
            else if (hole.getType() == eHoleType.HOLE_MOVE_ZONE)
            {
                setHoleType(4096, true);
            }
            else if (hole.getType() == eHoleType.HOLE_CONTROL_ZONE)
            {
                setHoleType(16384, true);
            }
            else if (hole.getType() == eHoleType.HOLE_RIGHT)
            {
                cVec2f pushf = new cVec2f(14f, 0.0f);
                cVec2f vel = getGameObj().getRigidBodyController().getLinearVelocity();
                setHoleType(128, true);
                if (vel.x < 10.0f)
                    getGameObj().getRigidBodyController().addForceWorld(getGameObj().getPosition(), pushf);
            }
            else if (hole.getType() == eHoleType.HOLE_LEFT)
            {
                cVec2f pushf = new cVec2f(-14f, 0.0f);
                cVec2f vel = getGameObj().getRigidBodyController().getLinearVelocity();
                setHoleType(256, true);
                if (vel.x > -10.0f)
                    getGameObj().getRigidBodyController().addForceWorld(getGameObj().getPosition(), pushf);
            }
        }

        public void clearHole()
        {
            // Drops every zone flag at once.
            holeType = 0;
        }

        public int getHoleType()
        {
            return holeType;
        }

        public void setHoleType(uint newFlags, bool b )
        {
            // Clears the given bits, then sets them again if b is true. holeType 130 (128|2) with
            // setHoleType(128, false) becomes 2, and setHoleType(256, true) then gives 258.
            holeType = (holeType & ~(int)newFlags) | (b ? (int)newFlags : 0);
        }

        public void resetControls()
        {
            // Stops at 0, so without further boost calls the value settles there.
            if (controlBoostState > 0) controlBoostState--;
        }

        public int getControlBoostState()
        {
            return controlBoostState;
        }

        public float getPower()
        {
            // Boost power in 0..1, as clamped by updatePhysics.
            return power;
        }

		
        /// <summary>
        /// Hover force shrinks linearly with ground distance: 25.6 - 16 * distance, clamped to
        /// 0..25.6. A distance of 0.5 gives 17.6, and 1.6 or more gives nothing; the force points
        /// along the storm's up, tilted by rot.
        /// </summary>
        public void addHoverPower(float distance)
        {
            float groundHeight = 0;
            float amount = HOVER_POWER*1.6f - (distance - groundHeight * Globals.gfx2World) * HOVER_POWER;
            amount = GardatraMath.Clamp<float>(amount, 0, HOVER_POWER * 1.6f);
            cVec2f push = new cVec2f(0, -amount);
            push.rotate(rot + gravRot);

            getGameObj().getRigidBodyController().addForceWorld(getGameObj().getPosition(), push);
        }

        /// <summary>
        /// Finds the ground slope with two parallel rays 18 graphics units either side of the
        /// centre, each 60 units long along the tilted down. The line between the two hit points
        /// gives the new tilt.
        /// </summary>
        public void rotateToGround()
        {
            gpoint1.x = 18 * Globals.gfx2World; gpoint1.y = 0; gpoint1.rotate(gravRot);
            tp.x = 0; tp.y = 60 * Globals.gfx2World; tp.rotate(rot + gravRot);
            gpoint2.x = gpoint1.x + tp.x; gpoint2.y = gpoint1.y + tp.y;
            gpoint3.x = -18 * Globals.gfx2World; gpoint3.y = 0; gpoint3.rotate(gravRot);
            gpoint4.x = gpoint3.x + tp.x; gpoint4.y = gpoint3.y + tp.y;

            cVec2f centre = getGameObj().getPosition();

            gpoint1 = gpoint1 + centre;
            gpoint2 = gpoint2 + centre;
            gpoint3 = gpoint3 + centre;
            gpoint4 = gpoint4 + centre;

            rotateToGroundCallback1.m_fixture = null;
            rotateToGroundCallback2.m_fixture = null;

            getGame().getPhWorld().RayCast(rotateToGroundCallback1.callback, Globals.vec2(gpoint1), Globals.vec2(gpoint2));
            getGame().getPhWorld().RayCast(rotateToGroundCallback2.callback, Globals.vec2(gpoint3), Globals.vec2(gpoint4));
			
            // Both rays must hit. p1 runs from the left hit to the right hit, so level ground
            // gives angle 0; with gravRot 0, hits at (1,2) and (-1,2.4) give p1 (2,-0.4) and a
            // tilt of about -0.197 radians.
            if (rotateToGroundCallback1.m_fixture != null && rotateToGroundCallback2.m_fixture != null)
            {
                p1.x = rotateToGroundCallback1.m_point.X - rotateToGroundCallback2.m_point.X;
                p1.y = rotateToGroundCallback1.m_point.Y - rotateToGroundCallback2.m_point.Y;

                p1 = p1.normalise();

                rot = (float)Math.Atan2(p1.y, p1.x) - gravRot;
                noGroundFrames = 0;
            }
            else
            {
                noGroundFrames++;
            }

            // After more than 10 steps without both hits, the tilt shrinks to about a tenth each
            // step, levelling the storm in the air.
            if (noGroundFrames > 10)
                rot *= 0.099f;

            rot = GardatraMath.RadRelative(rot);
            rot = GardatraMath.Clamp(rot, -0.5f, 0.5f);

            // The draw angle eases 20% of the way toward its target each step.
            rotToDraw = GardatraMath.Lerp(rotToDraw, rot + gravRot, 0.2f);

            if (float.IsInfinity(rotToDraw) || float.IsNaN(rotToDraw))
                rotToDraw = 0;
        }

        int starCount;

        /// <summary>
        /// Picks the trail's start and end colours from the skin's trail index. Once the storm is
        /// in play, it emits one trail particle per step, drifting along gravity.
        /// </summary>
        public void updateTrail()
        {
            float pos = getGameObj().getPosition().y;
            float pct = 0;
            Color trails = Color.White;
            Color traile = Color.White;
            int t = cMainGame.@get().getData().getStormSkin().trail;

            // Index 0 shades by height. Above y = -1 it blends cyan toward paler cyan over 30
            // units; below, it blends toward orange over 10 units, so y = 4 gives pct 0.5,
            // halfway.
            if (t == 0) // level based
            {
                if (pos <= -1.0f)
                {
                    pct = (-1.0f - pos) / 30.0f;
                    pct = GardatraMath.Clamp(pct, 0.0f, 1.0f);

                    trails = GardatraMath.Mix(new Color(0, 255, 255, 75), new Color(150, 255, 255, 75), pct);
                    traile = new Color(255, 255, 255, 0);
                }
                else
                {
                    pct = ((float)pos - -1.0f) / 10.0f;
                    pct = GardatraMath.Clamp(pct, 0.0f, 1.0f);

                    trails = GardatraMath.Mix(new Color(0, 255, 255, 75), new Color(255, 100, 000, 75), pct);
                    traile = GardatraMath.Mix(new Color(255, 255, 255, 0), new Color(255, 255, 050, 0), pct);
                }
            }
            else if (t == 1)
            {
                // Indexes 1 to 6 use fixed start colours with alpha 75 and fully transparent ends;
                // an index matching no branch keeps white.
                trails = new Color(0, 42, 248, 75);
                traile = new Color(255, 255, 255, 0);
            }
            else if (t == 2)
            {
                trails = new Color(255, 99, 196, 75);
                traile = new Color(255, 255, 255, 0);
            }
            else if (t == 3)
            {
                trails = new Color(194, 048, 247, 75);
                traile = new Color(255, 255, 255, 0);
            }
            else if (t == 4)
            {
                trails = new Color(255, 171, 020, 75);
                traile = new Color(255, 171, 020, 0);
            }
            else if (t == 5)
            {
                trails = new Color(023, 255, 056, 75);
                traile = new Color(023, 255, 056, 0);
            }
            else if (t == 6)
            {
                trails = new Color(255, 241, 000, 75);
                traile = new Color(255, 241, 000, 0);
            }
            else if (t == 7)
            {
                // Indexes 7 to 10 use one fixed colour at or above y = -1 and blend toward a
                // second colour over the 10 units below it.
                if (pos <= -1.0f)
                {
                    pct = (-1.0f - pos) / 30.0f;
                    pct = GardatraMath.Clamp(pct, 0.0f, 1.0f);

                    trails = new Color(241, 113, 185, 75);
                    traile = new Color(255, 255, 255, 0);
                }
                else
                {
                    pct = ((float)pos - (-1.0f)) / 10.0f;
                    pct = GardatraMath.Clamp(pct, 0.0f, 1.0f);

                    trails = GardatraMath.Mix(new Color(241, 113, 185, 75), new Color(103, 040, 153, 75), pct);
                    traile = new Color(255, 255, 255, 0);
                }
            }
            else if (t == 8)
            {
                if (pos <= -1.0f)
                {
                    pct = (-1.0f - pos) / 30.0f;
                    pct = GardatraMath.Clamp(pct, 0.0f, 1.0f);

                    trails = new Color(114, 214, 71, 75);
                    traile = new Color(114, 214, 071, 0);
                }
                else
                {
                    pct = ((float)pos - (-1.0f)) / 10.0f;
                    pct = GardatraMath.Clamp(pct, 0.0f, 1.0f);

                    trails = GardatraMath.Mix(new Color(114, 214, 71, 75), new Color(186, 036, 058, 75), pct);
                    traile = new Color(186, 036, 058, 0);
                }
            }
            else if (t == 9)
            {
                if (pos <= -1.0f)
                {
                    pct = (-1.0f - pos) / 30.0f;
                    pct = GardatraMath.Clamp(pct, 0.0f, 1.0f);

                    trails = new Color(223, 038, 021, 75);
                    traile = new Color(223, 038, 021, 0);
                }
                else
                {
                    pct = ((float)pos - (-1.0f)) / 10.0f;
                    pct = GardatraMath.Clamp(pct, 0.0f, 1.0f);

                    trails = GardatraMath.Mix(new Color(223, 038, 021, 75), new Color(255, 246, 077, 75), pct);
                    traile = new Color(255, 246, 077, 0);
                }
            }
            else if (t == 10)
            {
                if (pos <= -1.0f)
                {
                    pct = (-1.0f - pos) / 30.0f;
                    pct = GardatraMath.Clamp(pct, 0.0f, 1.0f);

                    trails = new Color(080, 255, 132, 75);
                    traile = new Color(080, 255, 132, 0);
                }
                else
                {
                    pct = ((float)pos - (-1.0f)) / 10.0f;
                    pct = GardatraMath.Clamp(pct, 0.0f, 1.0f);

                    trails = GardatraMath.Mix(new Color(080, 255, 132, 75), new Color(238, 255, 072, 75), pct);
                    traile = new Color(238, 255, 072, 0);
                }
            }

            // Trail particles are emitted only in startState 1 or 4, never during the spawn
            // effects.
            if (startState == 1 || startState == 4)
            {
                cParticle2D particle = getGame().gameParticles.addParticle();

                if (particle != null)
                {
                    particle.setVelocity(new cVec2f(0, 2.0f).rotate(gravRot), 0.1f);
                    particle.setSprite(getGame().particleIndiciesTrail[0]);
                    particle.setColor(trails, traile);
                    particle.setPosition(getPosition() * Globals.world2Gfx);
                    particle.setLifeDuration(30);
                    particle.setSize(0.7f, 0.0f);
                    particle.setDepth(3600);
                    particle.finalise(256); // motion and rotation
                }
            }

            if (starCount % 2 == 0) starCount = 0;
            starCount++;
        }

        public void startPlayer() { bPlaying = true; }

        public void stopPlayer() { bPlaying = false; }

        /// <summary>
        /// Turns the gravity frame by amount degrees. gravRot is wrapped, with -π mapped to π, and
        /// rotToDraw is shifted by a full turn when it is more than π away, so the easing in
        /// rotateToGround takes the short way. rotToDraw 3.0 with gravRot -3.0 becomes -3.283, a
        /// turn of 0.283 radians instead of 6.
        /// </summary>
        public void gravityRotate(float amount)
        {
            gravity.rotate(MathHelper.ToRadians(amount));
            
            gravRot += MathHelper.ToRadians(amount);
            gravRot = GardatraMath.RadRelative(gravRot);

            if (gravRot == -(float)Math.PI) gravRot = (float)Math.PI;

            if (gravRot - rotToDraw > Math.PI)
            {
                rotToDraw = rotToDraw + (float)(Math.PI) * 2;
            }
            else if (gravRot - rotToDraw < -Math.PI)
            {
                rotToDraw = rotToDraw - (float)(Math.PI) * 2;
            }
        }
    }
}
