/*
 * Forms a game-world object that may own rigid-body, input and logic controllers and a tree of
 * attached child objects. Each update pulls the transform from the physics body, runs the logic
 * controller, and updates children. It then merges attachments queued through addAttachment, so
 * the children list is not changed while it is being enumerated. Deletion only flags the object
 * and deactivates its body, while reusable objects never report shouldDelete. Controller setters
 * detach the old controller's owner before installing the new one.
 */
namespace Gardatra
{
    using System.Collections.Generic;
    using System.Linq;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Graphics;
    using Microsoft.Xna.Framework.Input.Touch;

    class cGameObj : cGardatraObj
    {
        // the spawned objects' types, as the level data names them
        public const int TYPE_WOOD_CRATE_SPAWN = 0;
        public const int TYPE_WOOD_BARREL_EXPLOSIVE_SPAWN = 1;
        public const int TYPE_WOOD_PLANK_SPAWN = 2;
        public const int TYPE_ROCK_CRATE_SPAWN = 3;
        public const int TYPE_ROCK_BARREL_EXPLOSIVE_SPAWN = 4;
        public const int TYPE_ROCK_DYNAMITE_SPAWN = 5;
        public const int TYPE_WATER_CLOUD_PARTICLE_SPAWN = 6;
        public const int TYPE_ICE_LOG_SPAWN = 7;
        public const int TYPE_WOOD_ROPE_SPAWN = 8;
        public const int TYPE_WOOD_BEANBAG_SPAWN = 9;
        public const int TYPE_LAVA_CRATE_SPAWN = 10;
        public const int TYPE_LAVA_BARREL_SPAWN = 11;
        public const int TYPE_SPACE_CIRCLE_SPAWN = 12;
        public const int TYPE_SPACE_SQUARE_SPAWN = 13;
        public const int TYPE_SPACE_TRIANGLE_SPAWN = 14;
        public const int TYPE_SPACE_HEXAGON_SPAWN = 15;
        public const int TYPE_FIRE_SPAWN = 16;
        public const int TYPE_HEARTS_PARTICLE_SPAWN = 17;
        public const int TYPE_WOOD_SAW_SPAWN = 18;
        public const int TYPE_METAL_SAW_SPAWN = 19;

        /// <summary>
        /// Game that supplies the physics time step and world to this object and its controllers.
        /// </summary>
        protected cGame pGame;
        /// <summary>
        /// Parent object; world position and rotation are composed from it.
        /// </summary>
        protected cGameObj pAttached;
        protected List<cGameObj> attachments = new List<cGameObj>();
        /// <summary>
        /// Children queued by addAttachment, moved into attachments at the end of this object's
        /// next update.
        /// </summary>
        protected List<cGameObj> toAdd = new List<cGameObj>();
        protected int groupID;
        protected int team;
        protected cAABox2f visualBoundsAA = new cAABox2f();
        protected cAABox2f collisionBoundsAA = new cAABox2f();
        protected cVec2f position = new cVec2f();
        protected float rotation;
        /// <summary>
        /// Deletion flag; while set, update, draw and drawBounds return at once and isAlive is
        /// false.
        /// </summary>
        private bool bDelete;
        protected bool bActive;
        protected bool bMoving;

        cInputController pInputController;
        cLogicController pLogicController;
        cRigidBodyController pRigidBodyController;

        /// <summary>
        /// When set, deleteThis keeps the attachments and shouldDelete stays false, so the object
        /// can be reused after deletion.
        /// </summary>
        protected bool bReusable;

        public cGameObj(cGame _pGame)
        {
            construct(_pGame, null);
        }

        public cGameObj(cGame _pGame, cGameObj pParent)
        {
            construct(_pGame, pParent);
        }

        ~cGameObj()
        {
            pGame = null;
            if (attachments != null)
            {
                for (int i = 0; i < attachments.Count(); i++)
                {
                    attachments[i] = null;
                }
                attachments.Clear();
                attachments = null;
            }
            if (toAdd != null)
            {
                for (int i = 0; i < toAdd.Count(); i++)
                {
                    toAdd[i] = null;
                }
                toAdd.Clear();
                toAdd = null;
            }
            visualBoundsAA = null;
            collisionBoundsAA = null;
            pAttached = null;
            pInputController = null;
            pLogicController = null;
            pRigidBodyController = null;
        }

