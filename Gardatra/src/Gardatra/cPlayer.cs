namespace Gardatra
{
	// <summary>
	// cPlayer - the player's hole (zone) types, as bits of cStorm.getHoleType().
	// </summary>
	static class cPlayer
	{
		public enum eControllerHoleType
		{
			HOLE_MOVE = ePlayerHoleType.PLAYER_HOLE_MOVE_ZONE,
			HOLE_BOOST = ePlayerHoleType.PLAYER_HOLE_CONTROL_ZONE,
			HOLE_TILT = ePlayerHoleType.PLAYER_HOLE_FOLLOW_ZONE,
		}
	}
}
