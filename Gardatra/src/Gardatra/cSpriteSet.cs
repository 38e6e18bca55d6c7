/*
 * Loads sprite images by path, caching one cSprite per path, and later packs the loaded surfaces
 * into shared textures. loadSprite either uses a compressed or exactly max-sized texture directly,
 * or converts the image to a cSurface and files it under the 24-bit or 32-bit list with only its
 * size set. finalize then packs each list, uploads the packed 32-bit pages as new textures, and
 * points each sprite at its page and texture coordinates. Dispose frees the uploaded textures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;

namespace Gardatra
{
    class cSpriteSet
    {
        uint maxTextureSize;

        List<Texture2D> lsSpriteImages = new List<Texture2D>();
        List<cSprite> lsSprites = new List<cSprite>();
        Dictionary<string, cSprite> mapPathSprite = new Dictionary<string, cSprite>();

        List<cSpriteRef> lsSurfRefs24bit = new List<cSpriteRef>();
        List<cSpriteRef> lsSurfRefs32bit = new List<cSpriteRef>();

        /// <summary>
        /// Read once; every later size check in loadSprite compares against this value.
        /// </summary>
        public cSpriteSet()
        { maxTextureSize = (uint)GardatraSystem.GetRenderer().getMaxTextureSize(); }

        /// <summary>
        /// Only drops references; textures are freed by calling Dispose.
        /// </summary>
        ~cSpriteSet()
        {
            for (int i = 0; i < lsSpriteImages.Count(); i++)
            { lsSpriteImages[i] = null; }
            lsSpriteImages.Clear();
            lsSpriteImages = null;

            for (int i = 0; i < lsSprites.Count(); i++)
            { lsSprites[i] = null; }
            lsSprites.Clear();
            lsSprites = null;

            for (int i = 0; i < lsSurfRefs24bit.Count(); i++)
            { lsSurfRefs24bit[i] = null; }
            lsSurfRefs24bit.Clear();
            lsSurfRefs24bit = null;

            for (int i = 0; i < lsSurfRefs32bit.Count(); i++)
            { lsSurfRefs32bit[i] = null; }
            lsSurfRefs32bit.Clear();
            lsSurfRefs32bit = null;

            for (int i = 0; i < mapPathSprite.Count(); i++)
            { mapPathSprite[mapPathSprite.ElementAt(i).Key] = null; }
            mapPathSprite.Clear();
            mapPathSprite = null;
        }

        /// <summary>
        /// Disposes every texture in lsSpriteImages that is not already disposed, then clears all
        /// collections; the null checks let it run on lists already set to null.
        /// </summary>
        public void Dispose()
        {
            if (lsSpriteImages != null)
            {
                for (int i = 0; i < lsSpriteImages.Count(); i++)
                {
                    if (!lsSpriteImages[i].IsDisposed)
                    {
                        lsSpriteImages[i].Dispose();
                    }
                    lsSpriteImages[i] = null;
                }
                lsSpriteImages.Clear();
            }

            if (lsSprites != null)
            {
                for (int i = 0; i < lsSprites.Count(); i++)
                { lsSprites[i] = null; }
                lsSprites.Clear();
            }

            if (lsSurfRefs24bit != null)
            {
                for (int i = 0; i < lsSurfRefs24bit.Count(); i++)
                { lsSurfRefs24bit[i] = null; }
                lsSurfRefs24bit.Clear();
            }

            if (lsSurfRefs32bit != null)
            {
                for (int i = 0; i < lsSurfRefs32bit.Count(); i++)
                { lsSurfRefs32bit[i] = null; }
                lsSurfRefs32bit.Clear();
            }

            if (mapPathSprite != null)
            {
                for (int i = 0; i < mapPathSprite.Count(); i++)
                { mapPathSprite[mapPathSprite.ElementAt(i).Key] = null; }
                mapPathSprite.Clear();
            }
        }
        
        private int GetNumImages()
        { return lsSpriteImages.Count(); }
        
        public void hardwareLoad(bool bDeleteSource)
        { }
        
        public void hardwareUnLoad()
        { }
        
        private List<Texture2D> getSpriteImages()
        { return lsSpriteImages; }
        
        private List<cSprite> getSprites()
        { return lsSprites; }
        
        public cSprite loadSprite(string filename)
        { return loadSprite(filename, 0, 0); }
        
        public cSprite loadSprite(string filename, int groupID)
        { return loadSprite(filename, groupID, 0); }
        
        public cSprite loadSprite(string filename, int groupID, uint flags)
        {
            cSprite temp;
            // The cache is keyed by the full name as passed in, before trimming. Failed loads
            // return null without adding an entry, so they are retried on the next call.
            if (mapPathSprite.TryGetValue(filename, out temp))
            { return temp; }
            
            string key = filename;
            // Drops the first 8 and last 4 characters, so a 20-character name becomes its
            // characters 8 to 15. Names shorter than 12 characters make Substring throw.
            filename = filename.Substring(8, filename.Length - 12);

            // A GameUpdateRequiredException is reported to the main game. It and any other load
            // exception leave surf null, so the method returns null.
            Texture2D surf = null;
            try
            { surf = cResourceSet.GetSpriteContentManager().Load<Texture2D>(filename); }
            catch (GameUpdateRequiredException ex)
            { surf = null; cMainGame.get().GameUpdateExceptionHappened(); }
            catch(Exception)
            { surf = null; }

            if (surf != null)
            {
                // this is either compressed or already within the acceptable size.
                if ((surf.Format == SurfaceFormat.Dxt1) || (surf.Format == SurfaceFormat.Dxt5)
                    || ((surf.Width == maxTextureSize) && (surf.Height == maxTextureSize)))
                {
                    // Textures in DXT1 or DXT5 format, or exactly maxTextureSize square, skip
                    // packing: the image is loaded again through the current content manager and
                    // the sprite spans the whole texture from 0,0.
                    Texture2D texture = cResourceSet.GetCurrentContentManager().Load<Texture2D>(filename);
                    cSprite pSprite = new cSprite(texture, 0, 0, surf.Width, surf.Height);
                    lsSprites.Add(pSprite);
                    mapPathSprite[key] = pSprite;
                    surf = null;
                    return pSprite;
                }

                cSurface surface = GardatraImage.LoadSurface(surf);

                // Oversized images are rejected and not cached.
                if ((surface.getWidth() > maxTextureSize) || (surface.getHeight() > maxTextureSize))
                {
                    return null;
                }

                if (surface.getPixelByteSize() != 4)
                { surface.ConvertToRGBA(); }

                // The sprite gets only its size here; its image and texture coordinates are
                // assigned in finalize.
                cSpriteRef ref_ = new cSpriteRef();
                ref_.pSurf = surface;
                ref_.pSprite = new cSprite();
                lsSprites.Add(ref_.pSprite);

                ref_.pSprite.width = (int)surface.getWidth();
                ref_.pSprite.height = (int)surface.getHeight();

                if (surface.getPixelByteSize() == 3)
                { lsSurfRefs24bit.Add(ref_); }
                else
                { lsSurfRefs32bit.Add(ref_); }

                mapPathSprite[key] = ref_.pSprite;
                surface = null;
                return ref_.pSprite;
            }
            else
            { return null; }
        }
        
        /// <summary>
        /// Must run after all loadSprite calls, since only surfaces already in the 24-bit and
        /// 32-bit lists are packed.
        /// </summary>
        public void finalize()
        {
            cSurfacePacker packer = new cSurfacePacker();
            foreach (cSpriteRef ref_ in lsSurfRefs32bit)
            { ref_.pSurfRef = packer.addSurface(ref_.pSurf); }

            packer.process();

            Dictionary<int, Texture2D> mapIDToSurface = new Dictionary<int, Texture2D>();

            List<cPackedSurface> packedSurfaces = packer.getPackedSurfaces();

            // Unload disposes every asset loaded through the sprite content manager, including the
            // textures loadSprite read from it.
            cResourceSet.GetSpriteContentManager().Unload();

            for (uint i = 0; i < packedSurfaces.Count; i++)
            {
                // Each packed page becomes a new Color-format texture, filled from its byte pixels
                // and indexed by page id. Adding it to lsSpriteImages puts it under Dispose.
                Texture2D pS = new Texture2D(cMainGame.get().GraphicsDevice, (int)packedSurfaces[(int)i].pSurface.getWidth(), (int)packedSurfaces[(int)i].pSurface.getHeight(), false, SurfaceFormat.Color);
                pS.SetData<byte>(packedSurfaces[(int)i].pSurface.m_pixels);
                // The page's cSurface reference is dropped once its pixels are uploaded.
                packedSurfaces[(int)i].pSurface = null;
                mapIDToSurface[packedSurfaces[(int)i].id] = pS;
                lsSpriteImages.Add(pS);
            }

            foreach (cSpriteRef ref_ in lsSurfRefs32bit)
            {
                // pNewSurfId selects the page texture, and newSurfPosition gives the sprite's
                // offset within it.
                ref_.pSprite.pImage = mapIDToSurface[ref_.pSurfRef.pNewSurfId];
                ref_.pSprite.calcTextureCoords((int)ref_.pSurfRef.newSurfPosition.x, (int)ref_.pSurfRef.newSurfPosition.y);
            }

            // Source surfaces are released only after every 32-bit sprite has read its placement.
            packer.destroySrcSurfaces();

            // 24-bit surfaces are packed separately, with a second packer.
            cSurfacePacker packer2 = new cSurfacePacker();
            foreach (cSpriteRef ref_ in lsSurfRefs24bit)
            { ref_.pSurfRef = packer2.addSurface(ref_.pSurf); }

            packer2.process();

            Dictionary<cSurface, Texture2D> mapSurfaceToSurface = new Dictionary<cSurface, Texture2D>();

            List<cPackedSurface> packedSurfaces2 = packer2.getPackedSurfaces();

            foreach (cSpriteRef ref_ in lsSurfRefs24bit)
            {
                ref_.pSprite.pImage = mapSurfaceToSurface[ref_.pSurfRef.pNewSurf];
                ref_.pSprite.calcTextureCoords((int)ref_.pSurfRef.newSurfPosition.x, (int)ref_.pSurfRef.newSurfPosition.y);
            }

            packer2.destroySrcSurfaces();
        }
    }
}
