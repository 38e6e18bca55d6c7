/*
 * Word-wraps a string into lines for one font and a maximum pixel width, storing each line with
 * its vertical offset in lines and accumulating the total height. The constructors set the font
 * and width and then call format. format measures each character's advance plus kerning against
 * the next character and ends the line once a width limit is passed. For Japanese and Chinese it
 * can break between any two characters; otherwise it breaks only at a space, LF or CR after
 * looking ahead through the next word. format appends to lines without clearing it, so calling it
 * again keeps the earlier lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Gardatra
{
    class cFormatedText
    {
        cFont pFont;
        int maxWidth;
        int formatedWidth;
        int formatedHeight;

        public List<cFormattedLine> lines = new List<cFormattedLine>();

        /// <summary>
        /// pFont stays null here, so setFont must be called before format, which reads the font
        /// immediately.
        /// </summary>
        public cFormatedText() { maxWidth = int.MaxValue; pFont = null; }

        public cFormatedText(cFont pfont,int width, string text) 
        { 
            setFont(pfont); 
            setMaxWidth(width); 
            // Uses the font's own line height for the line spacing.
            format(text, pFont.GetLineHeight()); 
        }

        public cFormatedText(cFont pfont,int width, string text, int lineHeight) 
        { 
            setFont(pfont); 
            setMaxWidth(width); 
            format(text, lineHeight); 
        }

        ~cFormatedText() 
        { 
            pFont = null;

            for (int i = 0; i < lines.Count(); i++)
            {
                lines[i] = null;
            }

            lines.Clear();

            lines = null;
        }

        public void setFont(cFont font) { pFont = font; }

        public cFont getFont() { return pFont; }

        public void setMaxWidth(int width) { maxWidth = width; }

        public void format(string text, int lineHeight)
        {
            float ascent = 0;

            ascent += pFont.getAscent();

            formatedWidth = 0; formatedHeight = 0;
            int curWidth = 0;
            int numLines = 0;
            string newLine = "";

            for (int iter = 0; iter < text.Length; iter++)
            {
                // Characters the font has no data for are dropped from the output, except '\n',
                // which the final else branch turns into a forced line break.
                sCharData charData = pFont.FindCharData(text[iter]);

                if (charData != null)
                {
                    newLine += text[iter];

                    // Control characters (code below 32) are kept in the line text but add no
                    // width.
                    if (charData.charCode >= 32)
                        curWidth += (int)charData.advance;

                    if (text.Length > iter + 1 && text[iter + 1] != '\n' && text[iter + 1] != '\r')
                    {
                        // The next character's font index selects the entry at index * 2 in this
                        // character's kerning table. An index of 0 adds nothing, and no kerning is
                        // applied before a line break.
                        uint index = pFont.FindCharIndex(text[iter + 1]);

                        if (index != 0)
                            curWidth += charData.kerning[(int)index * 2 + 0];
                    }

                    // Check for centre end line (Japanese)
                    if (GardatraSystem.getLanguage() == eLanguage.LNG_JA || GardatraSystem.getLanguage() == eLanguage.LNG_ZH || GardatraSystem.getLanguage() == eLanguage.LNG_ZHT)
                    {
                        // In CJK text the current character ends the line if adding the next
                        // character's advance would pass maxWidth. With maxWidth 100, curWidth 90
                        // and a next advance of 12, the check gives 102, so a break happens here.
                        int checkWidth = curWidth;
                        if (text.Length > iter + 1 && text[iter + 1] != '\n' && text[iter + 1] != '\r')
                        {
                            sCharData nextCharData = pFont.FindCharData(text[iter + 1]);
                            if (nextCharData != null)
                            {
                                checkWidth += (int)nextCharData.advance;
                            }
                        }

                        if (checkWidth > maxWidth)
                        {
                            // start new line
                            lines.Add(new cFormattedLine(newLine, new cVec2f(0.0f, formatedHeight)));
                            newLine = "";

                            formatedHeight += lineHeight;
                            curWidth = 0; numLines++;
                        }
                    }
                    else
                    {
                        // Outside CJK, a break is considered only on a space, LF or CR. If the
                        // width already exceeds maxWidth, the line is emitted including this
                        // separator.
                        if (charData.charCode == 32 || charData.charCode == 10 || charData.charCode == 13) // space or line feed or CR
                        {
                            if (curWidth > maxWidth)
                            {
                                // start new line
                                lines.Add(new cFormattedLine(newLine, new cVec2f(0.0f, formatedHeight)));
                                newLine = "";

                                formatedHeight += lineHeight;
                                curWidth = 0; numLines++;
                            }
                            else
                            {
                                // Measures the following word into checkWidth, leaving curWidth
                                // untouched. If that word would pass maxWidth, the line ends at
                                // this separator and the word moves to the next line. With
                                // maxWidth 100, curWidth 80 and a next word 25 wide, the check
                                // gives 105 and the line breaks.
                                int checkWidth = curWidth;
                                int iter2 = iter + 1;
                                bool exitLoop = false;

                                while (exitLoop == false && text.Length > iter2)
                                {
                                    sCharData charData2 = pFont.FindCharData(text[iter2]);

                                    // A character with no font data ends the lookahead, as a word
                                    // boundary would.
                                    if (charData2 == null)
                                    {
                                        if (checkWidth > maxWidth)
                                        {
                                            // start new line
                                            lines.Add(new cFormattedLine(newLine, new cVec2f(0.0f, formatedHeight)));
                                            newLine = "";

                                            formatedHeight += lineHeight;
                                            curWidth = 0; numLines++;
                                            exitLoop = true;
                                        }
                                        else
                                        {
                                            // just end the checking..
                                            exitLoop = true;
                                        }
                                    }
                                    else if (charData2.charCode == 32 || text.Length == iter2 + 1 || charData2.charCode == 10 || charData2.charCode == 13)
                                    {
                                        // end of the word
                                        if (text.Length == iter2 + 1 && charData2.charCode > 32)
                                            checkWidth += (int)charData2.advance;

                                        if (checkWidth > maxWidth)
                                        {
                                            // start new line
                                            lines.Add(new cFormattedLine(newLine, new cVec2f(0.0f, formatedHeight)));
                                            newLine = "";

                                            formatedHeight += lineHeight;
                                            curWidth = 0; numLines++;
                                            exitLoop = true;
                                        }
                                        else
                                        {
                                            // just end the checking..
                                            exitLoop = true;
                                        }
                                    }
                                    else
                                    {
                                        if (charData2.charCode >= 32)
                                            checkWidth += (int)charData2.advance;

                                        if (text.Length > iter2 + 1 && text[iter2 + 1] != '\n' && text[iter2 + 1] != '\r')
                                        {
                                            uint index = pFont.FindCharIndex(text[iter2 + 1]);

                                            if (index != 0)
                                                checkWidth += charData2.kerning[(int)index * 2 + 0];
                                        }

                                        // The lookahead can break as soon as the partial word
                                        // passes the limit, without reaching the word's end.
                                        if (checkWidth > maxWidth)
                                        {
                                            // start new line
                                            lines.Add(new cFormattedLine(newLine, new cVec2f(0.0f, formatedHeight)));
                                            newLine = "";

                                            formatedHeight += lineHeight;
                                            curWidth = 0; numLines++;
                                            exitLoop = true;
                                        }
                                    }

                                    iter2++;
                                }
                            }
                        }
                    }
                }
                else if (text[iter] == '\n')
                {
                    // start line
                    lines.Add(new cFormattedLine(newLine, new cVec2f(0.0f, formatedHeight)));
                    formatedHeight += lineHeight;
                    curWidth = 0; numLines++;
                    newLine = "";
                }
            }

            // Leftover text becomes the last line. Text ending in '\n' therefore adds no empty
            // line, and formatedHeight counts only the lines actually emitted.
            if (newLine.Length > 0)
            {
                lines.Add(new cFormattedLine(newLine, new cVec2f(0.0f, formatedHeight)));
                formatedHeight += lineHeight;
            }
        }

        public int getHeight() { return formatedHeight; }
    }
}
