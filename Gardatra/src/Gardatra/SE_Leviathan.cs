/*
 * Defines a 2D oriented box, made of a centre, a rotation matrix whose xa and ya rows act as the
 * box axes, and half extents, plus a 3x3 matrix struct with rows xa, ya and za. The box answers
 * corner, face-centre, containment and overlap queries, and overlap tests are handed to
 * PrimitiveTests2f. Growing the box by a point or another box widens its extents in its own
 * rotated frame and re-centres it, keeping its orientation. Corner queries are cached:
 * getCornerRel fills the relative corners and records the rotation and half size it used.
 * getCorner then compares the current state with that record and the last position to decide how
 * much to rebuild.
 */
using System;

namespace Gardatra
{
    class cOBox2f
    {
        /// <summary>
        /// Centre of the box in world space.
        /// </summary>
        public cVec2f pos;
        /// <summary>
        /// Its xa and ya rows are the box's local x and y axes; corners, faces and containment all
        /// measure along them.
        /// </summary>
        public cMatrix2f rotation;
        /// <summary>
        /// Half extents along xa and ya; in its own frame the box spans from -hsize to +hsize.
        /// </summary>
        public cVec2f hsize;
        /// <summary>
        /// prevPos, prevhSize and prevRotation hold the state at the last corner rebuild; getCorner
        /// compares against them to skip recomputation.
        /// </summary>
        cVec2f prevPos;
        cVec2f prevhSize;
        /// <summary>
        /// Relative corners in index order 0 (-x,-y), 1 (+x,-y), 2 (+x,+y), 3 (-x,+y), filled by
        /// getCornerRel.
        /// </summary>
        cVec2f[] corners = new cVec2f[4];
        cMatrix2f prevRotation = new cMatrix2f();
        /// <summary>
        /// World corners handed out by getCorner, reused until pos, rotation or hsize change.
        /// </summary>
        cVec2f[] worldCorners = new cVec2f[4];
        public cOBox2f()
        {
            pos = new cVec2f();
            rotation = new cMatrix2f();
            hsize = new cVec2f();
        }
        public cOBox2f(cOBox2f inb)
        {
            set(inb);
        }
        public cOBox2f(cAABox2f inb)
        {
            set(inb);
        }
        public cOBox2f(cVec2f ipos, cVec2f ihsize, float angle)
        {
            set(ipos, ihsize, angle);
        }

        ~cOBox2f()
        {
            corners = null;
        }

        public void set(cOBox2f inb)
        {
            pos = inb.pos;
            rotation = new cMatrix2f(inb.rotation);
            hsize = inb.hsize;
        }

        /// <summary>
        /// Converts an axis-aligned box: the centre is copied, the half size is half the full size
        /// (an 8 by 2 box gives hsize (4, 1)), and the rotation is identity.
        /// </summary>
        public void set(cAABox2f inb)
        {
            rotation = new cMatrix2f();
            rotation.setIdentity();
            pos = new cVec2f(inb.getCentre().x, inb.getCentre().y);
            hsize = new cVec2f(inb.getSizeX() * 0.5f, inb.getSizeY() * 0.5f);
        }

        /// <summary>
        /// angle goes to setRotation; ipos and ihsize are stored as given.
        /// </summary>
        public void set(cVec2f ipos, cVec2f ihsize, float angle)
        {
            pos = ipos;
            hsize = ihsize;
            rotation = new cMatrix2f();
            rotation.setRotation(angle);
        }

        /// <summary>
        /// Resets to zero size at a default position; the existing rotation matrix is set to
        /// identity in place rather than replaced.
        /// </summary>
        public void clear()
        {
            pos = new cVec2f();
            hsize = new cVec2f();
            rotation.setIdentity();
        }

        /// <summary>
        /// Moves along world axes, whatever the box's rotation.
        /// </summary>
        public void translateWorld(cVec2f delta)
        {
            pos += delta;
        }

        /// <summary>
        /// Moves along the box's own axes: delta is mapped through rotation before it is added, so
        /// the same delta moves a rotated box in a different world direction.
        /// </summary>
        public void translate(cVec2f delta)
        {
            pos = pos + rotation.transform(delta);
        }

