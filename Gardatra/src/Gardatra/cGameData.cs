/*
 * Keeps a player's progress and settings in memory and stores them in the application's isolated
 * storage as one flat binary record. The record holds the format version, the two audio volumes,
 * the screen-flip setting, the flag bits, a fixed block for each of 300 level slots, the
 * achievements, the window value, the skin and the key codes. save writes the fields in a fixed
 * order, and load reads them back in that same order with no markers or lengths between them.
 * Because of this, any change to one method's field list or field sizes must be made in the other
 * as well. The chapter totals and isLevelOpen work on the same level array, which uses fixed index
 * offsets for each chapter.
 */
using System;
using System.Text;
using System.IO.IsolatedStorage;

namespace Gardatra
{
    public class cGameData
    {
        /// <summary>
        /// Written as the first four bytes of every save. save compares it with 2 and 3 to decide
        /// whether the skin and key-code blocks are appended. load reads the stored value and
        /// branches on it.
        /// </summary>
        private int VERSION = 3;
        /// <summary>
        /// Bit set that is changed only through setFlags and written to the save as four bytes.
        /// </summary>
        private uint flags;
        private bool bSkinSet = false;
        /// <summary>
        /// Number of level slots that are saved and loaded. Chapters, survival and challenge levels
        /// share this one array through the offsets below.
        /// </summary>
        private const int MAX_NUM_LEVELS = 300;
        /// <summary>
        /// Number of levels counted per chapter by the getTotal methods, except chapter 1, which
        /// uses CHAPTER_1_TOTAL. It is static and not const, so a change affects every instance.
        /// </summary>
        public static int REAL_NUM_LEVELS = 40;
        /// <summary>
        /// Chapter n starts at index n * 50. isLevelOpen also treats index 50 as a chapter start
        /// that is always open.
        /// </summary>
        public const Int32 CHAPTER_OFFSET = 50;
        public const Int32 SURVIVAL_OFFSET = 200;
        public const Int32 CHALLENGE_OFFSET = 250;

        public const Int32 CHAPTER_1_TOTAL = 10;

        private bool flipScreen;
        /// <summary>
        /// Six key slots, indexed 0 to 5 by getKeyCode. Only format version 3 saves them.
        /// </summary>
        private uint[] keyCodes = new uint[6];

        public const Int32 CHALLENGE_TOTAL = 5;
        private cLevelData[] aLevelData = new cLevelData[MAX_NUM_LEVELS];
        /// <summary>
        /// Sized by the enum's trailing count entry, which gives five slots.
        /// </summary>
        bool[] aAchievements = new bool[(int)eAchievements.NUM_ACHIEVEMENTS];
        private cStormSkinData stormSkin;
        /// <summary>
        /// Builds the defaults a new player has. Every level slot gets a fresh cleared record, with
        /// perfectTime set to 9000. All achievements are false and the skin parts and window value
        /// are zero. If load finds no file, these defaults are what remain.
        /// </summary>
        public cGameData () 
        {
            flags = 0;
            setFlipScreen (false);
            for (int i = 0; i < MAX_NUM_LEVELS; ++i)
            {
                    clearLevelData (i);
            }
            for (int i = 0; i < (int)eAchievements.NUM_ACHIEVEMENTS; ++i)
            {
                    setAchievement (i, false);
            }
            windowed = 0;
            stormSkin = new cStormSkinData ();
            stormSkin.core = 0;
            stormSkin.body = 0;
            stormSkin.cup = 0;
            stormSkin.hair = 0;
            stormSkin.trail = 0;
        }
        ~cGameData ()
        {
        }
        private bool getFlipScreen ()
        {
                return flipScreen;
        }
        private void setFlipScreen (bool flip)
        {
                flipScreen = flip;
        }

