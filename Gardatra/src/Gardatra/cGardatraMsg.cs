/*
 * Holds one message passed between handlers: a numeric id, an integer or float parameter, a text
 * and an optional source object. Fields are set only during construction. Each constructor sets
 * some of them and leaves the rest at their defaults, so a float-carrying message reads 0 from
 * getParami and an int-carrying one reads 0 from getParamf.
 */
namespace Gardatra
{
    class cGardatraMsg
    {
        private int id;
        private int parami;
        private float paramf;
        private string text;
        private cGardatraObj pSrcObject;

        /// <summary>
        /// The text stays null here, unlike the (id, param) constructor, which sets it to an empty
        /// string.
        /// </summary>
        public cGardatraMsg()
        { id = 0; parami = 0; }
        
        /// <summary>
        /// This is a shallow copy: the new message shares the same text string and source object
        /// reference.
        /// </summary>
        public cGardatraMsg(cGardatraMsg inv)
        { copyFrom(inv); }
        
        public cGardatraMsg(string s)
        { id = 0; parami = 0; text = s; }
        
        public cGardatraMsg(string s, cGardatraObj pSrc)
        { id = 0; parami = 0; text = s; pSrcObject = pSrc; }
        
        public cGardatraMsg(string s, cGardatraObj pSrc, int _param)
        { id = 0; parami = _param; text = s; pSrcObject = pSrc; }
        
        public cGardatraMsg(int _id, string s, cGardatraObj pSrc)
        { id = _id; parami = 0; text = s; pSrcObject = pSrc; }
        
        public cGardatraMsg(int _id, string s, cGardatraObj pSrc, int _param)
        { id = _id; parami = _param; text = s; pSrcObject = pSrc; }
        
        public cGardatraMsg(string s, float param)
        { id = 0; paramf = param; text = s; }
        
        public cGardatraMsg(int _id, string s, float param)
        { id = _id; paramf = param; text = s; }
        
        public cGardatraMsg(int _id, int _param)
        { id = _id; parami = _param; text = ""; }
        
        private cGardatraMsg(int _id, int _param, string t)
        { id = _id; parami = _param; text = t; }
        
        private cGardatraMsg(int _id, float _param)
        { id = _id; paramf = _param; text = ""; }
        
        private cGardatraMsg(int _id, float _param, string t)
        { id = _id; paramf = _param; text = t; }
        
        private cGardatraMsg(int _id, string t)
        { id = _id; parami = 0; text = t; }
        
        ~cGardatraMsg()
        { text = null; pSrcObject = null; }

       private void copyFrom(cGardatraMsg inv)
        {
            id = inv.id;
            parami = inv.parami;
            paramf = inv.paramf;
            text = inv.text;
            pSrcObject = inv.pSrcObject;
        }
        
        public string getText()
        { return text; }
        
        public int getParami()
        { return parami; }
        
        /// <summary>
        /// Returns the upper 16 bits of parami; for example, parami 0x00030005 gives 3 here and 5
        /// from getParamLo. The mask keeps the result in 0..65535 even when parami is negative, so
        /// -1 yields 65535.
        /// </summary>
        private int getParamHi()
        { return ((parami >> 16) & 0xffff); }
        
        private int getParamLo()
        { return (parami & 0xffff); }
        
        public int getID()
        { return id; }
        
        public float getParamf()
        { return paramf; }
        
        private cGardatraObj getSrcObject()
        { return pSrcObject; }
    };
}
