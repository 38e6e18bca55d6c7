/*
 * Declares the kinds of level zones, the conditions that fire them, and LevelInfo, a per-level
 * record built through its constructors.
 */
namespace Gardatra
{
    /// <summary>
    /// Numbered 0 to 15 in order. Values 0 through 14 match the bit positions in ePlayerHoleType,
    /// for example HOLE_CONTROL_ZONE is 14 and PLAYER_HOLE_CONTROL_ZONE is 1 &lt;&lt; 14.
    /// HOLE_SMOKE has no counterpart there.
    /// </summary>
    internal enum eHoleType
    {
	    HOLE_INVALID,
	    HOLE_UP,
	    HOLE_DOWN,
	    HOLE_FIRE,
	    HOLE_DEATH,
	    HOLE_TRIGGER,
	    HOLE_END,
	    HOLE_RIGHT,
	    HOLE_LEFT,
	    HOLE_CAMERA,
	    HOLE_UP_DYNAMIC,
	    HOLE_FOLLOW_ZONE,
	    HOLE_MOVE_ZONE,
	    HOLE_RAIN,
	    HOLE_CONTROL_ZONE,
        HOLE_SMOKE,
    };

    internal enum eZoneTrigger
    {
        /// <summary>
        /// Values 0 to 3, with TRIGGER_NONE as the default 0.
        /// </summary>
        TRIGGER_NONE,
        TRIGGER_ENTER,
        TRIGGER_EXIT,
        TRIGGER_ENTER_OR_EXIT,
    };

    internal struct LevelInfo
    {
        public string map;
        public string mapName;
        public int trackNumber1;
        public int trackNumberUnder;
        public bool bFadeMusicIn;
        public int level;
        public int chapterConversation;
        public int introConversation;
        public int altLevel;

        /// <summary>
        /// Chains to the full constructor with altLevel set to -1.
        /// </summary>
        public LevelInfo(int lvl, int chapter, int intro, string name) : this(lvl, chapter, intro, -1, name) { }

        public LevelInfo(int lvl, int chapter, int intro, int alt, string name)
        {
            // A struct constructor must assign every field before returning. map, both track
            // numbers and bFadeMusicIn start as null, 0 and false.
            map = null;
            mapName = name;
            trackNumber1 = 0;
            trackNumberUnder = 0;
            bFadeMusicIn = false;
            level = lvl;
            chapterConversation = chapter;
            introConversation = intro;
            altLevel = alt;
        }
    };
}
