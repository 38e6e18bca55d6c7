using Box2D.XNA;
using Microsoft.Xna.Framework;

namespace Gardatra
{
	// <summary>
	// cRayTraceCallback - keeps the nearest fixture a world ray cast hits, among those its bit and mask let through.
	// </summary>
	class cRayTraceCallback
	{
		public Fixture m_fixture;
		public Vector2 m_point;
		public Vector2 m_normal;
		private ushort bit = 0xFFFF;
		private ushort mask = 0xFFFF;

		public void setBit( ushort b ) { bit = b; }
		public void setMask( ushort m ) { mask = m; }

		public float callback( Fixture fixture, Vector2 point, Vector2 normal, float fraction )
		{
			Filter filter;
			fixture.GetFilterData( out filter );
			if( ( filter.categoryBits & mask ) == 0 || ( filter.maskBits & bit ) == 0 )
			{
				return -1.0f;
			}
			m_fixture = fixture;
			m_point = point;
			m_normal = normal;
			return fraction;
		}
	}
}
