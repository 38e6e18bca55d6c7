/*
 * Public-field data holders for five integer skin part choices and for one level's saved
 * completion flags, score and perfect time.
 */
namespace Gardatra
{
    public class cStormSkinData
    {
        public int hair;
        public int body;
        public int core;
        public int trail;
        public int cup;
        public cStormSkinData() { }
    }

    // Holds the saved completion information for each level    
    public class cLevelData
    {
        public bool bComplete;
        public int score;
        public bool bSugar;
        public bool bSticker;
        public bool bPerfect;
        public uint perfectTime;

        public cLevelData() { }
    }
}
