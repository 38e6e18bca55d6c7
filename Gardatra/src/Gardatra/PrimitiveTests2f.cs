using System;

namespace Gardatra
{
	// <summary>
	// PrimitiveTests2f - distance and intersection tests between 2D points, segments, planes, boxes and convex polygons.
	// </summary>
	static class PrimitiveTests2f
	{
		// a point is in a convex polygon when it is behind all of its edge planes
		public static bool IntersectPointConvexPoly( cVec2f p, cConvexPoly2f poly )
		{
			foreach ( cPlane2f plane in poly.planes )
			{
				if ( plane.distanceTo( p ) > 0 )
					return false;
			}
			return true;
		}

		public static float SqDistPointOBBox( cOBox2f box, cVec2f p )
		{
			cVec2f d = p - box.pos;
			float sqDist = 0;
			float excess = Excess( cVec2f.Dot( d, box.rotation.xa ), box.hsize.x );
			sqDist += excess * excess;
			excess = Excess( cVec2f.Dot( d, box.rotation.ya ), box.hsize.y );
			sqDist += excess * excess;
			return sqDist;
		}

		public static float DistPointOBBox( cOBox2f box, cVec2f p )
		{
			return (float)Math.Sqrt( SqDistPointOBBox( box, p ) );
		}

		private static float Excess( float dist, float hsize )
		{
			if ( dist < -hsize ) return dist + hsize;
			if ( dist > hsize ) return dist - hsize;
			return 0;
		}

		public static bool IntersectSegPlane( cVec2f a, cVec2f b, cPlane2f plane, out cVec2f p )
		{
			cVec2f ab = b - a;
			float denom = cVec2f.Dot( plane.normal, ab );
			p = a;
			if ( denom == 0 )
				return false;
			float t = ( plane.distance - cVec2f.Dot( plane.normal, a ) ) / denom;
			if ( t < 0 || t > 1 )
				return false;
			p = a + ab * t;
			return true;
		}

		// separating axes: the two axes of each box
		public static bool IntersectOBBoxOBBox( cOBox2f a, cOBox2f b )
		{
			return !Separated( a, b, a.rotation.xa ) && !Separated( a, b, a.rotation.ya )
				&& !Separated( a, b, b.rotation.xa ) && !Separated( a, b, b.rotation.ya );
		}

		public static bool IntersectOBBoxAABox( cOBox2f a, cAABox2f b )
		{
			return IntersectOBBoxOBBox( a, new cOBox2f( b ) );
		}

		private static bool Separated( cOBox2f a, cOBox2f b, cVec2f axis )
		{
			float aMin, aMax, bMin, bMax;
			Project( a, axis, out aMin, out aMax );
			Project( b, axis, out bMin, out bMax );
			return aMax < bMin || bMax < aMin;
		}

		private static void Project( cOBox2f box, cVec2f axis, out float min, out float max )
		{
			min = float.MaxValue;
			max = float.MinValue;
			for ( int i = 0; i < 4; i++ )
			{
				float d = cVec2f.Dot( box.getCorner( i ), axis );
				min = Math.Min( min, d );
				max = Math.Max( max, d );
			}
		}
	}
}
