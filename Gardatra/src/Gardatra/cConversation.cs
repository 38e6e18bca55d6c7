namespace Gardatra
{
	// <summary>
	// cConversation - the comic conversations that open each chapter and level.
	// </summary>
	static class cConversation
	{
		public const int N_CHAPTER_ONE = 0;
		public const int N_ONE_INTRO_1 = 1;
		public const int N_ONE_INTRO_2 = 2;
		public const int N_ONE_INTRO_3 = 3;
		public const int N_CHAPTER_TWO = 4;
		public const int N_TWO_INTRO_1 = 5;
		public const int N_CHAPTER_THREE = 6;
		public const int N_THREE_INTRO_1 = 7;
		public const int N_CHAPTER_FOUR = 8;
		public const int N_FOUR_INTRO_1 = 9;
		public const int N_CHAPTER_FIVE = 10;
		public const int N_FIVE_INTRO_1 = 11;
		public const int N_CHAPTER_SIX = 12;
		public const int N_SIX_INTRO_1 = 13;
		public const int N_CHAPTER_SEVEN = 14;
		public const int N_SEVEN_INTRO_1 = 15;
		public const int N_CHAPTER_EIGHT = 16;
		public const int N_EIGHT_INTRO_1 = 17;
		public const int N_CHAPTER_NINE = 18;
		public const int N_NINE_INTRO_1 = 19;
		public const int N_CHAPTER_TEN = 20;
		public const int N_TEN_INTRO_1 = 21;
		public const int N_CHAPTER_ELEVEN = 22;
		public const int N_ELEVEN_INTRO_1 = 23;
	}
}
