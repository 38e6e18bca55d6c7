using System;
using System.Diagnostics;
using Microsoft.Xna.Framework.Audio;

namespace Gardatra
{
    // <summary>
    // cChannel - one of GardatraAudio's sound-effect channels: plays one cSound at a time.
    // </summary>
    class cChannel
    {
        public cSound pSound;
        public int priority;

        private SoundEffectInstance instance;
        private float volume = 1.0f;
        private bool bLocked;
        private readonly Stopwatch playTime = new Stopwatch();

        public bool isLocked() { return bLocked; }

        public void setLocked(bool locked) { bLocked = locked; }

        public bool isPlaying() { return instance != null && instance.State == SoundState.Playing; }

        public float getPlayPosition() { return isPlaying() ? (float)playTime.Elapsed.TotalSeconds : 0.0f; }

        public float getVolume() { return volume; }

        public void setVolume(float vol)
        {
            volume = vol;
            if (instance != null)
                instance.Volume = Math.Min(1.0f, Math.Max(0.0f, volume * pSound.volume * GardatraAudio.GetSfxVolume()));
        }

        public void stop()
        {
            if (instance != null)
            {
                instance.Stop();
                instance.Dispose();
            }
            instance = null;
            pSound = null;
            playTime.Reset();
        }

        public void playSound(cSound sound, float vol, float pitch, int flags)
        {
            stop();
            pSound = sound;
            if (sound.effect == null)
            {
                return;
            }
            instance = sound.effect.CreateInstance();
            instance.IsLooped = (flags & GardatraAudio.AUDIO_LOOP) != 0;
            pitch = Math.Min(GardatraAudio.AUDIO_MAX_PITCH, Math.Max(GardatraAudio.AUDIO_MIN_PITCH, pitch));
            instance.Pitch = (float)Math.Log(pitch, 2.0);
            setVolume(vol);
            instance.Play();
            playTime.Restart();
        }

        public void playPositionalSound(cSound sound, cVec3f pos, cVec3f vel, float maxDistance, float vol, int flags)
        {
            playSound(sound, vol, 1.0f, flags);
        }
    }
}