        public void rotate(float angle)
        {
            rotation.rotate(angle);
        }

        /// <summary>
        /// Rebuilds all four relative corners and returns the one at c, which must be 0 to 3. For
        /// an identity rotation it skips the four matrix transforms, and both branches give the
        /// same corner order. It then snapshots rotation and hsize, which tells getCorner that
        /// these corners are current.
        /// </summary>
        cVec2f getCornerRel(int c)
        {
            if (rotation.xa.x == 1f && rotation.xa.y == 0f && rotation.ya.x == 0f && rotation.ya.y == 1f)
            {
                corners[0].x = -hsize.x;
                corners[0].y = -hsize.y;
                corners[1].x = hsize.x;
                corners[1].y = -hsize.y;
                corners[2].x = hsize.x;
                corners[2].y = hsize.y;
                corners[3].x = -hsize.x;
                corners[3].y = hsize.y;
            }
            else
            {
                corners[0].x = -hsize.x;
                corners[0].y = -hsize.y;
                corners[1].x = hsize.x;
                corners[1].y = -hsize.y;
                corners[2].x = hsize.x;
                corners[2].y = hsize.y;
                corners[3].x = -hsize.x;
                corners[3].y = hsize.y;
                rotation.transformVec(ref corners[0]);
                rotation.transformVec(ref corners[1]);
                rotation.transformVec(ref corners[2]);
                rotation.transformVec(ref corners[3]);
            }
            prevRotation.xa.x = rotation.xa.x; prevRotation.xa.y = rotation.xa.y; prevRotation.ya.x = rotation.ya.x; prevRotation.ya.y = rotation.ya.y;
            prevhSize = hsize;
            return corners[c];
        }

        public cVec2f getCorner(int c)
        {
            // True when the rotation or half size differ from the snapshot taken by the last
            // getCornerRel.
            bool bRotationModified = ((prevRotation.xa.isEqual(rotation.xa) == false || prevRotation.ya.isEqual(rotation.ya) == false || prevhSize.isEqual(hsize) == false));
            if (prevPos.isEqual(pos) == false || bRotationModified == true)
            {
                prevPos.x = pos.x; prevPos.y = pos.y;
                // When only the position moved, the relative corners are still right and are just
                // offset by the new pos. For example, hsize (2,1), identity rotation and pos (5,5)
                // give (3,4), (7,4), (7,6) and (3,6).
                if (bRotationModified == true)
                {
                    for (int i = 0; i < 4; i++)
                    {
                        // Each getCornerRel call rebuilds all four relative corners and refreshes
                        // the snapshot.
                        worldCorners[i].x = getCornerRel(i).x + pos.x;
                        worldCorners[i].y = getCornerRel(i).y + pos.y;
                    }
                }
                else
                {
                    for (int i = 0; i < 4; i++)
                    {
                        worldCorners[i].x = corners[i].x + pos.x;
                        worldCorners[i].y = corners[i].y + pos.y;
                    }
                }

            }
            // If nothing changed since the last rebuild, the cached world corner is returned.
            return worldCorners[c];
        }

        /// <summary>
        /// Offset from pos to the middle of face f: 0 and 1 are the -x and +x faces along xa, 2 and
        /// 3 the -y and +y faces along ya. For example, xa (1,0) with hsize.x 2 puts face 1 at
        /// (2,0). Any other f gives a zero offset, so getFace then returns pos.
        /// </summary>
        cVec2f getFaceRel(int f)
        {
            switch (f)
            {
                case (0): return rotation.xa * -hsize.x;
                case (1): return rotation.xa * hsize.x;
                case (2): return rotation.ya * -hsize.y;
                case (3): return rotation.ya * hsize.y;

                default: break;
            }
            return new cVec2f(0, 0);
        }

        cVec2f getFace(int f)
        {
            return pos + getFaceRel(f);
        }

