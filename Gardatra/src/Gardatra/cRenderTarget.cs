/*
 * Holds color and depth texture references with a width and height, exposed through private
 * getters; destroy is virtual so a subclass can supply its own teardown.
 */
namespace Gardatra
{
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Graphics;
    using Microsoft.Xna.Framework.Content;

    class cRenderTarget
    {
        Texture2D pTextureColor;
        Texture2D pTextureDepth;
        int width, height;

        private cRenderTarget()
        { }

        public cRenderTarget(int width, int height, uint flags)
        {
        }

        /// <summary>
        /// Only drops the texture references; it does not dispose them.
        /// </summary>
        ~cRenderTarget()
        {
            pTextureColor = null;
            pTextureDepth = null;
        }

        public virtual void destroy()
        { }
        
        private Texture2D getTextureColor()
        { return pTextureColor; }

        private Texture2D getTextureDepth()
        { return pTextureDepth; }

        private int getWidth()
        { return width; }

        private int getHeight()
        { return height; }
	
    };

}
