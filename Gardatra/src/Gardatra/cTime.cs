namespace Gardatra
{
	// <summary>
	// cTime - time conversions.
	// </summary>
	static class cTime
	{
		public static float HertzToDCycles( float hertz ) { return 1.0f / hertz; }
	}
}
