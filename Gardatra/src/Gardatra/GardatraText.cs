/*
 * Loads localized text from a resource file of language sections and numbered parts, and splits
 * one part into a list of strings. LoadPartStringArray is the public entry point. It calls
 * ReadInPartString, which reads the whole file as UTF-8 and finds the '^' label whose number
 * (ended by '~') equals the language. Inside that section it finds the '#' label matching the part
 * and returns the text after it, up to the next '~'. ReadString scans each delimited field, and
 * LoadString is a separate plain whole-file reader.
 */
using System;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using Microsoft.Xna.Framework.GamerServices;

using IO = System.IO;

namespace Gardatra
{ 
    class GardatraText
    {

        /// <summary>
        /// Appends each character read from the stream until the stream's position reaches its
        /// length. An unreadable stream gives an empty string.
        /// </summary>
        private static string LoadString(string fileName)
        {
            string returnString = "";
            cResourceFile resFile = new cResourceFile(fileName);

            if (resFile.BaseStream.CanRead == false)
                return returnString;

            while (resFile.BaseStream.Position < resFile.BaseStream.Length)
            {
                char c = resFile.ReadChar();
                returnString += c;
            }

            resFile.Close();

            return returnString;
        }

        private static string ReadInPartString(string fileName, byte languageNum, UInt16 part)
        {
            

            string partString = "";

            cResourceFile resFile = null;          
            string filestring;
            byte[] loadedBytes;

            try
            {
                resFile = new cResourceFile(fileName);
                long position = resFile.BaseStream.Position;
                loadedBytes = resFile.ReadBytes((int)resFile.BaseStream.Length);

                filestring = System.Text.Encoding.UTF8.GetString(loadedBytes, 0, loadedBytes.Length);
                resFile.Close();
            }
            catch (GameUpdateRequiredException)
            {
                // Show the quit game error;
                cMainGame.get().GameUpdateExceptionHappened();
                return null;
            }
            catch (Exception)
            {
                return null;
            }

            string tempString;

            bool bFound = false;
            int i = 0;

            // find part string
            for (; i < filestring.Length && bFound == false; i++)
            {
                // ReadString returns how many characters precede '~', so the sum leaves i on the
                // label's last digit and the loop's i++ moves it onto '~'. For "^12~", i goes 0 →
                // 2 → 3. Labels must be decimal integers, because int.Parse throws otherwise.
                if (filestring[i] == '^')
                {
                    i += ReadString(filestring.Substring(i + 1), out tempString, '~');
                    if (int.Parse(tempString) == languageNum)
                        bFound = true;
                }
            }

            if (bFound == true)
            {
                bFound = false;

                // The search stops at the next '^', so a part is only found inside the chosen
                // language's section. Once found, i again rests on the '~' that closes the part
                // number.
                for (; i < filestring.Length && bFound == false && filestring[i] != '^'; i++)
                {
                    if (filestring[i] == '#')
                    {
                        i += ReadString(filestring.Substring(i + 1), out tempString, '~');
                        int partNum = int.Parse(tempString);
                        if (partNum == part)
                            bFound = true;
                    }
                }

                if (bFound)
                {
                    // For "^1~#3~Hello|World~" with language 1 and part 3, this reads
                    // "Hello|World". A missing language or part leaves partString as "".
                    i += ReadString(filestring.Substring(i + 1), out partString, '~');
                }
            }


            return partString;
        }

        /// <summary>
        /// Returns the count of characters before the first terminator, or the whole length if
        /// there is none. Callers add this count to their own index.
        /// </summary>
        private static int ReadString(string file, out string readChars, char terminator)
        {
            readChars = "";

            int c;
            for (c = 0; c < file.Length; c++)
            {
                if (file[c] == terminator)
                    break;

                readChars += file[c];
            }

            return c;
        }

        /// <summary>
        /// Returns null for a failed read or an empty part. Otherwise it returns one entry per
        /// '|'-separated piece, so there are always pipes + 1 entries. "A||B" gives "A", "", "B",
        /// and a trailing '|' gives a trailing empty entry.
        /// </summary>
        public static List<string> LoadPartStringArray(string fileName, byte languageNum, UInt16 part)
        {
            string partString = ReadInPartString(fileName, languageNum, part);

            if (partString == null || partString.Length == 0)
                return null;

            // count colons
            int colonCount = 1;

            int i = 0;
            for (i = 0; i < partString.Count(); i++)
            {
                if (partString.ElementAt(i) == '|')
                    colonCount++;
            }

            List<string> stringArray = new List<string>();
            
            i = 0;
            for(int j = 0; j < colonCount; j++)
            {
                string curString = "";
                bool exitLoop = false;
                while(exitLoop == false)
                {
                     // Running past the end closes the final piece the same way a '|' closes the
                     // others.
                     if (i >= partString.Count() || partString.ElementAt(i) == '|')
                     {
                         exitLoop = true;
                         stringArray.Add(curString);
                     }
                     else
                     {
                         // add char
                         curString += partString.ElementAt(i);
                     }

                    i++;
                }
            }

            return stringArray;
        }
        
    }
}
