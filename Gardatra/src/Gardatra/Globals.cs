using Microsoft.Xna.Framework;

namespace Gardatra
{
	// <summary>
	// Globals - the scale between screen pixels and physics metres, and the physics collision bits.
	// </summary>
	static class Globals
	{
		public const float gfx2World = 1.0f / 32.0f;
		public const float world2Gfx = 32.0f;

		public const ushort WORLD_COLLISION_BITS = 0x0001;
		public const ushort OBJECT_COLLISION_BITS = 0x0002;
		public const ushort OBJECT_NOT_PLAYER_COLLISION_BITS = 0x0004;
		public const ushort PLAYER_COLLISION_BITS = 0x0008;
		public const ushort OBJECT_PLAYER_COLLISION_MASK = OBJECT_COLLISION_BITS | PLAYER_COLLISION_BITS;
		public const ushort OBJECT_WORLD_PLAYER_COLLISION_MASK = WORLD_COLLISION_BITS | OBJECT_COLLISION_BITS | PLAYER_COLLISION_BITS;

		public const float DEFAULT_RESTITUTION = 0.1f;

		public static Vector2 vec2( cVec2f v ) { return new Vector2( v.x, v.y ); }
	}
}
