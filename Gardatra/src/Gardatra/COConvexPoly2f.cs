/*
 * Places a convex polygon in the world with a position and a rotation, and maps points between
 * world and local space. toWorld rotates and then adds pos. toLocal undoes these steps in reverse
 * order: it subtracts pos first and then applies transformT.
 */
namespace Gardatra
{
	class cOConvexPoly2f
	{
		private cVec2f		pos;
		private cMatrix2f	rotation;
		private cConvexPoly2f poly;

		private cOConvexPoly2f()
		{ poly = null; }
		
		private cOConvexPoly2f( cConvexPoly2f ipoly )
		{
			pos.clear();
			rotation.setIdentity();
			poly = ipoly;	
		}
		
		private cOConvexPoly2f( cVec2f ipos, float angle, cConvexPoly2f ipoly )
		{ set( ipos, angle, ipoly ); }
		
		~cOConvexPoly2f()
		{
			poly = null;	
		}

		private void set( cVec2f ipos, float angle, cConvexPoly2f ipoly )
		{
			pos = ipos;
			rotation.setRotation( angle );
			poly = ipoly;	
		}

		private void rotate( float angle )
		{ rotation.rotate(angle); }
		
		private cVec2f toLocal( cVec2f wpos )
		{
			return rotation.transformT( wpos - pos );
		}
		
		private cVec2f toWorld( cVec2f lpos )
		{
			return rotation.transform( lpos ) + pos;
		}
	}
}