        /// <summary>
        /// Grows the box to contain point while keeping its rotation. transformT takes the point
        /// into the box frame, the local min/max extents are widened, and transform maps the new
        /// local centre back. Example: identity, pos (0,0), hsize (1,1) and point (3,0) give an x
        /// range of -1..3, so pos moves to (1,0) and hsize becomes (2,1).
        /// </summary>
        cOBox2f add(cVec2f point)
        {
            float minx = -hsize.x;
            float miny = -hsize.y;
            float maxx = hsize.x;
            float maxy = hsize.y;
            cVec2f p = point - pos;
            cVec2f local_p = rotation.transformT(p);
            if (local_p.x < minx)
                minx = local_p.x;
            if (local_p.x > maxx)
                maxx = local_p.x;
            if (local_p.y < miny)
                miny = local_p.y;
            if (local_p.y > maxy)
                maxy = local_p.y;
            cVec2f newpos = new cVec2f((maxx + minx) * 0.5f, (maxy + miny) * 0.5f);
            pos = pos + rotation.transform(newpos);
            hsize.x = (maxx - minx) * 0.5f;
            hsize.y = (maxy - miny) * 0.5f;
            return this;
        }

        /// <summary>
        /// Adds the other box's four world corners one at a time. The result keeps this box's
        /// orientation, so it encloses the other box but need not be the tightest fit.
        /// </summary>
        cOBox2f add(cOBox2f box)
        {
            add(box.getCorner(0));
            add(box.getCorner(1));
            add(box.getCorner(2));
            add(box.getCorner(3));
            return this;
        }

        cOBox2f add(cAABox2f box)
        {
            add(box.getCorner(0));
            add(box.getCorner(1));
            add(box.getCorner(2));
            add(box.getCorner(3));
            return this;
        }
        public bool overlaps(cOBox2f box)
        {
            return PrimitiveTests2f.IntersectOBBoxOBBox(this, box);
        }

        public bool overlaps(cAABox2f box)
        {
            return PrimitiveTests2f.IntersectOBBoxAABox(this, box);
        }
        /// <summary>
        /// Projects the offset from the centre onto each axis and rejects the point when it lies
        /// beyond the half size. Edges count as inside: with hsize (2,1), identity rotation and pos
        /// (0,0), point (2,0.5) is inside and (2.1,0) is not.
        /// </summary>
        public bool isPointIn(cVec2f point)
        {
            cVec2f d = point - this.pos;

            float dist = cVec2f.Dot(d, this.rotation.xa);
            if (dist < -this.hsize.x || dist > this.hsize.x)
                return false;

            dist = cVec2f.Dot(d, this.rotation.ya);
            if (dist < -this.hsize.y || dist > this.hsize.y)
                return false;


            return true;
        }
    }

    /// <summary>
    /// Three rows xa, ya and za. Because this is a struct, the methods that return this hand back a
    /// copy, and changes made to that copy do not reach the original.
    /// </summary>
    struct cMatrix3f
    {
        cVec3f xa;
        cVec3f ya;
        cVec3f za;
        cMatrix3f(cMatrix4f inm) 
        {
            xa = new cVec3f();
            ya = new cVec3f();
            za = new cVec3f();
        }
        cMatrix3f(cQuatf inq)
        {
            xa = new cVec3f();
            ya = new cVec3f();
            za = new cVec3f();
        }
        /// <summary>
        /// Flat row-major index: index / 3 picks the row and index % 3 the component, so 5 maps to
        /// ya.z.
        /// </summary>
        float at(uint index) { return this[(int)index / 3][(int)index % 3]; }
        /// <summary>
        /// Rows are selected by number 0 to 2; any other index throws System.Exception.
        /// </summary>
        public cVec3f this[int i]
        {
            get {
                switch (i)
                {
                    case (0): return xa;
                    case (1): return ya;
                    case (2): return za;
                    default: throw new System.Exception();
                }   
            }
            set
            {
                switch (i)
                {
                    case (0): xa=value; break;
                    case (1): ya=value; break;
                    case (2): za=value; break;
                    default: throw new System.Exception();
                }
            }
        }
        cMatrix3f setIdentity()
        {
            xa.x = 1; xa.y = 0; xa.z = 0;
            ya.x = 0; ya.y = 1; ya.z = 0;
            za.x = 0; za.y = 0; za.z = 1;

            return this;
        }
        void add(cMatrix3f inm)
        {
        }
        void subtract(cMatrix3f inm)
        {
        }

