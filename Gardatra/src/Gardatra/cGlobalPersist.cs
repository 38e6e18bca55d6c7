namespace Gardatra
{
	// <summary>
	// cGlobalPersist - the level keys the player carries, as bits of cGame's key set (one bit a coloured key).
	// </summary>
	static class cGlobalPersist
	{
		public const uint KEY_LEFT = (uint)eKeyType.KEY_RED;
		public const uint KEY_RIGHT = (uint)eKeyType.KEY_GREEN;
		public const uint KEY_UP = (uint)eKeyType.KEY_BLUE;
		public const uint KEY_DOWN = (uint)eKeyType.KEY_YELLOW;
	}
}
