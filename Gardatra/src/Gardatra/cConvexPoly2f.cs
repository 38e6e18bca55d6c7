/*
 * Holds a closed polygon as a vertex list plus one cPlane2f per edge, each built from a vertex and
 * the next, wrapping from the last vertex back to the first. Public constructors copy the input
 * and shift it by an offset, optionally scaling it too, then finalise builds the edge planes.
 * Whenever points move, the planes must be rebuilt, as inflate does.
 */
#region using statements

using System.Collections.Generic;

#endregion

namespace Gardatra
{
	class cConvexPoly2f
	{	
		
		private List<cVec2f> points;
		public List<cPlane2f> planes;
		
		private cConvexPoly2f()
		{
		}

		private cConvexPoly2f( cConvexPoly2f src )
		{
			points = new List<cVec2f>(src.points);
			planes = new List<cPlane2f>(src.planes);
		}
		
		private cConvexPoly2f( List<cVec2f> inpoints )
		{
			points = new List<cVec2f>(inpoints);
			finalise();
		}
		
		public cConvexPoly2f( List<cVec2f> inpoints, cVec2f offset )
		{
			points = new List<cVec2f>(inpoints);
			for ( int i=0; i<points.Count; i++ )
				points[i] += offset;
			finalise();
		}
		
		/// <summary>
		/// The offset is added before scaling, so it is scaled too: point (1,0), offset (2,0) and
		/// scale 2 give (6,0).
		/// </summary>
		public cConvexPoly2f( List<cVec2f> inpoints, cVec2f offset, float scale )
		{
			points = new List<cVec2f>(inpoints);
			for (int i=0; i<points.Count; i++)
			{
				points[i] += offset;
				points[i] = points[i]*scale;
			}
			finalise();
		}

		~cConvexPoly2f()
		{
			points = null;
			planes = null;
		}

		private void init( List<cVec2f> inpoints )
		{
			points = new List<cVec2f>(inpoints.Count);
			points.AddRange(inpoints);
			calcPlanes();
		}
		
		private void init( List<cVec2f> inpoints, cVec2f offset )
		{
			points = new List<cVec2f>();
			points.AddRange(inpoints);
			for ( int i=0; i<points.Count; i++ )
				points[i] += offset;
			calcPlanes();
		}
		
		private void add( cVec2f p ) { points.Add(p); }
		
		public List<cVec2f> getPoints() { return points; }
		public int getNumPoints() { return points.Count; }
		
		/// <summary>
		/// Needs at least one point, because on an empty list the closing edge reads points[0] and
		/// throws.
		/// </summary>
		private void calcPlanes()
		{
			planes = new List<cPlane2f>();
			
			int i;
			for ( i=0; i<points.Count-1; i++ )
				planes.Add( new cPlane2f(points[i],points[i+1]) );
			// After the loop i equals Count-1, so this adds the closing edge from the last vertex
			// to the first.
			planes.Add( new cPlane2f(points[i],points[0]) );
		}
		
		private cAABox2f calcAABox()
		{
			cAABox2f box = new cAABox2f();
			box.invalidate();
			foreach ( cVec2f p in points )
				box.add( p );
			return box;
		}
		
		private cOBox2f calcOBox()
		{
			cOBox2f obox = new cOBox2f();
			
			float bestArea = float.MaxValue;
			// Each pass uses the edge from the previous vertex iS to vertex i, beginning with the
			// closing edge, as the box's x axis.
			int iS = points.Count-1;
			
			for ( int i=0; i<points.Count; i++ )
			{
				cVec2f xa = points[i] - points[iS];
				xa.normalise();
				cVec2f ya = new cVec2f( -xa.y, xa.x );
				// Extents can start at zero because the projection origin, the edge's start, is
				// itself a polygon point.
				float minX = 0;
				float minY = 0;
				float maxX = 0;
				float maxY = 0;
				
				for ( int j=0; j<points.Count; j++ )
				{
					cVec2f p = points[j]-points[iS];
					
					float d = cVec2f.Dot( p, xa );
					if ( d < minX ) minX = d;
					if ( d > maxX ) maxX = d;
					
					d = cVec2f.Dot( p, ya );
					if ( d < minY ) minY = d;
					if ( d > maxY ) maxY = d;
				}
				
				float area = (maxX-minX)*(maxY-minY);
				if ( area < bestArea )
				{
					bestArea = area;
					obox.pos = points[iS] + 0.5f * ((minX+maxX)*xa + (minY+maxY)*ya);
					obox.rotation.xa = xa;
					obox.rotation.ya = ya;
				}
				iS = i;
			}
			return obox;
		}
		
		private float calcArea()
		{
			float a = 0f;
			for ( int i=0; i<points.Count; i++ )
			{
				// Shoelace sum over every edge, giving twice the signed area; the unit square in
				// counter-clockwise order gives 2.
				int k = (i+1)%(points.Count);
				a += points[i].x * points[k].y;
				a -= points[i].y * points[k].x;
			}
			return a;
		}
		
		private void inflate( float size )
		{
			for ( int i=0; i<points.Count; i++ )
			{
				cVec2f v = points[i];
				v.normalise();
				points[i] = points[i] + v*size;
			}
			calcPlanes();
		}
		
		private bool calcIsConvex()
		{
			for ( int i=0; i<points.Count-1; i++ )
			{
				// Starts two past i, which skips the edge's own endpoints since they lie on its
				// plane.
				int j = (i+2)%points.Count;
				while ( j!=i )
				{
					if ( !planes[i].isPointBehind( points[j] ) )
						return false;
					j = (j+1)%points.Count;
				}
			}
			return true;
		}
		
		private void finalise()
		{
			calcPlanes();
			calcAABox();
		}
	}

}
