using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
namespace Gardatra
{
    /*
     * a sprite is a 2d image
     * the renderer can render a sprite
     */
    public class cSprite
    {
        public Texture2D pImage;	//!< the texture the sprite uses
        private int x;
        private int y;
        public int width;			//!< the width of the sprite in pixels
        public int height;			//!< the height of the sprite
        public float tx;				//!< bottom left x coordinate in the image
        public float ty;				//!< bottom left y coordinate in the image
        public float tw;				//!< the width of the image used in the sprite
        public float th;				//!< the height of the image used in the sprite
        public float tx2;				//!< top right x coordinate in the image
        public float ty2;				//!< top right y coordinate in the image
        //! constructor
        public cSprite()
        {

        }
        //!	constructor
        public cSprite(Texture2D pImage, int srcX, int srcY, int srcWidth, int srcHeight)
        {
            this.pImage = pImage;
            width = srcWidth;
            height = srcHeight;
            if (pImage != null)
                calcTextureCoords(srcX, srcY);
        }
        //! destructor
        ~cSprite()
        {
            pImage = null;
        }
        //! retrieve the id of the texture
        private uint getHardwareID()
        {
            return 0;
        }
        //! retrieve the texture the sprite uses (which it doesn't hold ownership of)
        public Texture2D getImage()
        {
            return pImage;
        }
        //!	calculate the bottom left and top right texture coordinates of the image used in the sprite
        public void calcTextureCoords(int srcX, int srcY)
        {
            x = srcX;
            y = srcY;

            tx = (float)srcX / (float)(pImage.Width);
            ty2 = (float)srcY / (float)(pImage.Height);
            tw = (float)width / (float)(pImage.Width);
            th = (float)height / (float)(pImage.Height);
            tx2 = tx + tw;
            ty = ty2 + th;

            if (tx == 0.0f)
                tx = 0.001f;
            else if (tx == 1.0f)
                tx = 0.999f;

            if (ty == 0.0f)
                ty = 0.001f;
            else if (ty == 1.0f)
                ty = 0.999f;

            if (tx2 == 0.0f)
                tx2 = 0.001f;
            else if (tx2 == 1.0f)
                tx2 = 0.999f;

            if (ty2 == 0.0f)
                ty2 = 0.001f;
            else if (ty2 == 1.0f)
                ty2 = 0.999f;
        }
        //! get the width of the sprite
        public int getWidth()
        {
            return width;
        }
        //! get the height of the sprite
        public int getHeight()
        {
            return height;
        }
    }
    //! A multisprite is a set of smaller sprites that make up something
    class cMultiSprite
    {
        private int width;					//!< the total width of the multisprite
        private int height;					//!< the total height of the multisprite
        private int numx;					//!< the number of mini sprites along the x axis
        private int numy;					//!< the number of mini sprites along the y axis
        private List<cSprite> sprites;		//!< the list of mini sprites
        private List<cVec2f> offsets;		//!< the list of offsets for the mini sprites
        //! constructor
        private cMultiSprite()
        {
            width = height = numx = numy = 0;
        } // ctor
        //! destructor, deletes all the sprites it uses
        ~cMultiSprite()
        {
            for (int i = 0; i < sprites.Count(); ++i)
                sprites[i] = null;

            sprites.Clear(); sprites = null;
            offsets.Clear(); offsets = null;
        }
        //! get the number of sprites along the x axis
        private int getNumSpritesX()
        {
            return numx;
        }
        //! get the number of sprites along the y axis
        private int getNumSpritesY()
        {
            return numy;
        }
        //! get the total width of the multisprite
        public int getWidth()
        {
            return width;
        }
        //! get the total height of the multisprite
        public int getHeight()
        {
            return height;
        }
        //! get the requested mini sprite
        private cSprite getSprite(uint index)
        {
            return sprites[(int)index];
        }
        //! get the offset of the requested mini sprite
        private cVec2f getOffset(uint index)
        {
            return offsets[(int)index];
        }
        //! load the multisprite defined at the given path
        private static cMultiSprite load(string path)
        {
            cMultiSprite rval = null;
            cResourceFile br = new cResourceFile(path);
            rval = new cMultiSprite();

            //read the dimensions
            rval.width = Convert.ToInt32(br.readLine());
            rval.height = Convert.ToInt32(br.readLine());

            //read the number of sprites
            rval.numx = Convert.ToInt32(br.readLine());
            rval.numy = Convert.ToInt32(br.readLine());

            //create the vectors
            rval.sprites = new List<cSprite>(new cSprite[rval.numx * rval.numy]);
            rval.offsets = new List<cVec2f>(new cVec2f[rval.numx * rval.numy]);

            //load all the sprites
            for (int i = 0; i < rval.sprites.Count; i++)
            {
                string mypath = br.readLine();

                rval.sprites[i] = cResourceSet.LoadSprite(Path.Combine(Path.GetDirectoryName(path), mypath));
            }

            //calc all the offsets
            for (int y = 0; y < rval.numy; ++y)
            {

                float xPos = rval.getWidth() * -0.5f;

                for (int x = 0; x < rval.numx; ++x)
                {
                    int cur = x + (y * rval.numx);
                    cVec2f pos = rval.offsets[cur];
                    cSprite pSprite = rval.sprites[cur];
                    float w = pSprite.getWidth();
                    pos.x = xPos + w * 0.5f;
                    rval.offsets[cur] = pos;

                    xPos += pSprite.getWidth();
                }
            }
            for (int x = 0; x < rval.numx; ++x)
            {

                float yPos = rval.getHeight() * -0.5f;

                for (int y = 0; y < rval.numy; ++y)
                {
                    int cur = x + (y * rval.numx);
                    cVec2f pos = rval.offsets[cur];
                    cSprite pSprite = rval.sprites[cur];
                    float h = pSprite.getHeight();
                    pos.y = yPos + h * 0.5f;
                    rval.offsets[cur] = pos;

                    yPos += pSprite.getHeight();
                }
            }

            return rval;
        }
    }
}