        public uint getFlags ()
        {
                return flags;
        }
        /// <summary>
        /// Sets or clears only the bits in newFlags and leaves the other bits untouched. Example:
        /// with flags = 0110, setFlags(0011, true) gives (0110 &amp; 1100) | 0011 = 0111, and
        /// setFlags(0011, false) gives 0100.
        /// </summary>
        public void setFlags (uint newFlags, bool b)
        {
                flags = (flags & ~newFlags) | (b ? newFlags : (uint)0);
        }
        /// <summary>
        /// True only when every bit in test is set, so a test value of zero always returns true.
        /// </summary>
        private bool areFlagsSet (uint test)
        {
                return ((flags & test) == test);
        }

        /// <summary>
        /// CreateFile replaces any existing file with this name. BitConverter writes booleans as
        /// one byte and the 32-bit values as four bytes, in the machine's byte order. With VERSION
        /// at 3 the file is 17 header bytes, 3600 level bytes, 5 achievement bytes, 4 window bytes,
        /// 20 skin bytes and 24 key bytes, which is 3670 bytes in total.
        /// </summary>
        public void save (string file)
        {
                using (IsolatedStorageFile iso = IsolatedStorageFile.GetUserStoreForApplication ())

                using (IsolatedStorageFileStream isoSteam = iso.CreateFile (file)) {
                        if (isoSteam != null) {
                                byte[] buffer = BitConverter.GetBytes (VERSION);
                                isoSteam.Write (buffer, 0, buffer.Length);
                                buffer = BitConverter.GetBytes (GardatraAudio.GetMusicVolume ());
                                isoSteam.Write (buffer, 0, buffer.Length);
                                buffer = BitConverter.GetBytes (GardatraAudio.GetSfxVolume ());
                                isoSteam.Write (buffer, 0, buffer.Length);
                                buffer = BitConverter.GetBytes (getFlipScreen ());
                                isoSteam.Write (buffer, 0, buffer.Length);
                                buffer = BitConverter.GetBytes (flags);
                                isoSteam.Write (buffer, 0, buffer.Length);

                                // Each level takes 12 bytes, in this order: complete (1), score
                                // (4), sugar (1), sticker (1), perfect (1) and perfectTime (4).
                                // load reads back exactly these sizes.
                                for (int i = 0; i < MAX_NUM_LEVELS; ++i) {                                        
                                        cLevelData data = getLevelData (i);
                                        buffer = BitConverter.GetBytes (data.bComplete);
                                        isoSteam.Write (buffer, 0, buffer.Length);
                                        buffer = BitConverter.GetBytes (data.score);
                                        isoSteam.Write (buffer, 0, buffer.Length);
                                        buffer = BitConverter.GetBytes (data.bSugar);
                                        isoSteam.Write (buffer, 0, buffer.Length);
                                        buffer = BitConverter.GetBytes (data.bSticker);
                                        isoSteam.Write (buffer, 0, buffer.Length);
                                        buffer = BitConverter.GetBytes (data.bPerfect);
                                        isoSteam.Write (buffer, 0, buffer.Length);
                                        buffer = BitConverter.GetBytes (data.perfectTime);
                                        isoSteam.Write (buffer, 0, buffer.Length);
                                }
                                // Writes five entries, the same count as
                                // eAchievements.NUM_ACHIEVEMENTS.
                                for (int i = 0; i < 5; i++) {
                                        buffer = BitConverter.GetBytes (getAchievement (i));
                                        isoSteam.Write (buffer, 0, buffer.Length);
                                }
                                buffer = BitConverter.GetBytes (windowed);
                                isoSteam.Write (buffer, 0, buffer.Length);
                                if (VERSION >= 2) {
                                        cStormSkinData skin = getStormSkin ();
                                        buffer = BitConverter.GetBytes (skin.core);
                                        isoSteam.Write (buffer, 0, buffer.Length);
                                        buffer = BitConverter.GetBytes (skin.body);
                                        isoSteam.Write (buffer, 0, buffer.Length);
                                        buffer = BitConverter.GetBytes (skin.cup);
                                        isoSteam.Write (buffer, 0, buffer.Length);
                                        buffer = BitConverter.GetBytes (skin.hair);
                                        isoSteam.Write (buffer, 0, buffer.Length);
                                        buffer = BitConverter.GetBytes (skin.trail);
                                        isoSteam.Write (buffer, 0, buffer.Length);
                                }
                                if (VERSION >= 3) {
                                        for (uint i = 0; i < 6; ++i) {
                                                buffer = BitConverter.GetBytes (keyCodes [i]);
                                                isoSteam.Write (buffer, 0, buffer.Length);
                                        }
                                }
                        }
                }
        }

