/*
 * Logic controller for a level object whose behaviour is switched on after construction by setup
 * calls, each setting a feature flag and its parameters. update then runs every enabled feature
 * once per call, using counters counted in calls rather than dt. contactMade reacts to collisions,
 * and activate and deactivate toggle the object together with its physics body. Objects chain to
 * one another by name through the game's object lookup. setupPathMover reads the owner's body, so
 * setOwner must come before it. setAnimateType must come before setScene, and setScene before the
 * first update or draw, because scene is used without a null check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Gardatra
{
    class cDynamicObject : cLogicController
    {
        /// <summary>
        /// Compared against the int field animateType set through setAnimateType; ANIMATE_DEFAULT
        /// is 0, the value the constructor gives animateType.
        /// </summary>
        private enum eAnimateType
        {
            ANIMATE_DEFAULT,
            ANIMATE_CONTACT,
            ANIMATE_CONTACT_OBJECT,
            ANIMATE_PAUSE_RANDOM_SHORT,
            ANIMATE_PAUSE_RANDOM_LONG,
            ANIMATE_FOLLOW,
            ANIMATE_CONTROL_ZONE,
            ANIMATE_DESTROYED
        };

        /// <summary>
        ///		Scene for the dynamic object.
        /// </summary>
        private cGlaControllerScene scene;

        /// <summary>
        ///		Sound for the dynamic object.
        /// </summary>
        private cSound sound;
        private int soundType;

        /// <summary>
        ///		Boolean indicating whether object is a mover.
        /// </summary>
        private bool bMover;
        /// <summary>
        /// When true, a finished pause does not restart the push; contactMade restarts it instead,
        /// and only once both counters have reached zero.
        /// </summary>
        private bool bMoverContact;

        /// <summary>
        /// The mover cycle: movePauseCount counts down idle calls, then moveCount counts calls that
        /// each apply moveForce, then the pause is reloaded from movePauseLength.
        /// </summary>
        private cVec2f moveForce;
        private int moveLength;
        private int movePauseLength;
        private int moveCount;
        private int movePauseCount;

        /// <summary>
        ///		Boolean indicating whether object is a killer.
        /// </summary>
        private bool bKiller;

        /// <summary>
        /// Only stored here and exposed through isPlayerMove and isPlayerForce.
        /// </summary>
        private bool bPlayerMove;
        private bool bPlayerForce;

        /// <summary>
        /// Passed to every particle call as the particle kind; update also tests it for 30 and 15
        /// to play sounds. setupDestroyable overwrites it.
        /// </summary>
        private int objectType;

        /// <summary>
        /// Read from the element's "Depth" property and used as the Z translation in draw.
        /// </summary>
        private int drawDepth;

        private bool bSpawner;
        private bool bSpawnerPlayerBelow;
        /// <summary>
        /// When true, spawning is keyed to the scene frame equal to spawnerGap instead of a
        /// countdown.
        /// </summary>
        private bool bSpawnerFrame;
        private bool bSpawnerOnce;
        private bool bSpawnerActivate;
        private int spawnerGap;
        private int spawnerPauseCount;
        /// <summary>
        /// Pool of spawned objects; a dead one is reset and reused before a new one is created.
        /// </summary>
        private List<cGameObj> spawnedObjects = new List<cGameObj>();
        private cGlaElementGameObj spawnerObject;

        private bool bHasDynamicJoint;
        /// <summary>
        /// On a non-player contact with dynamicJointType 1, the joint's motor speed is set to
        /// dynamicJointValue.
        /// </summary>
        private cJoint dynamicJoint;
        private int dynamicJointType;
        private float dynamicJointValue;

        private int animateType;
        private int animatePauseFrames;
        private float animateForce;

        private bool bDestroyable;
        private bool bDestroyableKillerOnly;
        /// <summary>
        /// Game frameCount of the last contact considered, so at most one contact per game frame
        /// can count as a hit.
        /// </summary>
        private int destroyableFrame;
        private float destroyableForce;
        /// <summary>
        /// update pins x to startPos.x when bLimitX is set, and y to startPos.y when bLimitY is
        /// set; startPos is not assigned in this class.
        /// </summary>
        public cVec2f startPos;
        public bool bLimitX;
        public bool bLimitY;
        /// <summary>
        /// Hits still needed before destruction; reaching zero triggers destruction on the next
        /// update.
        /// </summary>
        private int destroyableFrames;
        private int destroyableStartFrames;
        private bool bDestroyablePlayer;
        private int destroyableSpawnType;
        private int destroyableSpawnCount;

        private bool bPathMover;
        private bool bPathMoverActive;
        /// <summary>
        /// Mouse joint made on first use for non-static path movers; it pulls the body toward the
        /// current path point.
        /// </summary>
        private Box2D.XNA.MouseJoint pathMoverJoint;
        private bool bSetupJoint;
        private bool bStaticMover;
        private float pathMoverSpeed;
        private int pathMoverType;
        private int pathMoverPause;
        private cGlaElementPath pathMover;
        private bool bOnLoopingPath;
        /// <summary>
        /// Position along the path in 0 to 1; pathSpeed is added per call and may be negative.
        /// </summary>
        private float pathTime;
        private float pathSpeed;
        private float pathSpeedInc;

        private bool bMoveOnce;

        private bool bFollowPlayer;
        private bool bMovePlayer;

        /// <summary>
        /// While false, update only runs the sleep countdown, and draw and drawBounds draw nothing.
        /// </summary>
        private bool bActive;
        private bool bDead;
        private bool bEvent;
        /// <summary>
        /// Name of the object activated once when this one is destroyed.
        /// </summary>
        private string eventObject;

        private bool bEventActivate;
        /// <summary>
        /// Name of the object activated when this one is activated, or when it rotates gravity.
        /// </summary>
        private string eventObjectActivate;

        private bool bStartSleep;
        private int sleepFrames;

        private bool bGravityRotate;
        private bool bGravityRotateSingle;
        private bool bGravityRotateDirect;
        private float gravityAmount;
        /// <summary>
        /// Counts down each update; while above zero the scene shows frame 0 and player contacts
        /// cannot rotate gravity again.
        /// </summary>
        private int gravityCoolDown;

        /// <summary> 
        /// The class constructor.
        /// </summary>
        public cDynamicObject(cGlaElementGameObj pData)
        {
            bLimitX = false;
            bLimitY = false;
            drawDepth = 0;
            // Only the depth is read from the element; all other behaviour stays off until the
            // setup calls.
            drawDepth = pData.getPropInt("Depth");
            bMover = false;
            bMoverContact = false;
            bSpawner = false;
            bSpawnerFrame = false;
            bSpawnerActivate = false;
            bHasDynamicJoint = false;
            bSetupJoint = false;
            animateType = 0;
            animatePauseFrames = 0;
            bDestroyable = false;
            destroyableFrames = 1;
            bPathMover = false;
            bPathMoverActive = true;
            pathMover = null;
            pathMoverType = 0;
            objectType = 0;
            bFollowPlayer = false;
            bMovePlayer = false;
            bActive = true;
            bDead = false;
            bStartSleep = false;
            sleepFrames = 0;
            bEvent = false;
            bEventActivate = false;
            bGravityRotate = false;
            pathMoverJoint = null;
        }

        /// <summary> 
        /// The class destructor.
        /// </summary>
        ~cDynamicObject()
        {
            for (int i = 0; i < spawnedObjects.Count; i++)
            {
                spawnedObjects[i] = null;
            }
            spawnedObjects.Clear();
            spawnedObjects = null;
            scene = null;
            sound = null;
            spawnerObject = null;
            dynamicJoint = null;
            pathMoverJoint = null;
            pathMover = null;
            eventObject = null;
            eventObjectActivate = null;
        }

        public override void initPlay()
        {
		}

        public override void update(float dt)
        {
            // Inactive objects return early. If sleeping, they count down and activate at zero,
            // e.g. setSleepFrames(60) activates on the 60th call. With bMovePlayer set, a call
            // counts only while the player's hole type has the HOLE_MOVE bit.
            if (!bActive)
            {
                if (bStartSleep)
                {
                    if (bMovePlayer)
                    {
                        int player_mask = getGame().getPlayer().getHoleType();
                        if ((player_mask & (int)cPlayer.eControllerHoleType.HOLE_MOVE) != 0)
                        {
                            sleepFrames--;
                        }
                    }
                    else
                    {
                        sleepFrames--;
                    }
                    if (sleepFrames <= 0)
                    {
                        bStartSleep = false;
                        activate();
                    }
                }
                return;
            }
            // Frame 0 marks cooldown and frame 1 marks ready, e.g. 60 calls on frame 0 after a
            // triggered rotation.
            if (bGravityRotate)
            {
                gravityCoolDown--;
                if (gravityCoolDown > 0)
                {
                    scene.setFrame(0);
                }
                else
                {
                    scene.setFrame(1);
                }
            }
            // Replays the idle control-zone animation from frame 0 when the player has the
            // HOLE_BOOST bit and boost state 3.
            if (animateType == (int)eAnimateType.ANIMATE_CONTROL_ZONE)
            {
                if (scene.isAnimating() == false)
                {
                    int player_mask = getGame().getPlayer().getHoleType();
                    if ((player_mask & (int)cPlayer.eControllerHoleType.HOLE_BOOST) != 0)
                    {
                        if (getGame().getPlayer().getControlBoostState() == 3)
                        {
                            scene.setFrame(0);
                            scene.playAnimation(false);
                        }
                    }
                }
            }
            // Animation advances here, before any frame checks below read the current frame.
            scene.updateAnimation();
            switch(objectType)
            {
                case 30:
                    {
                        int currentAnimFrame = scene.getFrame();
                        if (currentAnimFrame == 19)
                        {
                            getGame().sfxSharkBite(getGameObj().getPosition());
                        }
                    } break;
            }
            // Destruction: pickups are spawned once, since clearing destroyableSpawnType stops
            // repeats, and death particles are emitted.
            if (bDestroyable && destroyableFrames <= 0)
            {
                if (destroyableSpawnType > 0)
                {
                    for (int i = 0; i < destroyableSpawnCount; i++)
                    {
                        getGame().addDynamicPickup(getGameObj().getPosition(), destroyableSpawnType);
                    }
                    destroyableSpawnType = 0;
                }
                if (destroyableFrames <= 0)
                {
                    getGame().addObjectDeathParticles(getGameObj().getPosition() * Globals.world2Gfx, objectType, getGameObj().getRigidBodyController().getLinearVelocity());
                }
                // A non-mover trigger path mover is not removed; destruction instead starts it
                // along its path, and the object stays active, so this block runs again on later
                // calls.
                if ((bMover == false) && (bPathMover) && (pathMover != null) && (pathMoverType == (int)ePathType.PATH_TYPE_TRIGGER))
                { 
                    bPathMoverActive = true;
                }
                else
                {
                    // bEvent is cleared first so the linked object is activated only once.
                    if (bEvent)
                    { 
                        bEvent = false;
                        cGameObj obj = getGame().getObject(eventObject);
                        if (obj.getLogicController() is cDynamicObject)
                        {
                            cDynamicObject dynamicObject = obj.getLogicController() as cDynamicObject;
                            dynamicObject.activate();
                        }
                    }
                    getGameObj().getRigidBodyController().getB2Body().SetActive(false);
                    deactivate();
                }
            }
            else if(bDestroyable == true)
            {
                cVec2f pos = getPosition();
                if (pos.y > 128f)
                {
                    destroyableFrames = 0;
                }
            }
            // Random-pause animation: once the one-shot play ends, a pause of Rand(30, 120) or
            // Rand(120, 450) calls is drawn. It counts down while idle, then replays from frame 0.
            // When it reaches zero the next idle period draws a new pause.
            if (animateType == (int)eAnimateType.ANIMATE_PAUSE_RANDOM_SHORT || animateType == (int)eAnimateType.ANIMATE_PAUSE_RANDOM_LONG)
            {
                if (scene.isAnimating() == false && animatePauseFrames == 0)
                {
                    if (animateType == (int)eAnimateType.ANIMATE_PAUSE_RANDOM_SHORT)
                        animatePauseFrames = GardatraMath.Rand(30, 120);
                    else if (animateType == (int)eAnimateType.ANIMATE_PAUSE_RANDOM_LONG)
                        animatePauseFrames = GardatraMath.Rand(120, 450);
                }
                else if(scene.isAnimating() == false)
                {
                    animatePauseFrames--;
                    if (animatePauseFrames <= 0)
                    {
                        scene.setFrame(0);
                        scene.playAnimation(false);
                    }
                }
            }
            // Axis locks are applied before the mover force and path updates below on every call.
            if(bLimitX)
            {
                cVec2f nPos = getGameObj().getPosition();
                getGameObj().setPosition(new cVec2f(startPos.x, nPos.y));
            }
            if (bLimitY)
            {
                cVec2f nPos = getGameObj().getPosition();
                getGameObj().setPosition(new cVec2f(nPos.x, startPos.y));
            }
            // Example with pause 30, initPause 10, length 5: 40 idle calls, then 5 calls applying
            // force, then 30 idle calls, and so on. With bMoverContact the first push still
            // happens, because setupMover preloads moveCount.
            if (bMover)
            {
                if (movePauseCount > 0)
                {
                    movePauseCount--;
                    if (movePauseCount == 0)
                    {
                        if (bMoverContact == false)
                        {
                            moveCount = moveLength;
                            if (objectType == 15)
                            {
                                getGame().sfxWaterCloud(getGameObj().getPosition());
                            }
                        }
                    }
                }
                else if (moveCount > 0)
                {
                    moveCount--;
                    getGameObj().getRigidBodyController().addForceWorld(getGameObj().getPosition(), moveForce);
                    if (moveCount == 0)
                    {
                        movePauseCount = movePauseLength;
                    }
                }
            }
            if (!bMover && bPathMover && pathMover != null)
            {
                // Speed grows in magnitude in whichever direction it runs: 0.01 with inc 0.001
                // becomes 0.011, and -0.01 becomes -0.011. This happens every call, even when
                // pathTime is not advancing.
                if (pathSpeed > 0)
                    pathSpeed += pathSpeedInc;
                else
                    pathSpeed -= pathSpeedInc;
                // Player-gated path: time advances only while HOLE_MOVE is set. The exception is a
                // dynamic mover whose joint does not exist yet, which gets one update so it is
                // placed and its joint is created.
                if(bMovePlayer)
                {
                    int player_mask =  getGame().getPlayer().getHoleType();
                    if((player_mask & (int)cPlayer.eControllerHoleType.HOLE_MOVE) != 0 || 
                        (!bSetupJoint && !bStaticMover))
                    {
                        pathTime += pathSpeed;
                        updateFromPath();
                    }
                }
                else
                {
                    // An untriggered path keeps calling updateFromPath with a frozen time, holding
                    // the object at its current path point.
                    if (bPathMoverActive)
                    {
                        pathTime += pathSpeed;
                    }
                    updateFromPath();
                }
            }
            // Moves toward the player only while the HOLE_TILT bit is set; otherwise movePos
            // equals currPos. Locked axes keep their own coordinate.
            if(bFollowPlayer)
            {
                cVec2f currPos = getGameObj().getPosition();
                cVec2f movePos = currPos;
                int player_mask = getGame().getPlayer().getHoleType();
                if ((player_mask & (int)cPlayer.eControllerHoleType.HOLE_TILT) != 0)
                {
                    if (animateType == (int)eAnimateType.ANIMATE_FOLLOW)
                    {
                        if (scene.isAnimating() == false)
                        {
                            scene.setFrame(0);
                            scene.playAnimation(false);
                        }
                    }
                    if (!bLimitX)
                        movePos.x = getGame().getPlayer().getPosition().x;
                    if (!bLimitY)
                        movePos.y = getGame().getPlayer().getPosition().y;
                }
                cVec2f diffPos = movePos - currPos;
                float distance = diffPos.getLength();
                // Each call moves at most 12 graphics units, converted to world units. A larger
                // gap is closed over several calls, and a smaller one in a single call.
                float maxDistance = 12f * Globals.gfx2World;
                if (distance > maxDistance)
                    distance = maxDistance;
                else if (distance < -maxDistance)
                    distance = -maxDistance;
                cVec2f newOffset = diffPos.normalise();
                newOffset *= distance;
                getGameObj().setPosition(currPos + newOffset );
            }
            if (bSpawner)
            {
                updateSpawner();
            }
            // After the first hit, each call emits a damage particle at a random point in the
            // scene bounds (corners 0 and 2 serve as min and max). The damage level passed is hits
            // taken, e.g. start 3 with 1 left gives 2.
            if (bDestroyable == true && (destroyableFrames < destroyableStartFrames))
            {
                cVec2f minPos = scene.getBounds().getCorner(0);
                cVec2f maxPos = scene.getBounds().getCorner(2);
                cVec2f randPos = new cVec2f(GardatraMath.Randf(minPos.x, maxPos.x), GardatraMath.Randf(minPos.y, maxPos.y));
                getGame().addObjectParticleDamaged(getGameObj().getPosition() * Globals.world2Gfx + randPos, objectType, getGameObj().getRigidBodyController().getLinearVelocity(), destroyableStartFrames - destroyableFrames);
            }
            getGame().addObjectParticleLife(getGameObj().getPosition() * Globals.world2Gfx, objectType, getGameObj().getRigidBodyController().getLinearVelocity());
        }

        /// <summary>
        /// Culls against the view in the object's local frame, then draws the scene translated to
        /// the body position, rotated, and pushed to drawDepth in Z.
        /// </summary>
        public override void draw(cGfx2D gfx)
        {
            if (bActive == false)
                return;
            float rotation = getGameObj().getRotation();
            if (rotation != 0)
            {
                cAABox2f bounds = scene.getBounds();
                cOBox2f obViewBounds = new cOBox2f(getGame().getViewBounds());
                // The view box is moved relative to the object and rotated by minus its rotation.
                // It is re-wrapped as an axis-aligned box, so it can be compared with the scene's
                // local bounds.
                cVec2f pos = obViewBounds.pos - getGameObj().getPosition() * Globals.world2Gfx;
                pos.rotate(-rotation);
                obViewBounds.rotate(-rotation);
                obViewBounds.pos = pos;
                cAABox2f viewBounds = new cAABox2f(obViewBounds);
                if (bounds.overlaps(viewBounds) == false)
                  return;
            }
            else
            {
                cAABox2f bounds = scene.getBounds();
                cAABox2f viewBounds = getGame().getAAViewBounds();
                // Without rotation, shifting the view by minus the object position is enough to
                // compare in local space.
                viewBounds.translate(getGameObj().getPosition() * -Globals.world2Gfx);
                if (bounds.overlaps(viewBounds) == false)
                    return;
            }
            gfx.pushMatrix();
            gfx.pushZ();
            gfx.translateZ(drawDepth);
            gfx.translate(getGameObj().getPosition() * Globals.world2Gfx);
            gfx.rotate(getGameObj().getRotation());
            scene.draw(gfx);
            gfx.popZ();
            gfx.popMatrix();
        }

        /// <summary>
        /// Debug outline: each scene element's box is drawn in the current color, then the whole
        /// scene bounds in red, both in the body's transform.
        /// </summary>
        public override void drawBounds(cGfx2D gfx)
        {
            if (bActive == false)
                return;

            cVec2f pos = getGameObj().getPosition() * Globals.world2Gfx;
            foreach (cGlaControllerElement element in scene.getElements())
            {
                cOBox2f elementBounds = element.getBounds();
                cVec2f[] points = { elementBounds.getCorner(0), elementBounds.getCorner(1), elementBounds.getCorner(2), elementBounds.getCorner(3) };
                // Elements whose four corners are all zero have no bounds and are skipped.
                if(points.Length == 0 || (points[0].isEqual(new cVec2f()) && points[1].isEqual(new cVec2f()) && points[2].isEqual(new cVec2f()) && points[3].isEqual(new cVec2f())))
                {
                    continue;
                }
                gfx.pushMatrix();
                gfx.translate(getGameObj().getPosition() * Globals.world2Gfx);
                gfx.rotate(getGameObj().getRotation());
                gfx.drawLines(points, null, 4, true);
                gfx.popMatrix();
            }
            {
                cAABox2f bounds = scene.getBounds();
                {
                    cVec2f[] boundsPoints = {bounds.getCorner(0), bounds.getCorner(1), bounds.getCorner(2), bounds.getCorner(3)};
                    gfx.pushMatrix();
                    gfx.pushColor();
                    gfx.setColor(Color.Red);
                    gfx.translate(getGameObj().getPosition() * Globals.world2Gfx);
                    gfx.rotate(getGameObj().getRotation());
                    gfx.drawLines(boundsPoints, null, 4, true);
                    gfx.popColor();
                    gfx.popMatrix();
                }
            }
        }

        /// <summary> 
        /// Update the position from the path.
        /// </summary>
        public void updateFromPath()
		{
            // Static bodies are teleported to the path point. Their velocity is set to the
            // displacement of this call, not scaled by time.
            if (bStaticMover)
            {
                cVec2f currPos = getGameObj().getPosition();
                getGameObj().setPosition(pathMover.getPoint(pathTime) * Globals.gfx2World);
                cVec2f delta = getGameObj().getPosition() - currPos;
                getGameObj().getRigidBodyController().setLinearVelocity(delta);
            }
            else
            {
                // Dynamic bodies are snapped to the path point once and a mouse joint is created
                // from the ground body. Later calls only move the joint target, and physics pulls
                // the body along.
                if (bSetupJoint == false)
                {
                    getGameObj().setPosition(pathMover.getPoint(pathTime) * Globals.gfx2World);
                    bSetupJoint = true;

                    Box2D.XNA.MouseJointDef mouseJointDef = new Box2D.XNA.MouseJointDef();
                    mouseJointDef.bodyA = getGame().getPhGroundBody();
                    mouseJointDef.bodyB = getGameObj().getRigidBodyController().getB2Body();
                    mouseJointDef.collideConnected = false;
                    mouseJointDef.dampingRatio = 1f;
                    mouseJointDef.frequencyHz = 15f;
                    mouseJointDef.target = Globals.vec2(pathMover.getPoint(pathTime) * Globals.gfx2World);
                    // Scaling max force by mass caps the pull at 300 units per second squared of
                    // acceleration, whatever the body's mass.
                    mouseJointDef.maxForce = 300f * getGameObj().getRigidBodyController().getB2Body().GetMass();

                    pathMoverJoint = getGame().getPhWorld().CreateJoint(mouseJointDef) as Box2D.XNA.MouseJoint;
                }
                pathMoverJoint.SetTarget(Globals.vec2(pathMover.getPoint(pathTime) * Globals.gfx2World));
            }
			// Path end going forward: looping wraps (1.02 becomes 0.02) and type 1 reverses at 1.
			// RESET jumps back to 0 and teleports the object. Any other type sets pathMover to
			// null, which stops all path updates; a mouse joint keeps its last target.
			if (pathSpeed > 0 && pathTime >= 1.0f)
			{
				if (pathMover.isLooping())
				{
					pathTime -= 1.0f;
				}
				else if (pathMoverType == 1)
				{
					pathSpeed = -pathSpeed;
					pathTime = 1.0f;
				}
                else if (pathMoverType == (int)ePathType.PATH_TYPE_RESET)
				{
					pathTime = 0;
					getGameObj().setPosition(pathMover.getPoint(pathTime) * Globals.gfx2World);
				}
				else
				{
					pathMover = null;
				}
			}
			else if (pathSpeed < 0 && pathTime <= 0.0f)
			{
				if (pathMover.isLooping())
				{
					pathTime += 1.0f;
				}
				else if (pathMoverType == (int)ePathType.PATH_TYPE_BOUNCE)
				{
					pathSpeed = -pathSpeed;
					pathTime = 0;
				}
				else if (pathMoverType == (int)ePathType.PATH_TYPE_RESET)
				{
					pathTime = 1.0f;
					getGameObj().setPosition(pathMover.getPoint(pathTime) * Globals.gfx2World);
				}
				else
				{
					pathMover = null;
				}
			}
		}

        /// <summary>
        /// Spawns the configured element at this object's position, angled by minus the joint angle
        /// from activateSpawnerJoints. The first dead pooled object is reused, otherwise a new one
        /// is created and pooled. Once mode turns the spawner off after its first new object.
        /// </summary>
        public void updateSpawner()
        {
            float jointAngle = 0;
            if (bSpawnerFrame)
            {
                // Frame mode: spawnerGap is used as a scene frame index rather than an interval.
                if (scene.getFrame() == spawnerGap)
                {
                    jointAngle = activateSpawnerJoints();
                    spawnerPauseCount = spawnerGap;
                    bool bSpawned = false;
                    foreach(cGameObj obj in spawnedObjects)
                    {
                        if (obj.isAlive() == false)
                        {
                            bSpawned = true;
                            getGame().resetSpawnedObj(obj, spawnerObject, getGameObj().getPosition() * Globals.world2Gfx, -jointAngle, -jointAngle);
                            break;
                        }
                    }
                    if (bSpawned == false)
                    {
                        cGameObj newObj = getGame().addSpawnedObject(spawnerObject, getGameObj().getPosition() * Globals.world2Gfx, -jointAngle, -jointAngle);
                        if (bSpawnerOnce)
                        {
                            bSpawner = false;
                        }
                        else
                        {
                            newObj.setReusable(true);
                            spawnedObjects.Add(newObj);
                        }
                    }
                    // A nonzero joint angle means a revolute joint was found; a short dust
                    // particle is fired along (0, -26) rotated by minus that angle.
                    if (jointAngle != 0)
                    {
                        // Particles..
                        cParticle2D part = getGame().gameParticles.addParticle();
                        if (part != null)
                        {
                            cVec2f vel = new cVec2f(0, -26);
                            vel.rotate(-jointAngle);
                            part.setVelocity(vel, 0.05f);
                            part.setSprite(getGame().particleIndiciesDust.rand_element());
                            part.setPosition(getGameObj().getPosition() * Globals.world2Gfx);
                            part.setLifeDuration(10);
                            part.setSize(0, 5);
                            // 6.2831855 is a full turn in radians, so the start rotation is random
                            // over the whole circle.
                            part.setRotationAndSpeed(GardatraMath.Randf(6.2831855f), GardatraMath.Randf(0.02f));
                            part.setDepth(3600);
                            part.finalise(0x100);
                        }
                    }
                }
            }
            else
            {
                // Timer mode: with bSpawnerPlayerBelow set, the countdown advances only while the
                // player is within 20 graphics units horizontally. Example: gap 90 and initGap 30
                // spawn after 120 counted calls, then every 90.
                if (bSpawnerPlayerBelow)
                {
                    float playerX = getGame().getPlayer().getPosition().x;
                    float objectX = getGameObj().getPosition().x;
                    float diff = objectX - playerX;
                    float rel = 20f * Globals.gfx2World;
                    if (diff > -rel && diff < rel)
                    {
                        spawnerPauseCount--;
                    }
                }
                else
                {
                    spawnerPauseCount--;
                }
                if (spawnerPauseCount == 0)
                {
                    jointAngle = activateSpawnerJoints();
                    spawnerPauseCount = spawnerGap;
                    bool bSpawned = false;
                    foreach (cGameObj obj in spawnedObjects)
                    {
                        if (obj.isAlive() == false)
                        {
                            bSpawned = true;
                            getGame().resetSpawnedObj(obj, spawnerObject, getGameObj().getPosition() * Globals.world2Gfx, -jointAngle, -jointAngle);
                            break;
                        }
                    }
                    if (bSpawned == false)
                    {
                        cGameObj newObj = getGame().addSpawnedObject(spawnerObject, getGameObj().getPosition() * Globals.world2Gfx, -jointAngle, -jointAngle);
                        if (bSpawnerOnce)
                        {
                            bSpawner = false; return;
                        }
                        newObj.setReusable(true);
                        spawnedObjects.Add(newObj);
                    }
                }
            }
        }

        /// <summary>
        /// Walks the body's joint list. For each active revolute joint it sends a force-1.1,
        /// non-player, non-killer contact to the dynamic objects on both ends, which includes this
        /// object itself. Returns the angle of the last such joint visited, or 0 if none.
        /// </summary>
        public float activateSpawnerJoints()
        {
            float jointAngle = 0;
            Box2D.XNA.JointEdge joints = getGameObj().getRigidBodyController().getB2Body().GetJointList();
            if (joints != null)
            {
                while (joints != null)
                {
                    if (joints.Joint.IsActive() && joints.Joint.JointType == Box2D.XNA.JointType.Revolute)
                    {
                        Box2D.XNA.RevoluteJoint rJoint = joints.Joint as Box2D.XNA.RevoluteJoint;
                        jointAngle = rJoint.GetJointAngle();
                        cRigidBodyController controllerA = rJoint.GetBodyA().GetUserData() as cRigidBodyController;
                        cRigidBodyController controllerB = rJoint.GetBodyB().GetUserData() as cRigidBodyController;
                        if (controllerA.getGameObj().getLogicController() is cDynamicObject)
                        {
                            cDynamicObject dynamicObject = controllerA.getGameObj().getLogicController() as cDynamicObject;
                            dynamicObject.contactMade(new cVec2f(0, 0), 1.1f, false, false);
                        }
                        if (controllerB.getGameObj().getLogicController() is cDynamicObject)
                        {
                            cDynamicObject dynamicObject = controllerB.getGameObj().getLogicController() as cDynamicObject;
                            dynamicObject.contactMade(new cVec2f(0, 0), 1.1f, false, false);
                        }
                    }
                    joints = joints.Next;
                }
            }
            return jointAngle;
        }

        public void updateMover()
        {
        }

        /// <summary> 
        /// Set the animate type.
        /// </summary>
        public void setAnimateType(int type, float force)
        {
            // Must be set before setScene, which picks its initial playback from animateType.
            animateType = type;
            animateForce = force;
        }

        /// <summary> 
        /// Set the scene.
        /// </summary>
        public void setScene(cGlaScene s)
        {
            // ANIMATE_DEFAULT starts playback with true, and the random-pause types with false.
            // Other types stay unplayed until a contact, follow, or zone check starts them.
            scene = new cGlaControllerScene(null, s);
            if (animateType == (int)eAnimateType.ANIMATE_DEFAULT)
                scene.playAnimation(true);
            else if (animateType == (int)eAnimateType.ANIMATE_PAUSE_RANDOM_SHORT || animateType == (int)eAnimateType.ANIMATE_PAUSE_RANDOM_LONG)
                scene.playAnimation(false);
        }

        /// <summary> 
        /// Set the sound.
        /// </summary>
        public void setSound(cSound s)
        {
            sound = s;
        }

        /// <summary> 
        /// Set this object to be a mover.
        /// </summary>
        public void setupMover(cVec2f force, int length, int pause, int initPause, bool contact)
        {
            bMover = true;
            moveForce = force;
            moveLength = length;
            movePauseLength = pause;
            bMoverContact = contact;
            moveCount = length;
            // The first pause is pause plus initPause; later pauses use pause alone.
            movePauseCount = pause + initPause;
        }

        /// <summary> 
        /// Set this object to be a spawner.
        /// </summary>
        public void setupSpawner(int gap, cGlaElementGameObj go, bool spawnFrame, int initGap, bool playerBelow, bool spawnOnce, bool spawnActivate)
        {
            bSpawner = true;
            bSpawnerFrame = spawnFrame;
            spawnerGap = gap;
            spawnerObject = go;
            // The first countdown is gap plus initGap; later ones reload from spawnerGap.
            spawnerPauseCount = gap + initGap;
            bSpawnerPlayerBelow = playerBelow;
            bSpawnerOnce = spawnOnce;
            bSpawnerActivate = spawnActivate;
        }

        /// <summary> 
        /// Set this object to be a destroyable.
        /// </summary>
        public void setupDestroyable(float force, int type, int frames, bool player, int spawnCount, int spawnType, bool bKiller)
        {
            bDestroyable = true;
            destroyableForce = force;
            destroyableFrames = frames;
            destroyableStartFrames = frames;
            objectType = type;
            bDestroyablePlayer = player;
            destroyableSpawnCount = spawnCount;
            destroyableSpawnType = spawnType;
            // The bKiller parameter sets the killer-only hit rule, not the bKiller field.
            bDestroyableKillerOnly = bKiller;
        }

        public void setupPathMover(float speed, cGlaElementPath path, int type, float pathPos, float speedinc)
        {
            bPathMover = true;
            pathMoverSpeed = speed;
            pathMover = path;
            pathMoverType = type;
            if (pathMoverType == (int)ePathType.PATH_TYPE_TRIGGER)
            {
                // A trigger path stays still until destruction sets bPathMoverActive in update.
                bPathMoverActive = false;
            }
            if(pathMover != null)
            {
                // Converts speed to path fraction per call: speed 2 on a path of length 100 gives
                // 2 / 100 * 0.5 = 0.01, so 100 calls per pass. Without a path, pathSpeed and
                // pathSpeedInc keep their previous values.
                pathSpeed = speed / pathMover.getLength() * 0.5f;
                pathSpeedInc = speedinc / pathMover.getLength() * 0.5f;
                bOnLoopingPath = pathMover.isLooping();
            }
            // Static bodies follow the path by teleporting; others use a mouse joint (see
            // updateFromPath).
            if(getGameObj().getRigidBodyController().getB2Body().GetType() == Box2D.XNA.BodyType.Static)
            {
                bStaticMover = true;
            }
            else
            {
                bStaticMover = false;
            }
            pathTime = pathPos;
            bMoveOnce = false;
        }

        /// <summary> 
        /// Set this object to rotate gravity.
        /// </summary>
        public void setupGravityRotate(float amount, bool bSingle, bool bDirect)
        {
            bGravityRotate = true;
            bGravityRotateSingle = bSingle;
            bGravityRotateDirect = bDirect;
            gravityAmount = amount;
            // Zero cooldown lets the first qualifying player contact rotate gravity.
            gravityCoolDown = 0;
        }

        public void setObjectType(int type)
        {
            objectType = type;
        }

        public int getObjectType()
        {
            return objectType;
        }

        public void setupEvent(string objectName)
        {
            bEvent = true;
            eventObject = objectName;
        }

        public void setupEventActivate(string objectName)
        {
            bEventActivate = true;
            eventObjectActivate = objectName;
        }

        /// <summary>
        /// The countdown only runs in update while bActive is false, so it matters only for an
        /// object that is also deactivated.
        /// </summary>
        public void setSleepFrames(int sleep)
        {
            sleepFrames = sleep;
            if (sleepFrames > 0)
            {
                bStartSleep = true;
            }
            else
            {
                bStartSleep = false;
            }
        }

        public void activate()
        {
            // Waking: the body is enabled and the linked object is activated. That object's own
            // activate runs its else branch if it is already active, so a chain does not recurse.
            if (!bActive)
            {
                bActive = true;
                getGameObj().getRigidBodyController().getB2Body().SetActive(true);
                if (bEventActivate)
                {
                    cGameObj obj = getGame().getObject(eventObjectActivate);
                    if (obj.getLogicController() is cDynamicObject)
                    {
                        cDynamicObject dynamicObject = obj.getLogicController() as cDynamicObject;
                        dynamicObject.activate();
                    }
                }
            }
            else
            {
                // Activating an active object acts as a trigger. Destroyables are destroyed next
                // update, gravity rotators start a cooldown (32767 calls if single, else 60), and
                // activated spawners are enabled with their scene rewound to frame 0. The first
                // matching case wins.
                if (bDestroyable)
                {
                    destroyableFrames = 0;
                }
                else if (bGravityRotate)
                {
                    if (bGravityRotateSingle)
                    {
                        gravityCoolDown = 32767;
                    }
                    else
                    {
                        gravityCoolDown = 60;
                    }
                }
                else if (bSpawnerActivate)
                {
                    bSpawner = true;
                    scene.setFrame(0);
                }
            }
        }

        public void deactivate()
        {
            if (bActive)
            {
                bActive = false;
                getGameObj().getRigidBodyController().getB2Body().SetActive(false);
            }
        }

        public void setupDynamicJoint(cJoint dJoint, int type, float value)
        {
            bHasDynamicJoint = true;
            dynamicJoint = dJoint;
            dynamicJointType = type;
            dynamicJointValue = value;
        }

        public void contactMade(cVec2f contactPoint, float force, bool bPlayer, bool bKiller)
        {
            // Gravity rotators handle only player contacts after the cooldown and then return,
            // skipping every other contact effect, including particles.
            if (bGravityRotate == true)
            {
                if (bPlayer && gravityCoolDown <= 0)
                {
                    if (bEventActivate)
                    {
                        cGameObj obj = getGame().getObject(eventObjectActivate);
                        if (obj.getLogicController() is cDynamicObject)
                        {
                            cDynamicObject dynamicObject = obj.getLogicController() as cDynamicObject;
                            dynamicObject.activate();
                        }
                    }
                    getGame().rotateGravity(gravityAmount, bGravityRotateDirect);
                    if (bGravityRotateSingle)
                    {
                        gravityCoolDown = 32767;
                    }
                    else
                    {
                        gravityCoolDown = 60;
                    }
                }
                return;
            }
            if (bHasDynamicJoint && bPlayer == false && dynamicJointType == 1)
            {
                Box2D.XNA.RevoluteJoint revoluteJoint = dynamicJoint.getJoint() as Box2D.XNA.RevoluteJoint;
                revoluteJoint.SetMotorSpeed(dynamicJointValue);
            }
            // The frame is stamped before the filters, so only the first contact of a game frame
            // is considered. A hit counts when the player or non-player side matches, the
            // killer-only rule passes, and force is at least destroyableForce.
            if (bDestroyable && destroyableFrame != getGame().frameCount)
            {
                destroyableFrame = (int)getGame().frameCount;
                if ((bPlayer && bDestroyablePlayer) ||
                    (!bPlayer && !bDestroyablePlayer))
                {
                    if ((bDestroyableKillerOnly && bKiller != false) || 
                        (!bDestroyableKillerOnly))
                    {
                        if (force >= destroyableForce)
                        {
                            destroyableFrames--;
                            getGame().addObjectParticleDeath(getGameObj().getPosition() * Globals.world2Gfx, objectType, getGameObj().getRigidBodyController().getLinearVelocity());
                            if (animateType == (int)eAnimateType.ANIMATE_DESTROYED)
                            {
                                // Shows damage by frame: with 4 frames and 3 hits, 2 left shows
                                // frame 1 and 0 left shows frame 3.
                                scene.setFrame(scene.getSrcScene().getNumFrames() - destroyableFrames - 1);
                            }
                        }
                    }
                }
            }
            // Restarts a contact mover only when it is idle, i.e. the pause has finished and no
            // push is running.
            if (bMover == true && bMoverContact == true && movePauseCount == 0 && moveCount <= 0)
            {
                moveCount = moveLength;
            }
            // ANIMATE_CONTACT replays on any contact with force above animateForce, and
            // ANIMATE_CONTACT_OBJECT only on non-player contacts. With bSpawnerActivate, both play
            // only once the spawner has been enabled.
            if (animateType != (int)eAnimateType.ANIMATE_DESTROYED)
            {
                if (bSpawnerActivate)
                {
                    if (bSpawner)
                    {
                        if (animateType == (int)eAnimateType.ANIMATE_CONTACT)
                        {
                            if (force > animateForce)
                            {
                                if (scene.isAnimating() == false)
                                {
                                    scene.setFrame(0);
                                    scene.playAnimation(false);
                                }
                            }
                        }
                        else if (animateType == (int)eAnimateType.ANIMATE_CONTACT_OBJECT)
                        {
                            if (bPlayer == false)
                            {
                                if (force > animateForce)
                                {
                                    if (scene.isAnimating() == false)
                                    {
                                        scene.setFrame(0);
                                        scene.playAnimation(false);
                                    }
                                }
                            }

                        }
                    }
                }
                else if (animateType == (int)eAnimateType.ANIMATE_CONTACT)
                {
                    if (force > animateForce)
                    {
                        if (scene.isAnimating() == false)
                        {
                            scene.setFrame(0);
                            scene.playAnimation(false);
                        }
                    }
                }
                else if (animateType == (int)eAnimateType.ANIMATE_CONTACT_OBJECT)
                {
                    if (bPlayer == false)
                    {
                        if (force > animateForce)
                        {
                            if (scene.isAnimating() == false)
                            {
                                scene.setFrame(0);
                                scene.playAnimation(false);
                            }
                        }
                    }

                }
            }
            // Collision particles are emitted for every contact that reaches here, whether or not
            // it counted as a hit.
            getGame().addObjectParticleCollide(contactPoint*Globals.world2Gfx, objectType, getGameObj().getRigidBodyController().getLinearVelocity(), force);
        }

        /// <summary> 
        /// Set this object to be a killer.
        /// </summary>
        public void setKiller(bool kill)
        {
            bKiller = kill;
        }

        /// <summary> 
        /// Check whether object is a killer.
        /// </summary>
        public bool isKiller()
        {
            return bKiller;
        }

        /// <summary> 
        /// Set whether this object moves the player.
        /// </summary>
        public void setPlayerMove(bool move)
        {
            bPlayerMove = move;
        }

        /// <summary> 
        /// Check whether this object moves the player.
        /// </summary>
        public bool isPlayerMove()
        {
            return bPlayerMove;
        }

        /// <summary> 
        /// Set whether this object applies force to the player.
        /// </summary>
        public void setPlayerForce(bool force)
        {
            bPlayerForce = force;
        }

        /// <summary> 
        /// Check whether this object applies force to the player.
        /// </summary>
        public bool isPlayerForce()
        {
            return bPlayerForce;
        }

        /// <summary>
        /// Enables the follow behaviour in update, gated on the player's HOLE_TILT bit.
        /// </summary>
        public void setPlayerFollowZone(bool follow)
        {
            bFollowPlayer = follow;
        }

        /// <summary>
        /// Gates path movement and sleep countdown on the player's HOLE_MOVE bit.
        /// </summary>
        public void setPlayerMoveZone(bool move)
        {
            bMovePlayer = move;
        }
    }
}