        cVec3f axisX() { return xa; }
        cVec3f axisY() { return ya; }
        cVec3f axisZ() { return za; }

        cVec3f axisXT() { return new cVec3f(xa.x, ya.x, za.x); }	// use for converting Mat4x4 base to column vectors.
        cVec3f axisYT() { return new cVec3f(xa.y, ya.y, za.y); }
        cVec3f axisZT() { return new cVec3f(xa.z, ya.z, za.z); }

        cVec3f axisXT3() { return new cVec3f(xa.x, ya.x, za.x); }
        cVec3f axisYT3() { return new cVec3f(xa.y, ya.y, za.y); }
        cVec3f axisZT3() { return new cVec3f(xa.z, ya.z, za.z); }
	
        cVec3f axisX3() { return new cVec3f(xa.x, xa.y, xa.z); }	// use for converting Mat3x3 base to column vectors.
        cVec3f axisY3() { return new cVec3f(ya.x, ya.y, ya.z); }
        cVec3f axisZ3() { return new cVec3f(za.x, za.y, za.z); }

        cMatrix3f mult(float inv)
        {
            cMatrix3f m = new cMatrix3f();
            return m;
        }

        /// <summary>
        /// Computes mo = m1 × m2 row by row: row r of mo is row r of m1 weighted over m2's rows, so
        /// an identity m1 gives mo equal to m2.
        /// </summary>
        static void mult(cMatrix3f m1, cMatrix3f m2, out cMatrix3f mo)
        {
            mo = new cMatrix3f();
            mo.xa.x = m1.xa.x * m2.xa.x + m1.xa.y * m2.ya.x + m1.xa.z * m2.za.x;
            mo.xa.y = m1.xa.x * m2.xa.y + m1.xa.y * m2.ya.y + m1.xa.z * m2.za.y;
            mo.xa.z = m1.xa.x * m2.xa.z + m1.xa.y * m2.ya.z + m1.xa.z * m2.za.z;

            mo.ya.x = m1.ya.x * m2.xa.x + m1.ya.y * m2.ya.x + m1.ya.z * m2.za.x;
            mo.ya.y = m1.ya.x * m2.xa.y + m1.ya.y * m2.ya.y + m1.ya.z * m2.za.y;
            mo.ya.z = m1.ya.x * m2.xa.z + m1.ya.y * m2.ya.z + m1.ya.z * m2.za.z;

            mo.za.x = m1.za.x * m2.xa.x + m1.za.y * m2.ya.x + m1.za.z * m2.za.x;
            mo.za.y = m1.za.x * m2.xa.y + m1.za.y * m2.ya.y + m1.za.z * m2.za.y;
            mo.za.z = m1.za.x * m2.xa.z + m1.za.y * m2.ya.z + m1.za.z * m2.za.z;
        }

        cMatrix3f setScale(float x, float y, float z)
        {
            xa.x = x; xa.y = 0; xa.z = 0;
            ya.x = 0; ya.y = y; ya.z = 0;
            za.x = 0; za.y = 0; za.z = z;
            return this;
        }

        /// <summary>
        /// The angle is in radians, as System.Math.Cos and Sin take it; a = π/2 gives ya (0,0,1)
        /// and za (0,-1,0).
        /// </summary>
        cMatrix3f setRotateX(float a)
        {
            float c, s;
            c = (float)System.Math.Cos(a);
            s = (float)System.Math.Sin(a);
            xa.x = 1; xa.y = 0; xa.z = 0;
            ya.x = 0; ya.y = c; ya.z = s;
            za.x = 0; za.y = -s; za.z = c;
            return this;
        }

        cMatrix3f setRotateY(float a)
        {
            float c, s;
            c = (float)System.Math.Cos(a);
            s = (float)System.Math.Sin(a);
            xa.x = c; xa.y = 0; xa.z = -s;
            ya.x = 0; ya.y = 1; ya.z = 0;
            za.x = s; za.y = 0; za.z = c;
            return this;
        }

