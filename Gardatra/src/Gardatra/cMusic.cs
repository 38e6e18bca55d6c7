using System;
using System.IO;
using Microsoft.Xna.Framework.Media;

namespace Gardatra
{
    // <summary>
    // cMusic - a music track streamed by the MediaPlayer; a missing file gives no song.
    // </summary>
    public class cMusic : cResource
    {
        public Song music;

        public cMusic(string FileName)
        {
            try
            {
                string path = Path.Combine(AppContext.BaseDirectory, FileName);
                if (File.Exists(path))
                    music = Song.FromUri(Path.GetFileNameWithoutExtension(FileName), new Uri(path));
            }
            catch (Exception)
            {
                music = null;
            }
        }
    }
}