        /// <summary>
        /// Shared body of both constructors. Unlike addAttachment, a parent given here gets this
        /// object in its attachments list at once, without waiting for an update.
        /// </summary>
        public void construct(cGame _pGame, cGameObj pParent)
        {
            team = 0;
            groupID = 0;
            rotation = 0.0f;
            pGame = _pGame;
            bDelete = false;
            pAttached = pParent;
            if (pAttached != null)
            {
                pAttached.attachments.Add(this);
            }
        }

        /// <summary>
        /// Releases all three controllers by clearing their owner. For the rigid-body controller
        /// this unregisters it from the game and destroys its physics body. Then the object unhooks
        /// from its parent.
        /// </summary>
        public void flush()
        {
            if (pRigidBodyController != null)
            {
                pRigidBodyController.setOwner(null);
                pRigidBodyController = null;
            }
            if (pInputController != null)
            {
                pInputController.setOwner(null);
                pInputController = null;
            }
            if (pLogicController != null)
            {
                pLogicController.setOwner(null);
                pLogicController = null;
            }
            if (pAttached != null)
            {
                pAttached.removeAttachment(this);
            }
        }

        /// <summary>
        /// Marks the object deleted and deactivates its physics body so it stops simulating.
        /// Non-reusable objects also delete their attachments, recursively through each child's
        /// deleteThis.
        /// </summary>
        public void deleteThis()
        {
            if (!bReusable)
                deleteAttachments();
            if (getRigidBodyController() != null)
                getRigidBodyController().getB2Body().SetActive(false);
            bDelete = true;
        }

        public bool shouldDelete()
        {
            return bDelete && !bReusable;  //  hack
        }

        /// <summary>
        /// Objects still waiting in toAdd are not deleted here and join attachments on the next
        /// update.
        /// </summary>
        public void deleteAttachments()
        {
            foreach (cGameObj o in attachments)
            {
                o.deleteThis();
                o.pAttached = null;
            }
            attachments.Clear();
        }

        public int attachmentSize()
        { return attachments.Count; }

        /// <summary>
        /// The parent link is set now, but the child is only updated and drawn once this object's
        /// next update merges toAdd.
        /// </summary>
        public void addAttachment(cGameObj p)
        {
            p.pAttached = this;
            toAdd.Add(p);
        }

        public void removeAttachment(cGameObj p)
        {
            attachments.Remove(p);
            p.pAttached = null;
        }

        public int getGroupID()
        { return groupID; }

        public int getTeam()
        { return team; }

        public bool getActive()
        { return bActive; }

        public void setActive(bool b)
        { bActive = b; }

        public bool getMoving()
        { return bMoving; }

        public void setMoving(bool b)
        { bMoving = b; }

        public cAABox2f getVisualBoundsAA()
        { return visualBoundsAA; }

        public cAABox2f getCollisionBoundsAA()
        { return collisionBoundsAA; }

        /// <summary>
        /// Skips work when the position is unchanged; otherwise also moves the physics body so the
        /// next physics pull does not snap the object back.
        /// </summary>
        public void setPosition(cVec2f p)
        {
            if (!position.isEqual(p))
            {
                position = p;
                if (pRigidBodyController != null)
                {
                    pRigidBodyController.setPosition(position);
                }
            }
        }

        public void setRotation(float r)
        {
            rotation = r;
            if (pRigidBodyController != null)
            {
                pRigidBodyController.setRotation(rotation);
            }
        }

        public virtual cVec2f getPosition()
        { return position; }

        public float getRotation()
        { return rotation; }

        public void setReusable(bool reuseable)
        { bReusable = reuseable; }

        /// <summary>
        /// Rotates the local offset by this object's rotation, then adds its position; toLocal
        /// undoes the two steps in reverse order.
        /// </summary>
        public cVec2f toWorld(cVec2f relPos)
        {
            cVec2f v = new cVec2f(relPos);
            if (rotation != 0.0f)
                v.rotate(rotation);
            v += position;
            return v;
        }

        public cVec2f toLocal(cVec2f worldPos)
        {
            cVec2f temp = new cVec2f(worldPos - position);
            if (rotation != 0.0f)
                temp.rotate(-rotation);
            return temp;
        }

