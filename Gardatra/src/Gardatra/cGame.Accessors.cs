using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;

namespace Gardatra
{
    partial class cGame
    {
        #region LEVELS

        public const int LEVEL_DEMO_START = 0;
        public const int LEVEL_ONE_A = 1;
        public const int LEVEL_ONE_B = 2;
        public const int LEVEL_TWO = 3;
        public const int LEVEL_THREE = 4;
        public const int LEVEL_FOUR = 5;
        public const int LEVEL_FIVE = 6;
        public const int LEVEL_FIVE_B = 7;
        public const int LEVEL_SIX = 8;
        public const int LEVEL_SIX_A = 9;
        public const int LEVEL_SEVEN = 10;
        public const int LEVEL_EIGHT = 11;
        public const int LEVEL_NINE = 12;
        public const int LEVEL_NINE_B = 13;
        public const int LEVEL_TEN = 14;
        public const int LEVEL_ELEVEN = 15;

        #endregion

        #region OBJECTS

        // the level's object of that name, among those in play and those about to be added
        public cGameObj getObject(string name)
        {
            foreach (cGameObj obj in lAll.objects.Concat(lAllToAdd.objects))
            {
                if (obj.getName() == name)
                {
                    return obj;
                }
            }
            return null;
        }

        public cStorm getPlayer()
        {
            return playerController;
        }

        #endregion

        #region KEYS

        public uint getKeys()
        {
            return playerKeys;
        }

        public void setKeys(uint key, bool b)
        {
            playerKeys = (playerKeys & ~key) | (b ? key : 0u);
        }

        // the keys held at the last checkpoint come back when the player respawns
        public void saveKeys()
        {
            playerKeysSaved = playerKeys;
        }

        public void loadKeys()
        {
            playerKeys = playerKeysSaved;
        }

        #endregion

        #region VIEW

        public cOBox2f getViewBounds()
        {
            return viewBounds;
        }

        public cAABox2f getAAViewBounds()
        {
            return viewBoundsAA;
        }

        public cVec2f getViewPos()
        {
            return viewPos;
        }

        public cVec2f getViewPosDelta()
        {
            return viewDelta;
        }

        // lists the physics bodies to the debug output
        void DBGdebugDraw()
        {
            foreach (cGameObj obj in lAll.objects)
            {
                System.Diagnostics.Debug.WriteLine(obj.getName() + " " + obj.getPosition().x + "," + obj.getPosition().y);
            }
        }

        #endregion

        #region PARTICLES

        public void addSpawnEffect(cVec2f pos, int type)
        {
            addObjectParticleLife(pos * Globals.world2Gfx, type, new cVec2f(0, 0));
        }

        public void addObjectParticleDamaged(cVec2f pos, int type, cVec2f vel, int framesLeft)
        {
            addObjectParticleLife(pos, type, vel);
        }

        public void addObjectParticleCollide(cVec2f pos, int type, cVec2f vel, float force)
        {
            addObjectParticleLife(pos, type, vel);
        }

        #endregion

        #region SOUND

        public void addStormVolume(float v)
        {
            stormVolumeAim += v;
        }

        public void addStormPitch(float v)
        {
            stormPitchAim += v;
        }

        // the volume of a sound at a world position: full at the view's centre, silent half a view away
        private float sfxVolumeAt(cVec2f pos)
        {
            float dist = (viewPos - pos).getLength();
            return GardatraMath.Clamp(1.0f - (dist * Globals.world2Gfx) / (Dimensions.VIEW_WIDTH / 2), 0.0f, 1.0f);
        }

        private void sfxAt(cSoundHolder sounds, cVec2f pos)
        {
            float vol = sfxVolumeAt(pos);
            if (vol > 0 && sounds.Count > 0)
            {
                GardatraAudio.PlaySfx(sounds.rand_element(), vol, 1.0f, 0);
            }
        }

        public void sfxBoing(cVec2f pos)
        {
            sfxAt(soundBounce, pos);
        }

        public void sfxSharkBite(cVec2f pos)
        {
            sfxAt(soundSharkBite, pos);
        }

        public void sfxWaterCloud(cVec2f pos)
        {
            sfxAt(soundWaterCloud, pos);
        }

        public void sfxSuger()
        {
            if (soundSugar.Count > 0)
            {
                GardatraAudio.PlaySfx(soundSugar.rand_element(), 1.0f, 1.0f, 0);
            }
        }

        // the harder the player hits, the louder
        public void sfxPlayerHit(float magnitude)
        {
            float vol = GardatraMath.Clamp(magnitude / 10.0f, 0.0f, 1.0f);
            if (vol > 0.1f && soundPlayerHit.Count > 0)
            {
                GardatraAudio.PlaySfx(soundPlayerHit.rand_element(), vol, 1.0f, 0);
            }
        }

        #endregion
    }
}
