/*
 * Holds a 2D affine transform as two axis rows plus an offset row, mapping a point (px, py) to
 * px*xa + py*ya + wa. The set methods replace the whole transform with one pure operation. The
 * scale, rotate and translate methods fold a new local-space operation in ahead of the existing
 * one. Bit flags record which kinds of operation were applied, so identity and translation-only
 * transforms are recognised without checking values.
 */
namespace Gardatra
{

    using System;
    using System.Collections.Generic;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Graphics;


    class cTransform2
    {
        public cVec2f xa = new cVec2f(), ya = new cVec2f(), wa = new cVec2f();
        /// <summary>
        /// Bits from eTransform2Flag, where zero means identity; the bits track operations applied,
        /// not the resulting values.
        /// </summary>
        public uint flags;

        public cTransform2()
        {
            setIdentity();
        }

        cTransform2(cTransform2 intr)
        {
            xa = intr.xa;
            ya = intr.ya;
            wa = intr.wa;
            flags = intr.flags;
        }

        ~cTransform2()
        {

        }

        cTransform2 setIdentity()
        {
            xa.x = 1.0f;
            xa.y = 0.0f;
            ya.x = 0.0f;
            ya.y = 1.0f;
            wa.x = 0;
            wa.y = 0;
            flags = 0;
            return this;
        }

        cTransform2 setScale(float x, float y)
        {
            xa.x = x;
            xa.y = 0.0f;
            ya.x = 0.0f;
            ya.y = y;
            wa.x = 0.0f;
            wa.y = 0.0f;

            flags = (uint)eTransform2Flag.FLAG_SCALE;
            return this;
        }

        cTransform2 setRotation(float a)
        {
            // For a = PI/2, c is about 0 and s is 1, so xa becomes (0, 1) and ya becomes (-1, 0),
            // turning the point (1, 0) into (0, 1).
            float c = (float)Math.Cos((double)a);
            float s = (float)Math.Sin((double)a);
            xa.x = c;
            xa.y = s;
            ya.x = -s;
            ya.y = c;
            wa.x = 0.0f;
            wa.y = 0.0f;

            flags = (uint)eTransform2Flag.FLAG_ROTATION;
            return this;
        }

        cTransform2 setTranslation(cVec2f v)
        {
            return setTranslation(v.x, v.y);
        }

        cTransform2 setTranslation(float x, float y)
        {
            xa.x = 1.0f;
            xa.y = 0.0f;
            ya.x = 0.0f;
            ya.y = 1.0f;
            wa.x = x;
            wa.y = y;
            flags = (uint)eTransform2Flag.FLAG_TRANSLATION;
            return this;
        }

        public cVec2f transform(cVec2f src)
        {
            return new cVec2f((src.x * xa.x + src.y * ya.x) + wa.x, (src.x * xa.y + src.y * ya.y) + wa.y);
        }

        public void transform(cVec2f src, cVec2f dst)
        {
            dst.x = (src.x * xa.x + src.y * ya.x) + wa.x;
            dst.y = (src.x * xa.y + src.y * ya.y) + wa.y;
        }

        public void transform(cVec2f[] pSrc, List<VertexPositionColorTexture> pDest)
        {
            // Only the shorter of the two sequences is processed, and any surplus destination
            // vertices are left as they were.
            int vertexCount = Math.Min(pSrc.Length, pDest.Count);

            // True only when flags is zero or exactly FLAG_TRANSLATION, so the axes are still
            // identity and adding wa is enough.
            if ((flags | (int)eTransform2Flag.FLAG_TRANSLATION) == (int)eTransform2Flag.FLAG_TRANSLATION)
            {
                for (int i = 0; i < vertexCount; i++)
                {
                    // VertexPositionColorTexture is a struct, so each element is rebuilt and
                    // stored back, keeping its colour and texture coordinate and setting Z to
                    // zero.
                    pDest[i] = new VertexPositionColorTexture(new Vector3(pSrc[i].x + wa.x, pSrc[i].y + wa.y, 0.0f), pDest[i].Color, pDest[i].TextureCoordinate);
                }
            }
            else
            {
                for (int i = 0; i < vertexCount; i++)
                {
                    pDest[i] = new VertexPositionColorTexture(new Vector3(pSrc[i].x * xa.x + pSrc[i].y * ya.x + wa.x, pSrc[i].x * xa.y + pSrc[i].y * ya.y + wa.y, 0.0f), pDest[i].Color, pDest[i].TextureCoordinate);
                }
            }
        }

        /// <summary>
        /// Composes so that applying mo equals applying m1 first and then m2; for m1 translating by
        /// (1, 0) and m2 scaling by 2, mo.wa becomes (2, 0).
        /// </summary>
        static void mult(cTransform2 m1, cTransform2 m2, out cTransform2 mo)
        {
            mo = new cTransform2();
            mo.xa.x = m1.xa.x * m2.xa.x + m1.xa.y * m2.ya.x;
            mo.xa.y = m1.xa.x * m2.xa.y + m1.xa.y * m2.ya.y;
            mo.ya.x = m1.ya.x * m2.xa.x + m1.ya.y * m2.ya.x;
            mo.ya.y = m1.ya.x * m2.xa.y + m1.ya.y * m2.ya.y;
            mo.wa.x = m1.wa.x * m2.xa.x + m1.wa.y * m2.ya.x + m2.wa.x;
            mo.wa.y = m1.wa.x * m2.xa.y + m1.wa.y * m2.ya.y + m2.wa.y;
            mo.flags = m1.flags | m2.flags;
        }

