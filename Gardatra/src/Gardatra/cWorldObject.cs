using Gardatra;
using Microsoft.Xna.Framework;
namespace Gardatra
{
    /*! \brief This is a class for holding a GLA object
     * 
     *	cWorldObject holds an animated scene and draws it at the position and rotation
     *	of the game object it is attached to.
     */
    class cWorldObject : cLogicController
    {
        private cGlaControllerScene scene;
        private int drawHeight;
        private uint lastDrawFrame;
        private uint sortid;

        //! Constructor
        public cWorldObject()
        {
            drawHeight = 4000;
        }
        //! Destructor
        ~cWorldObject()
        {
            scene = null;
        }
        //! Initialise the controller for all normal operation.
        public override void initPlay()
        {   }

        //! Update the controller, advancing the animation if the scene has more than one frame
        public override void update(float dt)
        {
            if (scene.getSrcScene().getNumFrames() > 1)
                scene.updateAnimation();
        }

        //! Draw the glaObj in an appropriate way.
        public override void draw(cGfx2D gfx)
        {
            gfx.pushMatrix();
            gfx.translate(getGameObj().getPosition());
            gfx.rotate(getGameObj().getRotation());
            gfx.pushZ();
            gfx.translateZ(drawHeight);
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

        //! get the scene used for the object
        public cGlaControllerScene getScene()
        {
            return scene;
        }

        public void setDrawHeight(int h) { drawHeight = h; }

        public cAABox2f getBounds()
        {
            cAABox2f bounds = scene.getBounds();
            bounds.translate(getGameObj().getPosition());
            return bounds;
        }
        public uint getDrawCode() { return lastDrawFrame; }	//added for performance optimisation
	    public void setDrawCode(uint c) { lastDrawFrame = c; }	//added for performance optimisation

        public uint getSortID() { return sortid; }	//added for performance optimisation
    }
}
