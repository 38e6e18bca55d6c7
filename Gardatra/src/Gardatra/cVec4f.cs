/*
 * A four-float value type with an index from 0 to 3 for x, y, z and w, dot products, length,
 * in-place normalisation and scaling by a float. Only the constructor, the indexer and the *
 * operator are public. Any index outside 0 to 3 throws System.Exception.
 */
using System;

namespace Gardatra
{
    struct cVec4f
    {
        public float x, y, z, w;

        public cVec4f(float ix, float iy, float iz, float iw) { x = (ix); y = (iy); z = (iz); w = (iw); }

        public float this[int i]
        {
            get
            {
                switch (i)
                {
                    case 0:
                        return x;
                    case 1:
                        return y;
                    case 2:
                        return z;
                    case 3:
                        return w;
                }

                throw new System.Exception();
            }
            set
            {
                switch (i)
                {
                    case 0:
                        x = value;
                        break;
                    case 1:
                        y = value;
                        break;
                    case 2:
                        z = value;
                        break;
                    case 3:
                        w = value;
                        break;

                    default:
                        throw new System.Exception();
                }
            }
        }


        float dot(cVec4f n) { return dot(this, n); }
        float dot(cVec3f n) { return dot(this, n); }
      /// <summary>
      /// Goes through the indexer, so both vectors are read component by component in the order x,
      /// y, z, w.
      /// </summary>
      static  float dot(cVec4f a, cVec4f b) 
        { 
            return a[0] * b[0] + a[1] * b[1] + a[2] * b[2] + a[3] * b[3];
         }

        /// <summary>
        /// w is ignored: (1, 2, 3, 9) · (1, 1, 1) gives 6.
        /// </summary>
        static float dot(cVec4f a, cVec3f b) 
        { 
            return a[0] * b[0] + a[1] * b[1] + a[2] * b[2]; 
        }

        float getLengthSq() { return x * x + y * y + z * z + w * w; }
        float getLength() { return (float)Math.Sqrt(getLengthSq()); }
        /// <summary>
        /// Divides each component by the full four-component length, so (3, 0, 4, 0) becomes (0.6,
        /// 0, 0.8, 0). A zero-length vector is left unchanged instead of becoming NaN.
        /// </summary>
        void normalise()
        {
            float inv_mag = getLength();
            if (inv_mag != 0.0f)
            {
                x /= inv_mag;
                y /= inv_mag;
                z /= inv_mag;
                w /= inv_mag;
            }
        }

        public static cVec4f operator *(cVec4f v, float s)
        {
            return new cVec4f(v.x * s, v.y * s, v.z * s, v.w * s);
        }


    }
}
