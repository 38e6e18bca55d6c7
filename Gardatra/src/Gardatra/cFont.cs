/*
 * Loads a bitmap font from a binary glyph file and a texture, then measures text with it. Load
 * reads a header and one record per glyph: texture rectangle, draw offset, advance and a kerning
 * row. While reading, it derives the font's ascent, descent and line height. Once the texture is
 * present it gives each glyph a sprite cut from that texture and its array index. It then builds a
 * char-code dictionary, which FindCharData and FindCharIndex use. GetStringDimensions and
 * monoSpaceNumbers both depend on that dictionary and on the index-based kerning layout.
 */
namespace Gardatra
{

    using System.Collections.Generic;
    using System.Linq;
    using Microsoft.Xna.Framework.Graphics;

    /// <summary>
    /// Per-glyph record filled by cFont.Load, with pixel values converted to float vectors; the
    /// sprite is only created when the font texture loaded.
    /// </summary>
    public class sCharData
    {
        /// <summary>
        /// The finalizer only drops the sprite and kerning references.
        /// </summary>
        ~sCharData()
        {
            sprite = null;
            kerning = null;
        }
        /// <summary>
        /// Position of this glyph in cFont.m_pCharData, which FindCharIndex returns. It is assigned
        /// only inside Load's texture branch, so it stays 0 when the texture did not load.
        /// </summary>
        public uint index;
        public uint charCode;
        public cVec2f texPos;
        public cVec2f dimensions;
        public cVec2f drawOffset;
        public uint advance;
        /// <summary>
        /// Two signed bytes per glyph in the font (numChars * 2), in file order; the shown readers
        /// use only the even slot 2 * index of the following glyph as the pair adjustment.
        /// </summary>
        public sbyte[] kerning;
        public float tx, ty, tw, th;
        /// <summary>
        /// Sprite sharing the font texture, sized to dimensions and positioned at texPos.
        /// </summary>
        public cSprite sprite;

        public sCharData()
        {
            kerning = null;
        }
    }

    //=========================================================================
    // struct sOffset
    // ----------------------------------------------------------------------
    // helper struct for offsets
    // ----------------------------------------------------------------------
    struct sOffset
    {
        public uint w, h;
        public sOffset(uint iw, uint ih)
        {
            w = iw;
            h = ih;
        }
    }

    //=========================================================================
    // class cFont
    // ----------------------------------------------------------------------
    // Font class for loading/unloading
    // ----------------------------------------------------------------------
    public class cFont : cResource
    {
        /// <summary>
        /// The first uint of the data file must equal this value or Load returns null;
        /// FONT_VERSION1 is the lowest version Load accepts.
        /// </summary>
        const uint FONT_MAGIC = 0x544E4643;
        const uint FONT_VERSION1 = 1;
        const uint FONT_VERSION2 = 2;

        Texture2D m_pImage = null;
        uint m_numChars = 0;
        /// <summary>
        /// Glyphs in file order; the kerning rows and index refer to positions in this array.
        /// </summary>
        sCharData[] m_pCharData = null;
        int m_lineHeight = 0;
        int m_descent = 0;
        int m_ascent = 0;

        /// <summary>
        /// Lookup keyed by the char code truncated to 16 bits; when two glyphs share the low 16
        /// bits, the later one in the file wins.
        /// </summary>
        public Dictionary<ushort, sCharData> m_pOrderedCharData;
        cFont()
        {
            m_pOrderedCharData = new Dictionary<ushort, sCharData>();
        }

        /// <summary>
        /// Finalizer that releases the texture, glyph and lookup references; it does not dispose
        /// the texture.
        /// </summary>
        ~cFont()
        {
            if (m_pImage != null)
                m_pImage = null;
            if (m_pCharData != null)
            {
                for (int i = 0; i < m_pCharData.Count<sCharData>(); i++)
                {
                    m_pCharData[i] = null;
                }
                m_pCharData = null;
            }
            if (m_pOrderedCharData != null)
            {
                for (int i = 0; i < m_pOrderedCharData.Count; i++)
                {
                    m_pOrderedCharData[m_pOrderedCharData.ElementAt(i).Key] = null;
                }
                m_pOrderedCharData.Clear();
                m_pOrderedCharData = null;
            }
        }

        /// <summary>
        /// After base disposal, empties every glyph slot and the lookup, so FindCharData returns
        /// null and FindCharIndex returns 0 for any code afterwards.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();

            if (m_pCharData != null)
            {
                for (int i = 0; i < m_pCharData.Count<sCharData>(); i++)
                {
                    m_pCharData[i] = null;
                }
            }
            if (m_pOrderedCharData != null)
            {
                for (int i = 0; i < m_pOrderedCharData.Count; i++)
                {
                    m_pOrderedCharData[m_pOrderedCharData.ElementAt(i).Key] = null;
                }
                m_pOrderedCharData.Clear();
            }
        }