        /// <summary>
        /// Convenience overload that also applies the stored volumes to GardatraAudio.
        /// </summary>
        public void load (string file)
        {
                load (file, true);
        }
        /// <summary>
        /// When the file does not exist, the method does nothing and the current in-memory values
        /// stay as they are. When bInitialised is false, the volume values are read and thrown
        /// away, so the stream still lines up with the fields that follow. Any field read replaces
        /// the current value, level records are replaced by new objects, and key codes are read
        /// only when the stored version is 3.
        /// </summary>
        public void load (string file, bool bInitialised)
        {
                using (IsolatedStorageFile iso = IsolatedStorageFile.GetUserStoreForApplication()) {

                        if (iso.FileExists(file)) {

                                using (IsolatedStorageFileStream isoSteam = iso.OpenFile(file, System.IO.FileMode.Open)) {
                                        if (isoSteam != null) {
                                                // One four-byte buffer is reused for every read.
                                                // One-byte reads overwrite only byte 0, and
                                                // ToBoolean looks only at that byte, so any nonzero
                                                // value reads as true.
                                                byte[] buffer = new byte[4];
                                                isoSteam.Read (buffer, 0, 4);
                                                int ver = BitConverter.ToInt32 (buffer, 0);
                                                // Each volume is read as a four-byte
                                                // single-precision value.
                                                if (bInitialised) {
                                                        isoSteam.Read (buffer, 0, 4);
                                                        GardatraAudio.SetMusicVolume (BitConverter.ToSingle (buffer, 0));
                                                        isoSteam.Read (buffer, 0, 4);
                                                        GardatraAudio.SetSfxVolume (BitConverter.ToSingle (buffer, 0));

                                                } else {
                                                        isoSteam.Read (buffer, 0, 4);
                                                        isoSteam.Read (buffer, 0, 4);
                                                }
                                                // One byte, because save wrote the flip setting with
                                                // GetBytes of a bool.
                                                isoSteam.Read (buffer, 0, 1);
                                                setFlipScreen (BitConverter.ToBoolean (buffer, 0));
                                                isoSteam.Read (buffer, 0, 4);
                                                flags = BitConverter.ToUInt32 (buffer, 0);

                                                // Builds a new record for each slot, in the same
                                                // field order and sizes that save uses.
                                                for (int i = 0; i < MAX_NUM_LEVELS; ++i) {
                                                        cLevelData data = new cLevelData ();
                                                        isoSteam.Read (buffer, 0, 1);
                                                        data.bComplete = BitConverter.ToBoolean (buffer, 0);
                                                        isoSteam.Read (buffer, 0, 4);
                                                        data.score = BitConverter.ToInt32 (buffer, 0);
                                                        isoSteam.Read (buffer, 0, 1);
                                                        data.bSugar = BitConverter.ToBoolean (buffer, 0);
                                                        isoSteam.Read (buffer, 0, 1);
                                                        data.bSticker = BitConverter.ToBoolean (buffer, 0);
                                                        isoSteam.Read (buffer, 0, 1);
                                                        data.bPerfect = BitConverter.ToBoolean (buffer, 0);
                                                        isoSteam.Read (buffer, 0, 4);
                                                        data.perfectTime = BitConverter.ToUInt32 (buffer, 0);
                                                        setLevelData (i, data);
                                                }
                                                for (int i = 0; i < 5; ++i) {
                                                        isoSteam.Read (buffer, 0, 1);
                                                        setAchievement (i, BitConverter.ToBoolean (buffer, 0));
                                                }
                                                isoSteam.Read (buffer, 0, 4);
                                                windowed = BitConverter.ToUInt32 (buffer, 0);
                                                // A version 2 file ends with the five skin values.
                                                // For version 1 neither branch runs, so the skin and
                                                // key codes keep their current values.
                                                if (ver == 2) {
                                                        cStormSkinData skin = new cStormSkinData ();
                                                        isoSteam.Read (buffer, 0, 4);
                                                        skin.core = BitConverter.ToInt32 (buffer, 0);
                                                        isoSteam.Read (buffer, 0, 4);
                                                        skin.body = BitConverter.ToInt32 (buffer, 0);
                                                        isoSteam.Read (buffer, 0, 4);
                                                        skin.cup = BitConverter.ToInt32 (buffer, 0);
                                                        isoSteam.Read (buffer, 0, 4);
                                                        skin.hair = BitConverter.ToInt32 (buffer, 0);
                                                        isoSteam.Read (buffer, 0, 4);
                                                        skin.trail = BitConverter.ToInt32 (buffer, 0);
                                                        setStormSkin (skin);
                                                }
                                                // A version 3 file has the same skin block followed
                                                // by six four-byte key codes.
                                                if (ver == 3) {
                                                        cStormSkinData skin = new cStormSkinData ();
                                                        isoSteam.Read (buffer, 0, 4);
                                                        skin.core = BitConverter.ToInt32 (buffer, 0);
                                                        isoSteam.Read (buffer, 0, 4);
                                                        skin.body = BitConverter.ToInt32 (buffer, 0);
                                                        isoSteam.Read (buffer, 0, 4);
                                                        skin.cup = BitConverter.ToInt32 (buffer, 0);
                                                        isoSteam.Read (buffer, 0, 4);
                                                        skin.hair = BitConverter.ToInt32 (buffer, 0);
                                                        isoSteam.Read (buffer, 0, 4);
                                                        skin.trail = BitConverter.ToInt32 (buffer, 0);
                                                        setStormSkin (skin);
                                                        for (uint i = 0; i < 6; ++i) {
                                                                isoSteam.Read (buffer, 0, 4);
                                                                keyCodes [i] = BitConverter.ToUInt32 (buffer, 0);
                                                        }
                                                }
                                        }
                                }
                        }
                }
        }

