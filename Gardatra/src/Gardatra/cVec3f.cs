/*
 * A three-float value type with an index from 0 to 2 for x, y and z, component-wise addition and
 * subtraction, scaling and division by a float, length, and in-place normalisation. Any index
 * outside 0 to 2 throws System.Exception.
 */
using System;

namespace Gardatra
{
    struct cVec3f
    {
           public float x, y, z;

	    public cVec3f(cVec3f i) { x = i.x; y = i.y; z = i.z; }

        public cVec3f(float ix, float iy, float iz) { x = (ix); y = (iy); z = (iz); }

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

                    default:
                        throw new System.Exception();
                }
            }
        }

        public static cVec3f operator -(cVec3f v1, cVec3f v2) { return new cVec3f(v1.x - v2.x, v1.y - v2.y, v1.z - v2.z); }
        public static cVec3f operator +(cVec3f v1, cVec3f v2) { return new cVec3f(v1.x + v2.x, v1.y + v2.y, v1.z + v2.z); }
        /// <summary>
        /// A scalar on the left delegates to the scalar-on-the-right operator, so both orders give
        /// the same result.
        /// </summary>
        public static cVec3f operator *(float f, cVec3f v) { return v * f; }
        /// <summary>
        /// Dividing by 0 follows float rules and yields infinities or NaN instead of throwing.
        /// </summary>
        public static cVec3f operator /(cVec3f v, float f) { return new cVec3f(v.x / f, v.y / f, v.z / f); }
        public static cVec3f operator *(cVec3f v, float f) { return new cVec3f(v.x * f, v.y * f, v.z * f); }

	    public float getLengthSq() { return x * x + y * y + z * z; }
	    public float getLength() { return (float)Math.Sqrt(getLengthSq()); }
	    /// <summary>
	    /// Scales the vector by GardatraMath.InvSqrt of its squared length and returns a copy.
	    /// Because this is a struct, the variable it is called on is changed too; called on a
	    /// temporary, only the returned copy holds the result.
	    /// </summary>
	    public cVec3f normalise() 
        {
            float invLen = GardatraMath.InvSqrt(getLengthSq()); 

            x *= invLen;
            y *= invLen;
            z *= invLen;

            return this;
        }
    }
}