        /// <summary>
        /// Parses the glyph file at data and the texture at gfx, returning null on a wrong magic or
        /// a version below 1. A failing read throws out of Load after the finally has disposed the
        /// resource file.
        /// </summary>
        public static cFont Load(string data, string gfx)
        {
            cFont pFont = null;
            cResourceFile resFileData = new cResourceFile(data);
            try
            {

            // archive version
            uint magic = 0;
            magic = resFileData.ReadUInt32();
            if (magic != FONT_MAGIC)
            {
                return null;
            }

            uint version = 0;
            version = resFileData.ReadUInt32();
            if (version < FONT_VERSION1) return null;

            pFont = new cFont();

            pFont.m_numChars = resFileData.ReadUInt32();
            // One record per glyph as given by the count in the file; a count of 0 yields an empty
            // font with zero ascent, descent and line height.
            pFont.m_pCharData = new sCharData[pFont.m_numChars];
            for (uint i = 0; i < pFont.m_numChars; ++i)
            {
                pFont.m_pCharData[i] = new sCharData();
                sCharData pCharData = pFont.m_pCharData[i];
                // Each record holds the kerning against every glyph, two bytes per pair, so the
                // file size grows with numChars squared.
                pCharData.kerning = new sbyte[pFont.m_numChars * 2];
                pCharData.charCode = resFileData.ReadUInt32();
                pCharData.texPos = new cVec2f();
                pCharData.texPos.x = resFileData.ReadInt32();
                pCharData.texPos.y = resFileData.ReadInt32();
                pCharData.dimensions = new cVec2f();
                pCharData.dimensions.x = resFileData.ReadInt32();
                pCharData.dimensions.y = resFileData.ReadInt32();
                pCharData.drawOffset = new cVec2f();
                pCharData.drawOffset.x = resFileData.ReadInt32();
                int offsetY = resFileData.ReadInt32();
                pCharData.drawOffset.y = offsetY;
                // Ascent is the largest vertical draw offset, starting from 0, so it is never
                // negative.
                if ((int)pCharData.drawOffset.y > pFont.m_ascent)
                    pFont.m_ascent = (int)pCharData.drawOffset.y;
                // Descent is the lowest glyph bottom relative to the baseline. Example:
                // drawOffset.y 12 and height 16 give negH -4, so descent becomes -4 if nothing
                // reaches lower.
                int negH = (int)(pCharData.drawOffset.y - pCharData.dimensions.y);
                if (negH < pFont.m_descent)
                    pFont.m_descent = negH;
                pCharData.advance = resFileData.ReadUInt32();
                for (int j = 0; j < pFont.m_numChars * 2; ++j)
                {
                    pCharData.kerning[j] = resFileData.ReadSByte();
                }
            }
            // With ascent 12 and descent -4 the line height is 16, the span from the highest glyph
            // top to the lowest glyph bottom.
            pFont.m_lineHeight = pFont.m_ascent - pFont.m_descent;

            // Texture loading happens after all glyph metrics are read; a null texture leaves
            // sprites null and indices 0 but still returns the font.
            pFont.m_pImage = cResourceSet.LoadTexture(gfx);
            if (pFont.m_pImage != null)
            {
                for (uint i = 0; i < pFont.m_numChars; ++i)
                {
                    sCharData pCharData = pFont.m_pCharData[i];
                    pCharData.sprite = new cSprite();
                    pCharData.sprite.pImage = pFont.m_pImage;
                    pCharData.sprite.width = (int)pCharData.dimensions.x;
                    pCharData.sprite.height = (int)pCharData.dimensions.y;
                    pCharData.sprite.calcTextureCoords((int)pCharData.texPos.x, (int)pCharData.texPos.y);
                    pCharData.index = i;
                }
            }

            // build an ordered list for faster lookups
            for (uint i = 0; i < pFont.m_numChars; i++)
            {
                uint charCode = pFont.m_pCharData[i].charCode;
                // Filled last so that every record is complete before it can be looked up.
                pFont.m_pOrderedCharData[(ushort)charCode] = pFont.m_pCharData[i];
            }
            }
            finally
            {
                // The resource file is closed on every path, including the early null returns.
                resFileData.Dispose();
            }

            return pFont;
        }

        //=========================================================================
        // GetStringWidth()
        // ----------------------------------------------------------------------
        // Get font string length
        // ----------------------------------------------------------------------
        public uint GetStringWidth(char[] buf)
        {
            return GetStringDimensions(buf).w;
        }