        //------------------------------------------------------------------
        // scale() -- self scales this matirx.
        //------------------------------------------------------------------
        cTransform2 scale(float x)
        {
            return scale(x, x);
        }

        cTransform2 scale(cVec2f v)
        {
            return scale(v.x, v.y);
        }

        cTransform2 scale(float x, float y)
        {
            cTransform2 scaleM = new cTransform2();
            scaleM.setScale(x, y);
            cTransform2 thisM = new cTransform2(this);
            // Scaling the first axis by x and the second by y applies the scale in local space
            // before the existing transform, leaving wa unchanged.
            xa.x = scaleM.xa.x * thisM.xa.x;
            xa.y = scaleM.xa.x * thisM.xa.y;
            ya.x = scaleM.ya.y * thisM.ya.x;
            ya.y = scaleM.ya.y * thisM.ya.y;

            flags |= (uint)eTransform2Flag.FLAG_SCALE;
            return this;
        }

        cTransform2 rotate(float a)
        {
            // Without rotation or scale the axes are identity, so the rotation is written straight
            // in and wa is kept.
            if ((flags | (int)eTransform2Flag.FLAG_TRANSLATION) == (int)eTransform2Flag.FLAG_TRANSLATION)
            {
                float c = (float)Math.Cos((double)a);
                float s = (float)Math.Sin((double)a);
                xa.x = c;
                xa.y = s;
                ya.x = -s;
                ya.y = c;
            }
            else
            {
                cTransform2 rotM = new cTransform2();
                rotM.setRotation(a);
                cTransform2 thisM = new cTransform2(this);
                // The rotation is premultiplied, so it acts in local space before the existing
                // axes, and wa stays as it was.
                xa.x = rotM.xa.x * thisM.xa.x + rotM.xa.y * thisM.ya.x;
                xa.y = rotM.xa.x * thisM.xa.y + rotM.xa.y * thisM.ya.y;
                ya.x = rotM.ya.x * thisM.xa.x + rotM.ya.y * thisM.ya.x;
                ya.y = rotM.ya.x * thisM.xa.y + rotM.ya.y * thisM.ya.y;
            }
            flags |= (uint)eTransform2Flag.FLAG_ROTATION;
            return this;
        }

        cTransform2 translate(cVec2f trans)
        {
            return translate(trans.x, trans.y);
        }

        cTransform2 translate(float x, float y)
        {
            // Without rotation or scale, composing a translation reduces to adding it to wa.
            if ((flags | (int)eTransform2Flag.FLAG_TRANSLATION) == (int)eTransform2Flag.FLAG_TRANSLATION)
            {
                wa.x += x;
                wa.y += y;
                flags |= (uint)eTransform2Flag.FLAG_TRANSLATION;
            }
            else
            {
                cTransform2 transM = new cTransform2();
                transM.setTranslation(x, y);
                cTransform2 thisM = new cTransform2(this);
                cTransform2 result;
                // The translation goes first, so it passes through the existing axes: with a scale
                // of 2 already present, translate(1, 0) adds (2, 0) to wa.
                mult(transM, thisM, out result);

                xa = result.xa;
                ya = result.ya;
                wa = result.wa;
                flags = result.flags;
            }

            return this;
        }

        public bool isIdentity()
        {
            // Checks only the flags, so setScale(1, 1) or a rotation by zero still counts as
            // non-identity.
            return flags == 0;
        }

        public bool isTranslationOnly()
        {
            return flags == (int)eTransform2Flag.FLAG_TRANSLATION;
        }

        cVec2f posToLocal(cVec2f worldPos)
        {
            // Subtracts wa and projects onto the axes, which undoes posToWorld only while xa and
            // ya are orthonormal, as with rotation plus translation. For a 90-degree rotation,
            // world (0, 1) gives local (1, 0).
            cVec2f temp = worldPos - wa;
            return new cVec2f(temp.x * xa.x + temp.y * xa.y, temp.x * ya.x + temp.y * ya.y);
        }

        cVec2f posToWorld(cVec2f localPos)
        {
            return new cVec2f((localPos.x * xa.x + localPos.y * ya.x) + wa.x, (localPos.x * xa.y + localPos.y * ya.y) + wa.y);

        }

        enum eTransform2Flag
        {
            FLAG_ROTATION = 0x01,
            FLAG_TRANSLATION = 0x02,
            FLAG_SCALE = 0x04,
            /// <summary>
            /// Union of the three single-bit flags.
            /// </summary>
            FLAG_ALL = 0x07
        }
    }
}
