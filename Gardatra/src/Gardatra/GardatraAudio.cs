/*
 * Manages a fixed pool of sixteen sound-effect channels and the one music stream played through
 * the XNA MediaPlayer. init must run before anything else, because it fills the channel array that
 * most channel methods use without null checks. Effects go through FindFreeSfxChannel, which
 * reuses, takes an idle, or evicts a channel. PlaySfx then stamps that channel with the request's
 * priority, which later requests are compared against. Master effect and music volumes live in
 * static fields, and changing the effect volume re-applies every channel's volume.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Media;
using System.Runtime.Serialization.Json;

namespace Gardatra
{
    class GardatraAudio
    {
        /// <summary>
        /// Bit flags combined with | in a flags argument. AUDIO_OVERRIDE raises a request to
        /// AUDIO_PRI_MAX, and AUDIO_REPLACE lets a request reuse a channel already bound to the
        /// same sound.
        /// </summary>
        public const int AUDIO_LOOP = ( 1 << 0 );
        public const int AUDIO_OVERRIDE = ( 1 << 1 );
        public const int AUDIO_REPLACE = ( 1 << 2 );

        public const float AUDIO_MIN_PITCH = 0.5f;
        public const float AUDIO_MAX_PITCH = 2.0f;

        public const float AUDIO_MAX_VOLUME = 1.0f;

        /// <summary>
        /// A request may evict only channels whose priority is at or below its own. AUDIO_PRI_MAX
        /// can displace any unlocked channel, and AUDIO_PRI_MIN can displace only channels also at
        /// the minimum.
        /// </summary>
        public const int AUDIO_PRI_NORMAL = 0;
        public const int AUDIO_PRI_MAX = int.MaxValue;
        public const int AUDIO_PRI_MIN = int.MinValue;

        static float MasterSfxVolume = 1.0f;
        /// <summary>
        /// Passed as the range to every positional play in PlaySfx.
        /// </summary>
        static float MaxDistance = 100.0f;

        public const int NumSfxChannels = 16;
        /// <summary>
        /// Entries stay null until init runs.
        /// </summary>
        static cChannel[] channels = new cChannel[NumSfxChannels];

        public static void init() {

			for( int i=0;i<NumSfxChannels;++i )
            {
				GardatraAudio.channels[i] = new cChannel();
			}
		}

		/// <summary>
		/// With AUDIO_REPLACE, the first channel already bound to pSound is returned as it is,
		/// without being stopped. Otherwise the first unlocked channel that is not playing is
		/// returned. Failing that, an unlocked playing channel is evicted, stopped and returned.
		/// Null means every channel is locked or outranks the request.
		/// </summary>
		public static cChannel FindFreeSfxChannel( cSound pSound, int flags ) 
        {
            int i;

			if( ( flags & GardatraAudio.AUDIO_REPLACE ) != 0 && pSound != null ) 
            {
				for( i=0;i<GardatraAudio.NumSfxChannels;++i ) 
                {
					if( GardatraAudio.channels[i].pSound == pSound )
						return GardatraAudio.channels[i];
				}
			}

			for( i=0;i<GardatraAudio.NumSfxChannels;++i ) 
            {
				if( GardatraAudio.channels[i].isLocked() == false && GardatraAudio.channels[i].isPlaying() == false )
					return GardatraAudio.channels[i];
			}

			// Among eligible channels the lowest priority wins, and ties go to the one furthest
			// into playback. Example with request priority 2: A (pri 2, pos 3.0), B (pri 1, pos
			// 0.5), C (pri 1, pos 1.2). A is picked first. B has lower priority, so longest_time
			// resets and B is picked. C ties B on priority but is further along, so C is evicted.
			float longest_time = -1.0F;
			int lowest_priority = GardatraAudio.AUDIO_PRI_MAX;
			int channel_to_evict = -1;

            // A null pSound requests at priority 0, the same as AUDIO_PRI_NORMAL.
            int priority = 0;
            if( pSound != null ) 
            {
				priority = pSound.priority;
			}
            
            if ( ( flags & GardatraAudio.AUDIO_OVERRIDE ) != 0 ) 
            {
				priority = GardatraAudio.AUDIO_PRI_MAX;
			}

			for( i=0;i<GardatraAudio.NumSfxChannels;++i ) 
            {
				if( GardatraAudio.channels[i].isLocked() == false && GardatraAudio.channels[i].priority <= priority && GardatraAudio.channels[i].priority <= lowest_priority ) 
                {
					// Resetting on a strictly lower priority keeps a long-running, higher-priority
					// channel from winning on play position alone.
					if( GardatraAudio.channels[i].priority < lowest_priority )
						longest_time = -1.0F;
					lowest_priority = GardatraAudio.channels[i].priority;
					float play_position = GardatraAudio.channels[i].getPlayPosition();
					if( play_position > longest_time ) 
                    {
						channel_to_evict = i;
						longest_time = play_position;
					}
				}
			}
        
			if( channel_to_evict >= 0 ) 
            {
				// Stopped before it is returned, so the caller always starts on a silent channel.
				GardatraAudio.channels[channel_to_evict].stop();
				return GardatraAudio.channels[channel_to_evict];
			}

			return null;
		}

        public static cMusic LoadMusic( string FileName )
        {
            cMusic music = new cMusic( FileName);
            return music;
        }

		public static cSound LoadSound( string FileName, float volume, int priority )
        {
             // Passes true for bKeepSource.
             return GardatraAudio.LoadSound( FileName, volume, priority, true );
		}

		public static cSound LoadSound( string FileName, float volume, int priority, bool bKeepSource ) 
        {
             cSound sound = new cSound( FileName, volume, priority, bKeepSource );
             return sound;
		}

        /// <summary>
        /// Returns the channel used, or null when pSound is null or no channel could be freed.
        /// </summary>
        public static cChannel PlaySfx( cSound pSound, cVec3f pos, cVec3f vel, float volume, int flags ) 
        {
            cChannel pChannel = null;
        
			if( pSound != null ) 
            {
				pChannel = GardatraAudio.FindFreeSfxChannel( pSound, flags );
				if( pChannel != null ) 
                {
					// The channel records the priority it was claimed at for later
					// FindFreeSfxChannel comparisons. An AUDIO_OVERRIDE claim can then be evicted
					// only by another AUDIO_PRI_MAX request.
					if( (flags & GardatraAudio.AUDIO_OVERRIDE) != 0 ) 
                    {
                        pChannel.priority = GardatraAudio.AUDIO_PRI_MAX;
					} 
                    else 
                    {
						pChannel.priority = pSound.priority;
					}
					pChannel.playPositionalSound( pSound, pos, vel, GardatraAudio.MaxDistance, volume, flags );
				}
			}

			return pChannel;
		}

        /// <summary>
        /// Same channel selection and priority stamping as the positional overload, but plays with
        /// an explicit pitch and no position.
        /// </summary>
        public static cChannel PlaySfx( cSound pSound, float volume, float pitch, int flags )
        {
            cChannel pChannel = null;

            if( pSound != null )
            {
                pChannel = GardatraAudio.FindFreeSfxChannel( pSound, flags );
                if( pChannel != null )
                {
                    if( (flags & GardatraAudio.AUDIO_OVERRIDE) != 0 )
                    {
                        pChannel.priority = GardatraAudio.AUDIO_PRI_MAX;
                    }
                    else
                    {
                        pChannel.priority = pSound.priority;
                    }
                    pChannel.playSound( pSound, volume, pitch, flags );
                }
            }

            return pChannel;
        }

        /// <summary>
        /// Bypasses FindFreeSfxChannel, so no priority comparison is made against what the channel
        /// holds. A locked channel is still returned, but nothing plays on it. Null comes back only
        /// for a null sound or an index of NumSfxChannels or more.
        /// </summary>
        public static cChannel PlaySfxOnChannel( int channel, cSound pSound, float volume = 1.0f, float pitch = 1.0f, int flags = 0 )
        {

            if ( pSound != null && channel < NumSfxChannels )
            {
                cChannel pChannel = GardatraAudio.channels [ channel ];
                if ( pChannel != null && pChannel.isLocked() == false )
                {
                    if ( ( flags & GardatraAudio.AUDIO_OVERRIDE ) != 0 )
                    {
                        pChannel.priority = GardatraAudio.AUDIO_PRI_MAX;
                    }
                    else
                    {
                        pChannel.priority = pSound.priority;
                    }
                    pChannel.playSound( pSound, volume, pitch, flags );
                }

                return pChannel;
            }

            return null;
        }

        public static bool IsChannelPlaying( int channel )
        {
            return GardatraAudio.channels [ channel ].isPlaying();
        }

        public static void SetVolumeOnChannel( int channel, float volume )
        {
            if ( channel < NumSfxChannels )
            {
                cChannel pChannel = GardatraAudio.channels [ channel ];

                pChannel.setVolume(volume);
            }

        }

        public static void StopChannel( int channel )
        {
            
            if ( channel >= NumSfxChannels )
                return;

            if ( GardatraAudio.channels[channel] == null )
                return;

            GardatraAudio.channels[ channel ].stop();
            
        }

        public static void PlayMusic( cMusic pMusic )
        {
            PlayMusic( pMusic, 0);
        }

        /// <summary>
        /// Acts only while MediaPlayer.GameHasControl is true, which XNA reports as false while the
        /// user's own music plays. The current track stops first, so a null pMusic just silences
        /// music. Any track started here repeats.
        /// </summary>
        public static void PlayMusic( cMusic pMusic, int flags ) 
        {
			if( Microsoft.Xna.Framework.Media.MediaPlayer.GameHasControl != false ) 
            {
				GardatraAudio.StopMusic();
                if (pMusic != null)
                {
                    Microsoft.Xna.Framework.Media.MediaPlayer.Play( pMusic.music );
                    Microsoft.Xna.Framework.Media.MediaPlayer.IsRepeating = true;
                }
			}
		}


		public static void StopSfx() 
        {
			for( int i=0;i<GardatraAudio.NumSfxChannels;++i ) 
            {
				GardatraAudio.channels[i].stop();
			}
		}
	    
		public static void StopMusic() 
        {
			Microsoft.Xna.Framework.Media.MediaPlayer.Stop();
        }

        /// <summary>
        /// Last linear value passed to SetMusicVolume, returned instead of the converted
        /// MediaPlayer.Volume. It is 0 until first set.
        /// </summary>
        static float mvol;

        public static float GetMusicVolume() 
        {
            return mvol;
        }

        public static float GetSfxVolume()
        {
            return MasterSfxVolume;
        }

        // Converts 0.0-1.0 linear volume to Xbox dB range.
        public static void SetMusicVolume( float vol )
        {
            mvol = vol;
            
            // Computes 10^(5*(vol+1)) / 10^10. For example, vol 1 gives 1.0, vol 0.5 gives about
            // 0.0032, and vol 0 gives 0.00001.
            Microsoft.Xna.Framework.Media.MediaPlayer.Volume = (float)(Math.Pow( 10.0f, (double)(((vol+1.0f)*0.5f)*10) ) / Math.Pow( 10.0f, 10.0 ));
		}

        public static void SetSfxVolume( float vol )
        {
            // For example, 1.5 is stored as 1.0 and -0.2 as 0.
            vol = Math.Min( 1.0f, Math.Max( 0.0f, vol ) );

            MasterSfxVolume = vol;
            // Each channel's own current volume is passed back to setVolume right after
            // MasterSfxVolume changes, so every channel's level is set again under the new master
            // value.
            for( int i=0;i<GardatraAudio.NumSfxChannels;++i ) 
            {
                GardatraAudio.channels[i].setVolume( GardatraAudio.channels[i].getVolume() );
            }
		}

		public static bool bPromptedForMusicControl = false;
	};
}
