/*
 * Holds two shared integer limits as constants, one for touches and one for keys.
 */
namespace Gardatra
{
	class GardatraDefines
	{
		public const int MAX_SUPPORTED_TOUCHES = 5;
		
		public const int CE_KEY_MAX = 68;
	}
}
