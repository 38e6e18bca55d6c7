using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Gardatra
{
    class cController : cGardatraObj
    {
        protected cGameObj pGameObj;

        /// <summary> 
        /// The class constructor.
        /// </summary>
        public cController()
        {
            pGameObj = null;
        }

        /// <summary> 
        /// The class destructor.
        /// </summary>
        ~cController()
        {
            // If we have a pointer the owner game object and we are being deleted, set this to null
            if (pGameObj != null)
                pGameObj = null;
        }

        public virtual void update(float dt)
        {
        }

        /// <summary> 
        ///  Notifies the game object of its owner.
        /// </summary>
        public virtual void setOwner(cGameObj obj)
        {
            pGameObj = obj;
        }

        /// <summary> 
        ///  Gets the underlying game object that this controller is attached to
        /// </summary>
        public cGameObj getGameObj()
        {
            return pGameObj;
        }

        /// <summary>
        ///		Get the logic controller.
        /// </summary>
        public cLogicController getLogicController()
        {
            return pGameObj.getLogicController();
        }

        /// <summary> 
        ///  Gets the rigid body controller.
        /// </summary>
        public cRigidBodyController getRigidBodyController()
        {
            return pGameObj.getRigidBodyController();
        }

        /// <summary>
        ///		Gets the game.
        /// </summary>
        public cGame getGame()
        {
            return pGameObj.getGame();
        }

        public virtual void draw(cGfx2D gfx)
        {
        }

        public virtual void drawBounds(cGfx2D gfx)
        {
        }


        /// <summary> 
        ///  Function called when one game object collides with another.
        /// </summary>
        public virtual void hitObject(cGameObj other, cVec2f vel, cVec2f normal)
        {
        }

        /// <summary>
        ///		Get the position.
        /// </summary>
        public cVec2f getPosition()
        {
            return pGameObj.getPosition();
        }

        /// <summary>
        ///		Get the rotation in radians.
        /// </summary>
        public float getRotation()
        {
            return pGameObj.getRotation();
        }
    }
}
