using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;

namespace Gardatra
{
    // <summary>
    // cSound - a sound effect loaded from a file; a file that is missing or can't be read gives a silent sound.
    // </summary>
    public class cSound : cResource
    {
        public SoundEffect effect;
        public float volume;
        public int priority;

        public cSound(string FileName, float vol, int pri, bool bKeepSource)
        {
            volume = vol;
            priority = pri;
            try
            {
                using (System.IO.Stream stream = TitleContainer.OpenStream(FileName))
                    effect = SoundEffect.FromStream(stream);
            }
            catch (System.Exception)
            {
                effect = null;
            }
        }

        public override void Dispose()
        {
            if (effect != null)
                effect.Dispose();
            effect = null;
        }
    }
}
