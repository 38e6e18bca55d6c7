using System;
using System.Linq;

namespace Gardatra
{
    class cRect2i
    {
        public int x;
        public int y;
        public int width;
        public int height;

        //-----------------------------------------------------------------------------
        /// Default constructor. Intialises all values to zero
        public cRect2i()
        {

        }

        //-----------------------------------------------------------------------------
        /// Copy Contructor
        public cRect2i(cRect2i a)
        {
            copyFrom(a);
        }

        //-----------------------------------------------------------------------------
        /// Copy a cRect2i into this one. (Assignment operation)
        public void copyFrom(cRect2i a)
        {
            x = a.x;
            y = a.y;
            width = a.width;
            height = a.height;
        }

        //-----------------------------------------------------------------------------
        /// Constructor with vaules set on construction.
        /// <remarks>If all values are set meaningfully, this normally results in a 
        /// valid rectangle.</remarks>
        public cRect2i(int x, int y, int w, int h)
        {
            this.x = x;
            this.y = y;
            width = w;
            height = h;
        }

        //-----------------------------------------------------------------------------
        /// Calculate the intersection between two rects
        public void Intersection(cRect2i a, cRect2i b)
        {
            int r1 = a.x + a.width;
            int r2 = a.y + a.height;

            int r3 = b.x + b.width;
            int r4 = b.y + b.height;

            x = Math.Max(a.x, b.x);
            y = Math.Max(a.y, b.y);

            width = Math.Min(r1, r3) - x;
            height = Math.Min(r2, r4) - y;
        }

        //-----------------------------------------------------------------------------
        public void Union(cRect2i a, cRect2i b)
        {
            int r1 = a.x + a.width;
            int r2 = a.y + a.height;

            int r3 = b.x + b.width;
            int r4 = b.y + b.height;

            x = Math.Min(a.x, b.x);
            y = Math.Min(a.y, b.y);


            width = Math.Max(r1, r3) - x;
            height = Math.Max(r2, r4) - y;
        }

        //-----------------------------------------------------------------------------
        /// Is this rect overlapping another one, or are they completely separate
        public bool isOverlapping(cRect2i a)
        {
            // no horizontal overlap
            if (x + width <= a.x || x >= a.x + a.width)
                return false;

            // no vertical overlap
            if (y + height <= a.y || y >= a.y + a.height)
                return false;

            return true;
        }

        //-----------------------------------------------------------------------------
        /// Find out if a point lies within the rectangle
        public bool isPointIn(int pointX, int pointY)
        {
            if (pointX < x || pointX >= x + width) return false;
            if (pointY < y || pointY >= y + height) return false;
            return true;
        }

        //-----------------------------------------------------------------------------
        /// A rect is valid if width and height are positive and non-zero.
        public bool isValid()
        {
            return width > 0 && height > 0;
        }

        //-----------------------------------------------------------------------------
        /// Clear all points in the rectangle back to zero.
        public void clear()
        {
            x = y = width = height = 0;
        }

        //-----------------------------------------------------------------------------
        /// Adjust an existing cRect2i to contain a new point.
        /// <remarks>Adjusts the rectangle by the minimum
        /// amount possible.</remarks>
        public void addPoint(int pointX, int pointY)
        {
            // Left and Right.
            int right = Math.Max(x + width, pointX);
            int bottom = Math.Max(y + height, pointY);
            x = Math.Min(x, pointX);						// Extend the Left Side
            y = Math.Min(y, pointY);						// Extend the Top Side

            width = right - x;					// Extend the Right Side
            height = bottom - y;					        // Extend the Bottom Side
        }

        public cVec2f getCentre()
        {
            return new cVec2f((float)getMidX(), (float)getMidY());
        }

        public int getMidX()
        {
            return x + (width >> 1);
        }

        public int getMidY()
        {
            return y + (height >> 1);
        }

        public void setMidX(int midx)
        {
            x = (midx - (width >> 1));
        }

        public void setMidY(int midy)
        {
            y = (midy - (height >> 1));
        }
    }
}
