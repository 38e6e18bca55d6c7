using Box2D.XNA;

namespace Gardatra
{
	// <summary>
	// cContactInfo - A friendly cover for the Box2D contact, with a few
	// extra bit of information.
	// </summary>
	class cContactInfo
	{
		public Box2D.XNA.Contact contact;


		public cRigidBodyController objA;
		public cRigidBodyController objB;
		public cVec2f position;
		public cVec2f normal;
		public cVec2f velocity;
		public bool bTouching; //as opposed to about to hit
		public uint life;
		
		public cContactInfo()
		{
			contact = null;
		}
		
		public cContactInfo( Contact b )
		{
			contact = b;
		}
		
		public static bool operator == ( cContactInfo t, cContactInfo o )
		{ if ( ReferenceEquals( t, null ) || ReferenceEquals( o, null ) ) return ReferenceEquals( t, o ); return t.contact==o.contact; }
		public static bool operator != ( cContactInfo t, cContactInfo o )
		{ if ( ReferenceEquals( t, null ) || ReferenceEquals( o, null ) ) return !ReferenceEquals( t, o ); return t.contact!=o.contact; }
	}
}
