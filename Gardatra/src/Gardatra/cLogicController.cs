using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Gardatra
{
    class cLogicController : cController
    {
        // Base class for game object controllers

        /// <summary> 
        /// The class constructor.
        /// </summary>
        public cLogicController()
        {
        }

        /// <summary> 
        /// The class destructor.
        /// </summary>
        ~cLogicController()
        {
        }

        public virtual void initPlay()
        {
        }

        public override void draw(cGfx2D gfx)
        {
        }

        public override void drawBounds(cGfx2D gfx)
        {
        }
    }
}
