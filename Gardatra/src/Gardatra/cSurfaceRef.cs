using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Gardatra
{
    class cSurfaceRef : IComparable<cSurfaceRef>
    {

        /// <summary>
        ///		Original surface.
        /// </summary>
        public cSurface pOriginalSurf;

        /// <summary>
        ///		New surface.
        /// </summary>
        public cVec2f newSurfPosition;
        public cSurface pNewSurf;
        public int pNewSurfId;

        /// <summary> 
        /// The class constructor.
        /// </summary>
        public cSurfaceRef(cSurface s)
        {
            pOriginalSurf = s;
            newSurfPosition = new cVec2f();
        }

        /// <summary> 
        /// The class destructor.
        /// </summary>
        ~cSurfaceRef()
        {
            pNewSurf = null;
            pOriginalSurf = null;
        }

        /// <summary> 
        /// Gets the original surface.
        /// </summary>
        public cSurface getOriginalSurface()
        {
            return pOriginalSurf;
        }

        /// <summary> 
        /// Gets the new surface.
        /// </summary>
        private cSurface getNewSurface()
        {
            return pNewSurf;
        }

        /// <summary> 
        /// Gets the width.
        /// </summary>
        private int width()
        {
            return (int)pOriginalSurf.getWidth();
        }

        /// <summary> 
        /// Gets the height.
        /// </summary>
        private int height()
        {
            return (int)pOriginalSurf.getHeight();
        }

        public int CompareTo(cSurfaceRef obj)
        {
            return (width() + height()) - (obj.width() + obj.height());
        }
    }
}