        /// <summary>
        /// No range check on a. Valid indexes are 0 to 4, and any other value lets the array throw.
        /// </summary>
        public void setAchievement (int a, bool b)
        {
                aAchievements[a] = b;
        }

        public bool getAchievement (int a)
        {
                return aAchievements[a];
        }


        public cLevelData getLevelData (int level)
        {
                return aLevelData[level];
        }
        public void setLevelData (int level, cLevelData data)
        {
                aLevelData[level] = data;
        }
        /// <summary>
        /// Replaces the slot with a new record that marks the level as not complete and not
        /// collected, and sets perfectTime to 9000. That 9000 also feeds into getTotalPerfectTime
        /// for every level not yet played.
        /// </summary>
        private void clearLevelData (int level)
        {
                aLevelData[level] = new cLevelData();
                aLevelData[level].bComplete = false;
                aLevelData[level].score = 0;
                aLevelData[level].bSugar = false;
                aLevelData[level].bSticker = false;
                aLevelData[level].bPerfect = false;
                aLevelData[level].perfectTime = 9000;
        }
        
        /// <summary>
        /// Indexes 0 and 50 are always open. Any other level is open only when the slot just before
        /// it is complete, so level 51 depends on 50. Passing 0 or a negative value other than 0
        /// reaches index level - 1, and the array throws there.
        /// </summary>
        public bool isLevelOpen(int level)
        {
                if (level == 0 || level == CHAPTER_OFFSET) {
                        return true;
                } else {
                        if (!aLevelData [level - 1].bComplete) {
                                return false;
                        }
                }
                return true;
        }


