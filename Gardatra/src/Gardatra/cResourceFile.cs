/*
 * Wraps a BinaryReader over a title-storage stream opened by path, remembers that path, and adds a
 * byte-by-byte line reader on top.
 */
using System.IO;
using Microsoft.Xna.Framework; 
using Microsoft.Xna.Framework.Input;

namespace Gardatra
{
    class cResourceFile : BinaryReader
    {
		private const int CARRIAGE = 13;
        private const int NEWLINE = 10;
		string filename;

        public cResourceFile( string path) : base(TitleContainer.OpenStream(path) )
        {
            filename = path;
        }

        public string getFilename()
        {
            return filename;
        }

		~cResourceFile()
		{
			filename = null;
		}

        /**
         * Read a line of text from the file. A newline or a zero byte marks the end of the line.
         */
		public string readLine()
        {
            string buffer = null;
            byte mread;
            bool bReadLine = false;

            while(!bReadLine)
            {
                try
                {
                    mread = ReadByte();
                }
                catch ( EndOfStreamException )
                {
                    // Nothing has been buffered yet (carriage returns do not count), so the
                    // end-of-stream exception propagates to signal that no line remains.
                    if ( buffer == null )
                    {
                        throw;
                    }
                    break;
                }

                if ( mread == NEWLINE || mread == 0 )
                {
                    //finished reading a single line.
                    bReadLine = true;
                }
                else
                {
                    if ( mread == CARRIAGE )
                    {
                        //ignore carriage returns
                    }
                    else
                    {
                        if ( buffer == null )
                        {
                            buffer = new string( (char)mread, 1 );
                        }
                        else
                        {
                            buffer += (char)mread;
                        }
                    }
                }
            }

            return buffer;
        }
    }
}