        cMatrix3f setRotateZ(float a)
        {
            float c, s;
            c = (float)System.Math.Cos(a);
            s = (float)System.Math.Sin(a);

            xa.x = c; xa.y = s; xa.z = 0;
            ya.x = -s; ya.y = c; ya.z = 0;
            za.x = 0; za.y = 0; za.z = 1;
            return this;
        }

        cMatrix3f rotateX(float a)
        {
            return new cMatrix3f();
        }

        cMatrix3f rotateY(float a)
        {
            return new cMatrix3f();
        }

        cMatrix3f rotateZ(float a)
        {
            return new cMatrix3f();
        }

        cMatrix3f scale(float x, float y, float z)
        {
            return new cMatrix3f();
        }

        /// <summary>
        /// Axis-angle rotation; each diagonal term One + t(a² - One) equals C + t·a². For example,
        /// axis (0,0,1) with angle π/2 gives xa (0,1,0), ya (-1,0,0) and za (0,0,1), the same as
        /// setRotateZ(π/2).
        /// </summary>
        cMatrix3f setRotate(cVec3f axis, float angle) 
        {
	        float C = (float)System.Math.Cos(angle);
	        float S = (float)System.Math.Sin(angle);
	        const float One = 1.0f;
	        float t = One-C;

	        float x = axis.x*S, y = axis.z*S, z = axis.x*axis.z, v = axis.x*axis.y;
	        float w = axis.y*axis.z;

	        xa.x = One + t*(axis.x*axis.x - One);
	        xa.y = t * v + y;
	        xa.z = t * z - axis.y * S;

	        ya.x = t * v - y;
	        ya.y = One + t * (axis.y * axis.y - One);
	        ya.z = t * w + x;

	        za.x = t * z + axis.y * S;
	        za.y = t * w - x;
	        za.z = One + t * ( axis.z * axis.z - One );
            
            return this;
        }

        /// <summary>
        /// Cofactor expansion down the first column using at; after setScale(2,3,4) it gives
        /// 2·(3·4) = 24.
        /// </summary>
        float determinant()
        {
            return at(0) * (at(4) * at(8) - at(7) * at(5)) - at(3) * (at(1) * at(8) - at(7) * at(2)) + at(6) * (at(1) * at(5) - at(4) * at(2));
        }

        void invertTo(cMatrix3f outm) 
        {
        }

        cMatrix3f invert()
        {
            return new cMatrix3f();
        }

        cMatrix3f getInverse()
        {
            cMatrix3f m; m = new cMatrix3f();
            invertTo(m);
            return m;
        }

        /// <summary>
        /// Writes the transpose into o: row r of this becomes column r of o.
        /// </summary>
        void transposeTo(ref cMatrix3f o)
        {
            o.xa.x = xa.x; o.ya.x = xa.y; o.za.x = xa.z;
            o.xa.y = ya.x; o.ya.y = ya.y; o.za.y = ya.z;
            o.xa.z = za.x; o.ya.z = za.y; o.za.z = za.z;
        }

        cMatrix3f transpose()
        {
            return new cMatrix3f();
        }

        void transform(cVec3f inv) {}
        
        cVec3f getTransform(cVec3f src)
        {
            return new cVec3f();
        }

        void transform(cVec3f[] pSrc, out cVec3f[] pDest, int count)
        {
            pDest = null;
        }

        cVec3f transformT(cVec3f src)
        {
            return new cVec3f();
        }

        /// <summary>
        /// Each output component is the dot product of the source vector with one row, which
        /// multiplies the vector by the transpose; both arrays need at least count elements.
        /// </summary>
        void transformT(cVec3f[] pSrc, cVec3f[] pDest, int count)
        {
            {
                cVec3f a;
                for(int i=0;i<count;i++)
                {
                    a = pSrc[i];
                    pDest[i].x = a.x*xa.x + a.y*xa.y + a.z*xa.z;	
                    pDest[i].y = a.x*ya.x + a.y*ya.y + a.z*ya.z;	
                    pDest[i].z = a.x*za.x + a.y*za.y + a.z*za.z;
                }
            }
        }

        void orthogonaliseXYZ()
        {
        }

        void orthogonaliseZYX()
        {
        }

        void orthogonaliseYZX()
        {
        }
    }
}