        public cGame getGame()
        {
            return pGame;
        }

        /// <summary>
        /// Composes only with the parent's own position and rotation, not the parent's world
        /// transform, so one level of attachment is applied.
        /// </summary>
        public cVec2f getWorldPosition()
        {
            if (pAttached != null)
            {
                return pAttached.toWorld(position);
            }
            else
            {
                return position;
            }
        }

        public float getWorldRotation()
        {
            if (pAttached != null)
                return pAttached.rotation + rotation;
            else
                return rotation;

        }

        /// <summary>
        /// The physics controller runs before the logic controller, so the logic sees the position
        /// and rotation copied from the body in this step.
        /// </summary>
        public virtual void update()
        {
            if (bDelete)
                return;

            cRigidBodyController pRBC = getRigidBodyController();
            if (pRBC != null)
            {
                float dt = pGame.getPhTimeStep();
                pRBC.update(dt);
            }

            cLogicController pLC = getLogicController();
            if (pLC != null)
            {
                float dt = pGame.getPhTimeStep();
                pLC.update(dt);
            }

            foreach (cGameObj o in attachments)
            {
                o.update();
            }

            // Children queued during this update, including by children's updates, are merged only
            // after the loop, so they first run next update.
            foreach (cGameObj o in toAdd)
            {
                attachments.Add(o);
            }
            toAdd.Clear();

        }

        /// <summary>
        /// Only the logic controller draws; children are drawn after their parent.
        /// </summary>
        public virtual void draw(cGfx2D gfx)
        {
            if (bDelete)
                return;

            cLogicController pLC = getLogicController();
            if (pLC != null)
            {
                pLC.draw(gfx);
            }

            foreach (cGameObj o in attachments)
            {
                o.draw(gfx);
            }

        }

        public virtual void drawBounds(cGfx2D gfx)
        {
            if (bDelete)
                return;

            cLogicController pLC = getLogicController();
            if (pLC != null)
            {
                pLC.drawBounds(gfx);
            }

            foreach (cGameObj o in attachments)
            {
                o.drawBounds(gfx);
            }

        }

        public virtual bool isPointTouching(cVec2f wpos)
        {
            return false;
        }

        public virtual bool isLineTouching(cVec2f start, cVec2f end, out cVec2f outv)
        {
            outv = new cVec2f();
            return false;
        }

        public virtual bool isAlive()
        { return !bDelete; }

        public virtual float getHealth()
        { return 0; }

        public virtual bool hasAirGuns()
        { return false; }

        public virtual void receiveMessage(cEventMessage eventMessage) { }

        public virtual void applyDamage(float damage, cVec2f hitPos) { }


        //  hack
        public void setDelete(bool d) { bDelete = false; }

        /// <summary>
        /// Called by the rigid-body controller; writes the fields directly rather than through
        /// setPosition, so the value is not pushed back into the body.
        /// </summary>
        public void setTransformFromPhysic(cVec2f pos, float r)
        {
            position = pos;
            rotation = r;
        }

        public cRigidBodyController getRigidBodyController()
        {
            return pRigidBodyController;
        }

        /// <summary>
        /// The previous controller is released first, which for a rigid-body controller destroys
        /// its body, then the new one is registered with the game through setOwner.
        /// </summary>
        public void setRigidBodyController(cRigidBodyController c)
        {
            if (pRigidBodyController != null)
            {
                pRigidBodyController.setOwner(null);
            }
            pRigidBodyController = c;
            if (pRigidBodyController != null)
            {
                pRigidBodyController.setOwner(this);
            }
        }

        cInputController getInputController()
        {
            return pInputController;
        }

        void setInputController(cInputController c)
        {
            if (pInputController != null)
            {
                pInputController.setOwner(null);
            }
            pInputController = c;
            if (pInputController != null)
            {
                pInputController.setOwner(this);
            }
        }

        public cLogicController getLogicController()
        {
            return pLogicController;
        }

        public void setLogicController(cLogicController c)
        {
            if (pLogicController != null)
            {
                pLogicController.setOwner(null);
            }
            pLogicController = c;
            if (pLogicController != null)
            {
                pLogicController.setOwner(this);
            }
        }
    }
}
