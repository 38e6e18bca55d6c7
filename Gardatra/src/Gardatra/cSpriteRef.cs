/*
 * Links a sprite to its loaded surface and, once packed, to the packer's placement record. Width
 * and height come from the surface, so pSurf must be set first.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;


namespace Gardatra
{
    class cSpriteRef
    {
        public cSprite pSprite;
        public cSurface pSurf;
        public cSurfaceRef pSurfRef;

        ~cSpriteRef()
        {
            pSprite = null;
            pSurf = null;
            pSurfRef = null;
        }

        public int getWidth()
        { return (int)pSurf.getWidth(); }

        public int getHeight()
        { return (int)pSurf.getHeight(); }
    }
}
