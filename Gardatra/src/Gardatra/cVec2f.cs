/*
 * Implements a mutable 2D float vector that converts to and from XNA's Vector2. Operators and
 * getNormal and getRotated return new values, while normalise, rotate90, rotate270 and rotate
 * change the vector in place and also return a copy of the result. Because it is a struct, calling
 * a mutating method on a copy (such as a returned value) changes only that copy.
 */
using System;
using Microsoft.Xna.Framework;

namespace Gardatra
{
    public struct cVec2f
    {
        /// <summary>
        /// Reference direction for getAngle: negative y counts as up, so a vector pointing along -y
        /// has angle 0.
        /// </summary>
        private static cVec2f upVector = new cVec2f(0.0f, -1.0f);
        public float x;
        public float y;

        public cVec2f(cVec2f inv)
        {
            x = inv.x;
            y = inv.y;
        }
        public cVec2f(Vector2 inv)
        {
            x = inv.X;
            y = inv.Y;
        }
        public cVec2f(float ix, float iy)
        {
            x = ix;
            y = iy;
        }

        public Vector2 vec2()
        {
            return new Vector2(x, y);
        }

        #region Operators
        public static cVec2f operator -(cVec2f v)
        {
            return (new cVec2f(-v.x, -v.y));
        }
        public static cVec2f operator -(cVec2f v1, cVec2f v2)
        {
            return (new cVec2f(v1.x - v2.x, v1.y - v2.y));
        }
        public static cVec2f operator +(cVec2f v1, cVec2f v2)
        {
            return (new cVec2f(v1.x + v2.x, v1.y + v2.y));
        }
        public static cVec2f operator *(float f, cVec2f v)
        {
            return v * f;
        }
        public static cVec2f operator *(cVec2f v, float f)
        {
            return (new cVec2f(v.x * f, v.y * f));
        }
        public static cVec2f operator *(cVec2f v1, cVec2f v2)
        {
            // Multiplies component by component rather than taking a dot product: (2,3)*(4,5)
            // gives (8,15).
            return (new cVec2f(v1.x * v2.x, v1.y * v2.y));
        }
        public static cVec2f operator /(cVec2f v, float f)
        {
            return (new cVec2f(v.x / f, v.y / f));
        }
        #endregion

        #region Vector Methods
        public bool isEqual(cVec2f other)
        {
            // Exact float comparison with no tolerance, so values that differ only by rounding are
            // unequal.
            if (this.x == other.x && this.y == other.y)
                return true;
            return false;
        }
        public float this[int i]
        {
            get
            {
                switch (i)
                {
                    case 0: return x;
                    case 1: return y;
                    // Only indices 0 and 1 are valid; any other index throws a plain Exception.
                    default: throw new Exception();
                }
            }
            set
            {
                switch (i)
                {
                    case 0: x = value; break;
                    case 1: y = value; break;
                    default: throw new Exception();
                }
            }
        }
        public void set(cVec2f a)
        {
            this = a;
        }
        public void set(float ix, float iy)
        {
            x = ix;
            y = iy;
        }
        public float getLengthSq()
        {
            return (x * x + y * y);
        }
        public float getLength()
        {
            return (float)Math.Sqrt(this.getLengthSq());
        }
        public float getInvLength()
        {
            return GardatraMath.InvSqrt(this.getLengthSq());
        }
        public cVec2f normalise()
        {
            // Scales by one over the length, so (3,4) with length 5 becomes (0.6,0.8).
            float fInvlen = getInvLength();
            this.x *= fInvlen;
            this.y *= fInvlen;
            return this;
        }
        public cVec2f getNormal()
        {
            return (new cVec2f(this).normalise());
        }
        public void clear()
        {
            x = y = 0.0f;
        }
        public cVec2f rotate90()
        {
            // Maps (x,y) to (-y,x), so (1,0) becomes (0,1); rotate270 below maps (x,y) to (y,-x).
            float tmp = this.x;
            this.x = -this.y;
            this.y = tmp;
            return this;
        }

        public cVec2f rotate270()
        {
            float tmp = this.y;
            this.y = -this.x;
            this.x = tmp;
            return this;
        }

        public cVec2f rotate(float angle)
        {
            //	| cos(angle)  -sin(angle) |
            //	| sin(angle)   cos(angle) |
            float tmpX = x;
            // Both old components are saved because x is overwritten before y is computed.
            float tmpY = y;

            float cosAng = (float)Math.Cos(angle);
            float sinAng = (float)Math.Sin(angle);
            x = tmpX * cosAng - tmpY * sinAng;
            y = tmpY * cosAng + tmpX * sinAng;
            return this;
        }

        public cVec2f getRotated(float angle)
        {
            //	| cos(angle)  -sin(angle) |
            //	| sin(angle)   cos(angle) |
            cVec2f tmp = new cVec2f();
            float cosAng = (float)Math.Cos(angle);
            float sinAng = (float)Math.Sin(angle);
            tmp.x = this.x * cosAng - this.y * sinAng;
            tmp.y = this.y * cosAng + this.x * sinAng;
            return tmp;
        }

        public float dot(cVec2f a)
        {
            return x * a.x + y * a.y;
        }
        public bool isZero()
        {
            return this.x == 0.0f && this.y == 0.0f;
        }
        public float getAngle()
        {
            // Clamping keeps rounding error from pushing the dot product outside [-1,1], where
            // Acos returns NaN; the result lies in [0,π] measured from upVector.
            float angle = (float)Math.Acos(GardatraMath.Clamp<float>(this.getNormal().dot(upVector), -1.0f, 1.0f));
            if (this.x < 0)
            {
                // For negative x this gives 2π minus the angle, so the range becomes [0,2π): (1,0)
                // gives π/2 and (-1,0) gives 3π/2.
                angle += 2.0f * (3.1415927f - angle);
            }
            return angle;
        }
        public float getAngleBetweenNormals(cVec2f o)
        {
            // Correct only when both vectors are already unit length, because the dot product is
            // used directly as the cosine.
            return (float)Math.Acos(GardatraMath.Clamp<float>(this.dot(o), -1.0f, 1.0f));
        }

        public static float Dot(cVec2f a, cVec2f b)
        {
            return a.x * b.x + a.y * b.y;
        }
        public static float Cross(cVec2f a, cVec2f b)
        {
            // Gives the z component of the 3D cross product, so Cross((1,0),(0,1)) is 1 and
            // swapping the arguments negates it.
            return a.x * b.y - a.y * b.x;
        }
        public static cVec2f Cross(cVec2f a, float s)
        {
            // Crosses the vector with a scalar z axis: a=(1,0) with s=2 gives (0,-2), while the
            // overload below gives (0,2).
            return new cVec2f(s * a.y, -s * a.x);
        }
        public static cVec2f Cross(float s, cVec2f a)
        {
            return new cVec2f(-s * a.y, s * a.x);
        }

        #endregion
    }//cVec2f
}