        //=========================================================================
        // GetStringHeight()
        // ----------------------------------------------------------------------
        // Get font string height
        // ----------------------------------------------------------------------
        uint GetStringHeight(char[] buf) { return GetStringDimensions(buf).h; }

        //=========================================================================
        // SetLineHeight()
        // ----------------------------------------------------------------------
        // Set line height
        // ----------------------------------------------------------------------
        void SetLineHeight(uint h) { m_lineHeight = (int)h; }

        //=========================================================================
        // GetStringDimensions()
        // ----------------------------------------------------------------------
        // Get string dimensions
        // ----------------------------------------------------------------------
        sOffset GetStringDimensions(char[] buf)
        {
            // Sums advances and kerning over the buffer. A '\n' adds one line height to h, and
            // codes below ' ' add no advance. w is never reset at a newline, so it totals the
            // whole buffer.
            uint w = 0, h = 0;

            for (int i = 0; i < buf.Length; i++)
            {
                sCharData pCurData = FindCharData(buf[i]);
                // Characters missing from the font contribute neither advance nor kerning.
                if (pCurData == null)
                    continue;
                if (pCurData.charCode == '\n')
                    h += (uint)m_lineHeight;
                else if (pCurData.charCode >= ' ')
                    w += pCurData.advance;
                // Adds the kerning from this glyph's row for the next character. A next character
                // missing from the font maps to index 0, so glyph 0's pair value is used.
                if ((i + 1) < buf.Length)
                {
                    uint index = FindCharIndex(buf[i + 1]);
                    w += (uint)pCurData.kerning[index * 2];
                }
            }

            // Height always includes one line, so a buffer without '\n' returns m_lineHeight and
            // each '\n' adds another.
            return new sOffset(w, (uint)m_lineHeight + h);
        }

        //=========================================================================
        // GetLineHeight(), GetDescent(), GetAscent()
        // ----------------------------------------------------------------------
        // Get font line height, ascent, or descent
        // ----------------------------------------------------------------------
        public int GetLineHeight() { return m_lineHeight; }

        public int getDescent() { return m_descent; }

        public int getAscent() { return m_ascent; }

        /// <summary>
        /// Since Load sets line height to ascent minus descent, this equals the ascent unless
        /// SetLineHeight changed it.
        /// </summary>
        int getHeight() { return m_lineHeight + m_descent; }

        Texture2D getImage() { return m_pImage; }

        public sCharData FindCharData(uint charCode)
        {
            if (m_pOrderedCharData.ContainsKey((ushort)charCode))
            {
                return m_pOrderedCharData[(ushort)charCode];
            }

            return null;
        }

        /// <summary>
        /// Returns the glyph's array index, or 0 when the code is absent or its entry is null,
        /// which is the same as the first glyph's index.
        /// </summary>
        public uint FindCharIndex(uint charCode)
        {
            if (m_pOrderedCharData.ContainsKey((ushort)charCode))
            {
                if (m_pOrderedCharData[(ushort)charCode] != null)
                {
                    return m_pOrderedCharData[(ushort)charCode].index;
                }
                else
                {
                    return 0;
                }
            }
            else
            {
                return 0;
            }

        }

        /// <summary>
        /// Makes digits '0' to '9' equally wide. It raises each digit's advance to the largest
        /// digit advance, shifts the glyph right by half the added width to centre it, and zeroes
        /// kerning between digit pairs.
        /// </summary>
        void monoSpaceNumbers()
        {
            int maxAdvance = 0;
            for (uint i = 0; i < 10; i++)
            {
                uint index1 = FindCharIndex((uint)'0' + i);
                for (uint j = 0; j < 10; j++)
                {
                    uint index2 = FindCharIndex((uint)'0' + j);
                    // Only index1 drives the maximum; after the loops maxAdvance is the widest
                    // advance among the ten digit glyphs.
                    maxAdvance = System.Math.Max((int)m_pCharData[index1].advance, maxAdvance);
                }
            }
            for (uint i = 0; i < 10; i++)
            {
                uint charCode = FindCharIndex((uint)'0' + i);
                int posOffset = maxAdvance - (int)m_pCharData[charCode].advance;
                m_pCharData[charCode].advance = (uint)maxAdvance;
                // Example: advance 8 with maximum 10 gives posOffset 2, so the glyph moves right
                // by 1 and stays centred in its wider cell.
                m_pCharData[charCode].drawOffset.x += (posOffset >> 1);
                for (uint j = 0; j < 10; j++)
                {
                    uint charCodeOther = FindCharIndex((uint)'0' + j);
                    // Index shifted left by one equals index * 2, the even kerning slot that
                    // GetStringDimensions reads.
                    m_pCharData[charCode].kerning[charCodeOther << 1] = 0;
                }
            }
        }
    }
}
