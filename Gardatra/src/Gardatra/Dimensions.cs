namespace Gardatra
{
	// <summary>
	// Dimensions - the size of the game's view, in screen pixels.
	// </summary>
	static class Dimensions
	{
		public const int VIEW_WIDTH = GardatraSystem.GAMEWIDTH;
	}
}
