/*
 * Drives a spawned game object each frame. It counts life down and, on expiry, may drop a pickup,
 * activate a named dynamic object, emit death particles and delete the object; it then applies
 * axis locks, a one-shot timed push and particle trails. killObject and contactMade run a dying
 * sequence that zeroes life after enough dying frames. setScene must come before update or draw,
 * which use scene with no null check.
 */
using System;
namespace Gardatra
{
    class cSpawnedObject : cLogicController
    {
        private cGlaControllerScene scene;
        private cSound sound;

        private int soundType;
        private bool bMover;
        private cVec2f moveForce;
        private int moveLength;
        private int movePauseLength;
        private int moveCount;
        private int movePauseCount;
        private bool bKiller;
        private int drawDepth;
        private bool bDieOnContact;
        private int dieFrames;
        private int objectType;
        private bool bRotToDir;
        private bool bEvent;
        public cVec2f startPos;
        private String eventObject;
        public bool bLimitX;
        public bool bLimitY;
        private bool bDying;
        private bool bDead;
        private int dyingFrames;
        /// <summary>
        /// Not set in the constructor, so it starts at 0; the creator must give it a positive
        /// value, or the first update ends the object.
        /// </summary>
        public int life;
        public bool bSpawnSugar;

        public cSpawnedObject(cGlaElementGameObj pData)
        {
            bLimitX = false;
            bLimitY = false;
            drawDepth = 0;
            drawDepth = pData.getPropInt("Depth");

            bDying = false;
            bDead = false;
            dyingFrames = 0;
            bRotToDir = false;
		    bSpawnSugar = false;

		    bMover = false;
		    moveForce = new cVec2f(0,0);
        }
        ~cSpawnedObject()
        {
            scene = null;
            sound = null;
            eventObject = null;
        }
        //! Initialise the controller for all normal operation.
        public override void initPlay()
        {
        }

        //! Update the rigid body, update the GameObject this controller is attached to.
        public override void update(float dt)
        {
            if (!getGameObj().isAlive())
                return;

            scene.update();
            scene.updateAnimation();

            life -= 1;
            // Removal runs once life is used up or dyingFrames has grown past dieFrames;
            // deleteThis does not leave update, so the rest of this frame still runs.
            if (life <= 0 || dyingFrames > dieFrames)
            {
                // These flags are cleared when used, so the pickup and the event fire only once.
                if (bSpawnSugar)
                {
                    bSpawnSugar = false;
                    getGame().addDynamicPickup(getGameObj().getPosition(), 1);
                }
                if (bEvent)
                {
                    bEvent = false;

                    //trigger other object

                    cGameObj event_object = getGame().getObject(eventObject);
                    // Only an object whose logic controller is a cDynamicObject is activated; any
                    // other is left alone.
                    if (event_object.getLogicController() is cDynamicObject)
					{
						cDynamicObject dobj = (cDynamicObject)event_object.getLogicController();
						dobj.activate();
					}

                }

                // Skipped when killObject has already emitted the death burst, so the burst
                // appears once.
                if (!bDead)
                    getGame().addObjectDeathParticles(getGameObj().getPosition() * Globals.world2Gfx, objectType, getGameObj().getRigidBodyController().getLinearVelocity());
                getGameObj().deleteThis();
            }										  

            // Pins x, and y below, to startPos every frame, undoing physics motion along that
            // axis.
            if (bLimitX)
            {
                cVec2f pos = getGameObj().getPosition();
                getGameObj().setPosition(new cVec2f(startPos.x, pos.y));
            }
            if (bLimitY)
            {
                cVec2f pos = getGameObj().getPosition();
                getGameObj().setPosition(new cVec2f(pos.x, startPos.y));
            }
            if (bMover)
            {
                // The pause counts down first and reloads moveCount at 0, then force is added each
                // frame until moveCount reaches 0 and the mover stops. With length 3, pause 2 and
                // initPause 1, frames 1 to 3 wait and frames 4 to 6 push.
                if (movePauseCount > 0)
                {
                    movePauseCount--;
                    if (movePauseCount == 0)
                    {
                        moveCount = moveLength;
                    }
                }
                else
                {
                    if (moveCount > 0)
                    {
                        moveCount--;
                        getGameObj().getRigidBodyController().addForceWorld(getGameObj().getPosition(), moveForce);
                        if (moveCount == 0)
                        {
                            bMover = false;
                        }
                    }
                }
            }

            getGame().addObjectParticleLife(getGameObj().getPosition() * Globals.world2Gfx, objectType, getGameObj().getRigidBodyController().getLinearVelocity());
        }

