namespace Gardatra
{
	// The engine's and the game's enumerations that its files use and the engine headers (cEngine.cs) lack.

	internal enum eObjectType
	{
		GAME_OBJECT_TYPE_KEG,
		GAME_OBJECT_TYPE_FIRE_FLASK,
		GAME_OBJECT_TYPE_SUGAR_JAR,
		GAME_OBJECT_TYPE_BANDWAGON,
		GAME_OBJECT_TYPE_BANDSAW_POINTS,
		GAME_OBJECT_TYPE_BANDSAW,
		GAME_OBJECT_TYPE_DYNAMITE,
		GAME_OBJECT_TYPE_GUN_J,
		GAME_OBJECT_TYPE_FAN,
		GAME_OBJECT_TYPE_JET,
		GAME_OBJECT_TYPE_DRILL,
		GAME_OBJECT_TYPE_FIRE_CLOUD,
		GAME_OBJECT_TYPE_TILE_WHEEL_OBJ,
		GAME_OBJECT_TYPE_ROCK_MOVER,
	};

	internal enum eGlaMoverType
	{
		TYPE_NORMAL,
		TYPE_BOUNCING,
		TYPE_LOOP,
		TYPE_MAIN_KEYS,
	};

	internal enum ePathType
	{
		PATH_TYPE_BOUNCE,
		PATH_TYPE_RESET,
		PATH_TYPE_TRIGGER,
	};

	internal enum ePixelValue
	{
		PIXEL_EMPTY,
		PIXEL_SOLID,
		PIXEL_HALFPIPE_45_LEFT,
		PIXEL_HALFPIPE_45_RIGHT,
		PIXEL_PASSABLE_TOP,
	};

	internal enum eStateReturns
	{
		OK = 0,
	};

	internal enum ceRenderModeState
	{
		CE_LIGHTING = ( 1 << 0 ),
	};

	// blend modes and render states share one flags word: blend in the low byte, states above it
	internal enum eBlendMode
	{
		BLEND_NORMAL = ceBlendMode.CE_ALPHA,
		BLEND_ADDITIVE = ceBlendMode.CE_ALPHA_ADD,
	};

	internal enum eRenderState
	{
		RENDER_MIPMAP = ( 1 << 8 ),
	};

	internal enum Particle2DFlags
	{
		MOVE = ( 1 << 0 ),
		GRAVITY = ( 1 << 1 ),
		ROTATE = ( 1 << 2 ),
		ORIENT = ( 1 << 3 ),
		SIZE = ( 1 << 4 ),
		SIZE_VELOCITY = ( 1 << 5 ),
		SIZE_FIZZ = ( 1 << 6 ),
		COLOR_BLEND = ( 1 << 7 ),
		COLOR_BLEND_BACK = ( 1 << 8 ),
		COLOR_FADE = ( 1 << 9 ),
	};

	// the mesh's vertex data, as bits of cMesh's flags
	static class eMeshFlags
	{
		public const uint MESH_POSITIONS = ( 1 << 0 );
		public const uint MESH_NORMALS = ( 1 << 1 );
		public const uint MESH_COLORS = ( 1 << 2 );
		public const uint MESH_INDICIES = ( 1 << 3 );
		public const uint MESH_WEIGHTS = ( 1 << 4 );
		public const uint MESH_2D = ( 1 << 5 );
		public const uint MESH_TEXCOORDS_LIGHTMAP = ( 1 << 6 );
		public const uint MESH_TEXCOORDS_0 = ( 1 << 7 );
	}

	// the pickups' types, as cPickupObject.getType() returns them: 1 sugar, 2 to 5 the keys, 6 on stickers (as cGame.LevelObjects.cs counts them)
	static class eHolePickupType
	{
		public const int HOLE_SUGAR = 1;
		public const int HOLE_KEY_BASE = 2;
		public const int HOLE_KEY_LEFT = HOLE_KEY_BASE;
		public const int HOLE_KEY_RIGHT = HOLE_KEY_BASE + 1;
		public const int HOLE_KEY_UP = HOLE_KEY_BASE + 2;
		public const int HOLE_KEY_DOWN = HOLE_KEY_BASE + 3;
		public const int HOLE_KEY_END = HOLE_KEY_DOWN;
		public const int HOLE_STICKER_BASE = HOLE_KEY_END + 1;
		public const int HOLE_STICKER_END = int.MaxValue;
	}

	// a checkpoint's state, as cRespawnObject.setState() shows it: 0 ready, 1 used (animates), 2 just touched (bursts)
	static class eRespawnActivity
	{
		public const int ACTIVE = 0;
		public const int INACTIVE = 1;
		public const int SENTINEL = 2;
	}

	// drawNumber's alignment flags
	static class num_alignment
	{
		public const uint NUM_CENTRE = 0;
	}

	// drawString's anchor flags
	static class xyz_alignment
	{
		public const uint XYZ_CENTRE = 0;
	}
}
