/*
 * Represents a 2D line as a normal and a distance, where points on the line satisfy dot(point,
 * normal) = distance. Signed distances and a three-way classification tell which side a point lies
 * on.
 */
namespace Gardatra
{
    class cPlane2f
    {
		public cVec2f normal;
		public float distance;

        public cPlane2f()
        {
        }

        public cPlane2f( cVec2f inormal, float d )
        {		
		  normal = inormal;
		  distance = d;
        }
	
        public cPlane2f( cVec2f pointa, cVec2f pointb )
        {		
		  // The edge direction is rotated with rotate270 and normalised. The distance is then
		  // pointa projected onto that normal.
		  normal = pointb - pointa;
		  normal.rotate270();
		  normal.normalise();
		  distance = normal.dot( pointa );
	    }

        ~cPlane2f(){}

		public void normalise()
		{
			normal.normalise();
		}
		public float distanceTo( cVec2f point )
		{
			return point.dot( normal ) - distance;
		}
		
		public float distanceToN( cVec2f point )
		{
			// Divides by the normal's squared length, so the result equals distanceTo when the
			// normal has unit length.
			return ( point.dot( normal ) - distance ) / normal.dot( normal );
		}
		public bool isPointBehind( cVec2f point )
		{
			return (distanceTo( point ) < 0);
		}
		/// <summary>
		/// Example: with normal (0,1) and distance 2, point (3,5) gives 5 - 2 = 3 and returns 1.
		/// Values within 1e-05 of zero count as on the line.
		/// </summary>
		public int classifyPoint( cVec2f point )
		{
			float d = distanceTo( point );

			if ( d < -1e-05f )
			{
				return -1;//eBEHIND;
			}
			else if ( d > 1e-05f )
			{
				return 1;//eINFRONT;
			}
			return 0;//eON;
		}
	}
}
