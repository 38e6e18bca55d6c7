/*
 * Reads a length-prefixed string: one byte gives the count (0 to 255), then each following byte
 * becomes one char.
 */
using System;
using System.Linq;
using System.Text;
namespace Gardatra
{
    class Stream
    {
        public static String readString8(cResourceFile br)
        {
	        Byte length = br.ReadByte();
	        StringBuilder input = new StringBuilder((int)length);

	        while(length-- > 0)
		        input.Append((char)br.ReadByte());

	        return input.ToString();
        }
    }
}
