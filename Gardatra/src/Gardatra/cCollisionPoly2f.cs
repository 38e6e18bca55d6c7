/*
 * Holds a 2D polygon as an ordered ring of points and answers whether a point lies inside it.
 * finalise builds one edge plane per consecutive point pair, then a binary partition tree of the
 * edge segments, then the bounds and radius. The planes must exist before the tree, because the
 * tree build classifies points against them. isPointIn rejects by bounds and then walks the tree
 * by the sign of each node's plane test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace Gardatra
{
    /// <summary>
    /// One edge piece: planei indexes planes and is kept after splitting; pointa and pointb index
    /// points.
    /// </summary>
    class cSeg
    {
        public int planei;
        public int pointa;
        public int pointb;

        public cSeg(int p, int a, int b)
        {
            planei = p; pointa = a; pointb = b;
        }
    }
    /// <summary>
    /// Tree node whose seg plane divides space: back holds segments behind it, front those in
    /// front, and null marks a leaf on that side.
    /// </summary>
    class ctn
    {
        public cSeg seg;
        public ctn front;
        public ctn back;

        public ctn(cSeg p)
        {
            seg = p; front = null; back = null;
        }
        ~ctn()
        {
            seg = null; front = null; back = null;
        }
    }
    class cCollisionPoly2f
    {
        /// <summary>
        /// Stored by reference, not copied, so the constructors' offset and scale edits, and any
        /// split points the tree build appends, land in the caller's list.
        /// </summary>
        public List<cVec2f> points;
        public List<cPlane2f> planes = new List<cPlane2f>();
        public List<cSeg> segs = new List<cSeg>();
        private cAABox2f bounds = new cAABox2f();
        public ctn tree;
        private float radius;
        private float radiusSq;

        public cCollisionPoly2f()
        {
            tree = null;
            radius = radiusSq = 0;
        }
        public cCollisionPoly2f(List<cVec2f> inpoints)
        {
            points = inpoints;
            tree = null;
            finalise();
        }
        public cCollisionPoly2f(List<cVec2f> inpoints, cVec2f offset)
        {
            points = inpoints;
            tree = null;
            for (int i = 0; i < points.Count; ++i)
                points[i] = points[i] + offset;
            finalise();
        }
        public cCollisionPoly2f(List<cVec2f> inpoints, cVec2f offset, float scale)
        {
            points = inpoints;
            tree = null;
            for (int i = 0; i < points.Count; ++i)
            {
                // The offset is added before scaling, so a point (1,0) with offset (1,0) and scale
                // 2 becomes (4,0).
                points[i] = points[i] + offset;
                points[i] = points[i] * scale;
            }

            finalise();
        }

        ~cCollisionPoly2f()
        {
            points = null;
            for (int i = 0; i < planes.Count(); i++)
                planes[i] = null;

            planes.Clear(); planes = null;

            for (int i = 0; i < segs.Count(); i++)
                segs[i] = null;
            segs.Clear(); segs = null;



            tree = null;
            bounds = null;
        }

        private void init(List<cVec2f> inpoints)
        {
            points.Clear();
            points.AddRange(inpoints);
            finalise();
        }
        private void init(List<cVec2f> inpoints, cVec2f offset)
        {
            points.Clear();
            points.AddRange(inpoints);
            for (int i = 0; i < points.Count; ++i)
                points[i] = points[i] + offset;

            finalise();
        }

        private void add(cVec2f p)
        {
            points.Add(p);
        }

        private List<cVec2f> getPoints()
        {
            return points;
        }
        private List<cPlane2f> getPlanes()
        {
            return planes;
        }
        /// <summary>
        /// Returns the stored box itself, so changes made by the caller alter the box isPointIn
        /// tests; calcAABox builds a fresh one.
        /// </summary>
        public cAABox2f getBounds()
        {
            return bounds;
        }
        public int getNumPoints()
        {
            return points.Count;
        }
        public cAABox2f calcAABox()
        {
            cAABox2f result = new cAABox2f();
            result.invalidate();
            foreach (cVec2f v in points)
                result.add(v);
            return result;
        }
        /// <summary>
        /// For each edge j→i, projects every point relative to point j onto the edge direction and
        /// its perpendicular, and keeps the extent with the least area. For the square
        /// (0,0),(1,0),(1,1),(0,1), the first edge, (0,1) to (0,0), gives extents 0..1 on both
        /// axes, area 1 and centre (0.5,0.5).
        /// </summary>
        private cOBox2f calcOBox()
        {
            cOBox2f obox = new cOBox2f();
            float area = float.MaxValue;
            int i = 0, j = points.Count - 1;

            // i starts at 0 and j at the last index, so the first axis is the closing edge and
            // each later j is the previous i.
            for (; i < points.Count; j = i, i++)
            {
                cVec2f dir = points[i] - points[j];		//build our axis
                dir.normalise();						//normalise it
                cVec2f left = new cVec2f(-dir.y, dir.x);	//get a perpindicular vector

                //calculate the extremities of our points
                float minU = 0, minV = 0, maxU = 0, maxV = 0;
                int k; cVec2f d; float s;
                // The extents can start at zero because point j itself projects to 0 on both axes.
                for (k = 0; k < points.Count; k++)
                {
                    d = points[k] - points[j];	//vector of jth points to point on poly
                    s = cVec2f.Dot(d, dir);	//project onto probe vector
                    if (s < minU) minU = s;	//record max and mins
                    if (s > maxU) maxU = s;
                    s = cVec2f.Dot(d, left);	//project onto perpindicular vector
                    if (s < minV) minV = s;	//record max and mins
                    if (s > maxV) maxV = s;
                }
                //now calculate the area of the 'sheared' rectangle
                float te = (maxU - minU) * (maxV - minV);
                if (te < area)
                {
                    area = te;
                    // The centre is point j moved to the midpoint of both extents along dir and
                    // left.
                    obox.pos = points[j] + 0.5f * ((minU + maxU) * dir + (minV + maxV) * left);
                    obox.rotation.xa = dir;
                    obox.rotation.ya = left;
                }

            }
            return obox;
        }
        /// <summary>
        /// Shoelace sum without the halving, so it returns twice the signed area: the unit square
        /// listed counter-clockwise, (0,0),(1,0),(1,1),(0,1), gives 2, and the reverse order gives
        /// -2.
        /// </summary>
        private float calcArea()
        {
            float rv = 0.0f;
            int i, j;
            for (i = 0; i < points.Count; i++)
            {
                j = (i + 1) % points.Count;
                rv += points[i].x * points[j].y;
                rv -= points[i].y * points[j].x;
            }
            return rv;
        }
        private void finalise()
        {
            calcPlanes();
            calcTris();
            calcBounds();
            // The radius is the greatest distance of any point from the local origin, not from the
            // polygon's centre, and is measured after the tree build, so it includes split points.
            radiusSq = 0;
            foreach (cVec2f v in points)
                radiusSq = Math.Max(radiusSq, cVec2f.Dot(v, v));
            radius = (float)Math.Sqrt(radiusSq);
        }
        public float getRadius()
        {
            return radius;
        }
        private float getRadiusSq()
        {
            return radiusSq;
        }

        /// <summary>
        /// Plane i runs from point i to point i+1, and the last plane closes the ring to point 0;
        /// this needs at least one point.
        /// </summary>
        private void calcPlanes()
        {
            planes.Clear();
            for (int i = 0; i < points.Count - 1; i++)
                planes.Add(new cPlane2f(points[i], points[i + 1]));
            planes.Add(new cPlane2f(points[points.Count - 1], points[0]));
        }
        private void calcTris()
        {
            List<cSeg> list = new List<cSeg>();

            for (int i = 0; i < points.Count - 1; i++)
                list.Add(createSeg(i, i, i + 1));

            list.Add(createSeg(points.Count - 1, points.Count - 1, 0));
            tree = new ctn(list[0]);
            list.RemoveAt(0);

            thing(tree, list);
        }
        private void calcBounds()
        {
            bounds.invalidate();
            foreach (cVec2f v in points)
                bounds.add(v);
        }
        /// <summary>
        /// Partitions cur against node's plane into front and back, cutting crossing segments at
        /// the plane. Each non-empty side then takes its first segment as the child node and
        /// recurses with the rest.
        /// </summary>
        private void thing(ctn node, List<cSeg> cur)
        {
            List<cSeg> back = new List<cSeg>();
            List<cSeg> front = new List<cSeg>();

            while (cur.Count > 0)
            {
                cSeg next = cur[0];
                cVec2f pa = points[next.pointa];
                cVec2f pb = points[next.pointb];

                int c1 = planes[node.seg.planei].classifyPoint(pa);
                int c2 = planes[node.seg.planei].classifyPoint(pb);

                // An endpoint exactly on the plane (0) follows the other endpoint, so a segment
                // touching the plane at one end is not split; a segment with both ends on the
                // plane matches no branch and goes to neither side.
                if ((c1 >= 0 && c2 > 0) || (c1 > 0 && c2 >= 0))
                {
                    //on front
                    front.Add(next);
                }
                else if ((c1 <= 0 && c2 < 0) || (c1 < 0 && c2 <= 0))
                {
                    //on back
                    back.Add(next);
                }
                else if ((c1 < 0) && (c2 >= 0))
                {
                    // With pa behind, the intersection is appended to points and shared, giving
                    // back piece pa→new and front piece new→pb, both keeping the original planei;
                    // the next branch mirrors this.
                    cVec2f newpoint;
                    if (PrimitiveTests2f.IntersectSegPlane(pa, pb, planes[node.seg.planei], out newpoint))
                        points.Add(newpoint);
                    int newindex = points.Count - 1;

                    back.Add(createSeg(next.planei, next.pointa, newindex));
                    front.Add(createSeg(next.planei, newindex, next.pointb));
                    deleteSeg(next);
                }
                else if ((c2 < 0) && (c1 >= 0))
                {
                    cVec2f newpoint;
                    if (PrimitiveTests2f.IntersectSegPlane(pa, pb, planes[node.seg.planei], out newpoint))
                        points.Add(newpoint);
                    int newindex = points.Count - 1;
                    front.Add(createSeg(next.planei, next.pointa, newindex));
                    back.Add(createSeg(next.planei, newindex, next.pointb));
                    deleteSeg(next);
                }
                cur.RemoveAt(0);
            }


            if (back.Count > 0)
            {
                node.back = new ctn(back[0]);
                back.RemoveAt(0);
                thing(node.back, back);
            }

            if (front.Count > 0)
            {
                node.front = new ctn(front[0]);
                front.RemoveAt(0);
                thing(node.front, front);
            }
        }

        private cSeg createSeg(int p, int a, int b)
        {
            cSeg rval = new cSeg(p, a, b);
            segs.Add(rval);
            return rval;
        }
        private void deleteSeg(cSeg p)
        {
            segs.Remove(p);
        }


        /// <summary>
        /// Points on or behind a plane descend to back, and a missing back child means inside;
        /// points in front descend to front, and a missing front child means outside.
        /// </summary>
        public bool isPointIn(cVec2f p)
        {
            if (!bounds.isPointIn(p)) return false;

            ctn cur = tree;
            while (cur != null)
            {
                if (planes[cur.seg.planei].classifyPoint(p) <= 0)
                {
                    if (cur.back != null)
                        cur = cur.back;
                    else
                        return true;
                }
                else
                {
                    if (cur.front != null)
                        cur = cur.front;
                    else
                        return false;
                }
            }
            return false;
        }
    }
}
