/*
 * Triangulates a simple polygon by ear clipping and writes the triangles as index triples into the
 * caller's list. The public triangulate stores the vertices in the static contour fields, which
 * area and snip read, so calls must not overlap. It orders the vertex indices counter-clockwise by
 * the sign of area, then repeatedly cuts off a vertex whose triangle with its neighbours is convex
 * and empty, until only three remain.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;

namespace Gardatra
{
    static class Triangulate
    {
        static cVec2f[] contour;
        static int contourSize;

        /// <summary>
        /// Shoelace formula, positive for counter-clockwise order with y up: the unit square
        /// (0,0),(1,0),(1,1),(0,1) sums to 2 and returns 1.
        /// </summary>
        private static float area()
        {
            int n = contourSize;
            float A = 0.0f;
            for (int p = n - 1, q = 0; q < n; p = q++)
            {
                A += contour[p].x * contour[q].y - contour[q].x * contour[p].y;
            }
            return (A * 0.5f);
		}
		
        /// <summary>
        /// For a counter-clockwise triangle, P lies inside or on an edge when all three edge cross
        /// products are non-negative.
        /// </summary>
        private static bool insideTriangle(float Ax, float Ay,
                                             float Bx, float By,
                                             float Cx, float Cy,
                                             float Px, float Py)
        {
            float ax, ay, bx, by, cx, cy, apx, apy, bpx, bpy, cpx, cpy;
            float cCROSSap, bCROSScp, aCROSSbp;

            ax = Cx - Bx;  ay = Cy - By;
            bx = Ax - Cx;  by = Ay - Cy;
            cx = Bx - Ax;  cy = By - Ay;
            apx = Px - Ax;  apy = Py - Ay;
            bpx = Px - Bx;  bpy = Py - By;
            cpx = Px - Cx;  cpy = Py - Cy;

            aCROSSbp = ax*bpy - ay*bpx;
            cCROSSap = cx*apy - cy*apx;
            bCROSScp = bx*cpy - by*cpx;

            return ((aCROSSbp >= 0.0f) && (bCROSScp >= 0.0f) && (cCROSSap >= 0.0f));
        }

        private static bool snip(int u, int v, int w, int n, int[] V)
        {
            int p;
            float Ax, Ay, Bx, By, Cx, Cy, Px, Py;

            Ax = contour[V[u]].x;
            Ay = contour[V[u]].y;

            Bx = contour[V[v]].x;
            By = contour[V[v]].y;

            Cx = contour[V[w]].x;
            Cy = contour[V[w]].y;

            // Rejects the ear when ABC turns clockwise or is nearly degenerate, because cutting it
            // would leave a triangle outside the polygon or one with no area.
            if (0.0000000001f > (((Bx - Ax) * (Cy - Ay)) - ((By - Ay) * (Cx - Ax))))
                return false;

            // Any other remaining vertex inside the candidate triangle, or on its edge, also
            // rejects it.
            for (p = 0; p < n; p++)
            {
                if ((p == u) || (p == v) || (p == w)) continue;
                float Px2 = contour[V[p]].x;
                float Py2 = contour[V[p]].y;
                if (insideTriangle(Ax, Ay, Bx, By, Cx, Cy, Px2, Py2))
                    return false;
            }
            return true;
        }

        public static bool triangulate(List<cVec2f> contour, List<int> outIndices)
        {
            return triangulate(contour.ToArray(), contour.Count, outIndices);
        }
        private static bool triangulate(cVec2f[] pContour, int numVerts, List<int> outIndices)
        {
            contour = (pContour);
            contourSize = (numVerts);

            /* allocate and initialize list of Vertices in polygon */

            int n = contourSize;
            if (n < 3) return false;

            int[] V = new int[n];

            /* we want a counter-clockwise polygon in V */
            if (0.0f < area())
                for (int v = 0; v < n; v++) V[v] = v;
            else
                for (int v = 0; v < n; v++) V[v] = (n - 1) - v;

            int nv = n;

            /*  remove nv-2 Vertices, creating 1 triangle every time */
            int count = 2 * nv; /* error detection */
            int numIndices = 0;

            // Walks round the remaining polygon; count allows 2*nv tries without finding an ear
            // before giving up, and on failure the triangles already added stay in outIndices.
            for (int m = 0, v = nv - 1; nv > 2; )
            {
                /* if we loop, it is probably a non-simple polygon */
                if (0 >= (count--))
                {
                    //** Triangulate: ERROR - probable bad polygon!
                    return false;
                }

                /* three consecutive vertices in current polygon, <u,v,w> */
                int u = v; if (nv <= u) u = 0;     /* previous */
                v = u + 1; if (nv <= v) v = 0;     /* new v    */
                int w = v + 1; if (nv <= w) w = 0;     /* next     */

                // Indices are written as positions in the original contour, so a square yields two
                // triangles and six indices.
                if (snip(u, v, w, nv, V.ToArray()))
                {
                    int a, b, c;

                    /* true names of the vertices */
                    a = V[u]; b = V[v]; c = V[w];

                    /* output triangle */
                    outIndices.Add(a); outIndices.Add(b); outIndices.Add(c);
                    numIndices++;


                    /* remove v from remaining polygon */
                    for (int s = v, t = v + 1; t < nv; s++, t++) V[s] = V[t]; nv--;

                    /* resest error detection counter */
                    count = 2 * nv;
                }
            }
            return true;
        }
    }
}