        //! Draw the glaObj in an appropriate way.
        public override void draw(cGfx2D gfx)
        {
            if (!getGameObj().isAlive())
                return;

            // With a rotation, the view's oriented box is moved into the object's frame and
            // wrapped in an axis-aligned box; without one, the view bounds are only shifted.
            // Either way, the object is skipped if the scene bounds miss the view.
            float angle = getGameObj().getRotation();
            if (angle != 0.0f)
            {
                cAABox2f box1 = scene.getBounds();
                cOBox2f box2 = new cOBox2f(getGame().getViewBounds());
                cVec2f pos = box2.pos - getGameObj().getPosition() * Globals.world2Gfx;
                pos.rotate(-getGameObj().getRotation());
                box2.rotate(-getGameObj().getRotation());
                box2.pos = pos;
                cAABox2f box = new cAABox2f(box2);
                if (!box1.overlaps(box))
                    return;
            }
            else
            {
                cAABox2f box1 = scene.getBounds();
                cAABox2f bounds = getGame().getAAViewBounds();
                bounds.translate(getGameObj().getPosition() * -Globals.world2Gfx);
                if (!box1.overlaps(bounds))
                    return;
            }
            // The matrix and Z pushes pair with the pops below, so this object's translation,
            // rotation and depth do not carry into later draws.
            gfx.pushMatrix();
            gfx.translate(getGameObj().getPosition() * Globals.world2Gfx);
            if (bRotToDir)
            {
                float angle2 = getGameObj().getRigidBodyController().getLinearVelocity().getAngle();
                gfx.rotate(angle2);
            }
            else
            {
                gfx.rotate(getGameObj().getRotation());
            }
            gfx.pushZ();
            gfx.translateZ(drawDepth);
            scene.draw(gfx);
            gfx.popZ();

            gfx.popMatrix();
        }
        //! set the scene used for the object
        public void setScene(cGlaScene s)
        {
            scene = new cGlaControllerScene(null, s);
            scene.playAnimation(true);
        }
        public void setSound(cSound s) { sound = s; }
        public void setupMover(cVec2f force, int length, int pause, int initPause)
        {
	        bMover = true;

	        moveForce = force;
	        moveLength = length;
	        movePauseLength = pause;
	        moveCount = length;
	        // The first pause lasts pause+initPause frames; moveCount is loaded here and reloaded
	        // when the pause ends.
	        movePauseCount = pause+initPause;
        }
        public void setupEvent(String objectName)
        {
            bEvent = true;
            eventObject = objectName;
        }
        /// <summary>
        /// The first call starts dying with a grace life of 200. Each call adds a dying frame and
        /// particles, and when dyingFrames reaches dieFrames the object is marked dead, life
        /// becomes 0 and dyingFrames resets. With dieFrames 3 this happens on the third call, and
        /// the next update removes the object.
        /// </summary>
        public void killObject()
        {
            if (!getGameObj().isAlive())
                return;

            if  (!bDying) {
		        bDying = true;
		        life = 200;
	        }
	        dyingFrames++;
	        getGame().addObjectParticleDeath(getGameObj().getPosition() * Globals.world2Gfx, objectType, getGameObj().getRigidBodyController().getLinearVelocity());

	        if (!bDead && dyingFrames >= dieFrames) {
		        bDead = true;
		        life = 0;
		        dyingFrames = 0;
		        getGame().addObjectDeathParticles(getGameObj().getPosition() * Globals.world2Gfx, objectType, getGameObj().getRigidBodyController().getLinearVelocity());
	        }
        }
        public void setKiller(bool kill) { bKiller = kill;}
        public bool isKiller() { return bKiller; }
        public void setDieOnContact(bool die) { bDieOnContact = die;}
        public bool dieOnContact() { return bDieOnContact; }

        /// <summary>
        /// A dieOnContact object starts or advances dying on each contact; collision particles are
        /// emitted either way.
        /// </summary>
        public void contactMade(cVec2f contactPoint, float force)
        {
		    if (dieOnContact())
            {
			    killObject();
		    }
		    getGame().addObjectParticleCollide(contactPoint * Globals.world2Gfx, objectType, getGameObj().getRigidBodyController().getLinearVelocity(), force);
        }
        public void setObjectType(int type) {
		    objectType = type;
	    }
        public void setDeathFrames(int frames)
        {
		    dieFrames = frames;
		    dyingFrames = 0;
		    bDead = false;
        }
        public void setRotToDir(bool rot) { bRotToDir = rot;}
    }
}