        /// <summary>
        /// Counts levels with sugar collected from index chapter * 50 over the next `end` slots.
        /// Chapter 0 covers 0 to 39, chapter 1 covers 50 to 59 and chapter 2 covers 100 to 139. The
        /// sibling totals below use the same range logic.
        /// </summary>
        public uint getTotalSuger (int chapter)
        {
                int start = chapter * CHAPTER_OFFSET;
                int end = REAL_NUM_LEVELS;
                if (chapter == 1) {
                        end = CHAPTER_1_TOTAL;
                }

                uint total = 0;
                for (int i = start; i < start + end; ++i) {
                        cLevelData data = getLevelData (i);
                        if (data.bSugar) {
                                total++;
                        }
                }
                return total;
        }
        /// <summary>
        /// Same range as getTotalSuger, counting levels that have the sticker flag set.
        /// </summary>
        public uint getTotalSticker (int chapter)
        {
                int start = chapter * CHAPTER_OFFSET;
                int end = REAL_NUM_LEVELS;
                if (chapter == 1) {
                        end = CHAPTER_1_TOTAL;
                }

                uint total = 0;
                for (int i = start; i < start + end; ++i) {
                        cLevelData data = getLevelData (i);
                        if (data.bSticker) {
                                total++;
                        }
                }
                return total;
        }
        /// <summary>
        /// Same range as getTotalSuger, counting levels that have the perfect flag set.
        /// </summary>
        public uint getTotalPerfect (int chapter)
        {
                int start = chapter * CHAPTER_OFFSET;
                int end = REAL_NUM_LEVELS;
                if (chapter == 1) {
                        end = CHAPTER_1_TOTAL;
                }

                uint total = 0;
                for (int i = start; i < start + end; ++i) {
                        cLevelData data = getLevelData (i);
                        if (data.bPerfect) {
                                total++;
                        }
                }
                return total;
        }
        /// <summary>
        /// Adds up perfectTime over the chapter's range, so levels never played add their default
        /// of 9000. Example: an untouched chapter 1 gives 10 * 9000 = 90000.
        /// </summary>
        public uint getTotalPerfectTime (int chapter)
        {
                int start = chapter * CHAPTER_OFFSET;
                int end = REAL_NUM_LEVELS;
                if (chapter == 1) {
                        end = CHAPTER_1_TOTAL;
                }

                uint total = 0;
                for (int i = start; i < start + end; ++i) {
                        cLevelData data = getLevelData (i);
                        total += data.perfectTime;
                }
                return total;
        } 

        /// <summary>
        /// Saved and loaded as four bytes after the achievements.
        /// </summary>
        private uint windowed;
        private uint getWindowed ()
        {
                return windowed;
        }
        private void setWindowed (uint w)
        {
                windowed = w;
        }

        private bool getStormSkinSet ()
        {
                return bSkinSet;
        }

        /// <summary>
        /// Returns the stored object itself, so changes made through it show up in the next save.
        /// </summary>
        public cStormSkinData getStormSkin ()
        {
                return stormSkin;
        }
        public void setStormSkin (cStormSkinData skin)
        {
                stormSkin = skin;
        }
        /// <summary>
        /// Valid codes are 0 to 5, and other values make the array throw.
        /// </summary>
        public uint getKeyCode (uint code)
        {
                return keyCodes [code];
        }
        private void setKeyCode (uint code, uint key)
        {
                keyCodes [code] = key;
        }
        /// <summary>
        /// Bit 0, meant to be passed to setFlags and checked against getFlags.
        /// </summary>
        public const uint FLAG_SPLASH = 0x00000001;
        /// <summary>
        /// The members number 0 to 4, and NUM_ACHIEVEMENTS is the count of 5 that sizes the
        /// achievement array.
        /// </summary>
        public enum eAchievements {
                ACHIEVEMENT_NO_KEY = 0,
                ACHIEVEMENT_2_SUGAR,
                ACHIEVEMENT_NO_BACK,
                ACHIEVEMENT_NO_JUMP,
                ACHIEVEMENT_NO_SUGER,
                NUM_ACHIEVEMENTS
        };

}
}
