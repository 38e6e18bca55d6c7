/*
 * Runs and draws one level of play for the game class. updateLevel advances a frame in a fixed
 * order: it handles a pending restart, the level-complete countdown and pause touches, then the
 * death sequence and respawn. It then zeroes the ambient-sound targets, steps the Box2D world and
 * updates object lists, controls, joints, player, view and particles, and finally eases each
 * looping sound toward its target. updateStartLevel is a reduced step with physics, objects and
 * joints only. updateJoints drives joint motors and plays joint sounds. drawLevel renders the
 * world around viewPos, and drawHUD draws counters, keys and control hints over it.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;







namespace Gardatra
{
	partial class cGame
	{
		// game world
		const int HEIGHT_BACKGROUND								= 8000;
		/// <summary>
		/// Depth layer values, falling from background (8000) to front particles (2500); the order
		/// between them is what matters when choosing a value for new content.
		/// </summary>
		const int HEIGHT_GROUND_BEHIND							= 5000;
		public const int HEIGHT_GROUND							= 4000;
		public const int HEIGHT_PARTICLES_BACK					= 3600;
		public const int HEIGHT_CHARACTERS						= 3500;
		const int HEIGHT_GROUND_FRONT							= 3000;
		const int HEIGHT_PARTICLES_FRONT						= 2500;
											
		/// <summary>
		/// Public gravity magnitude constant for the world.
		/// </summary>
		public const float WORLD_GRAVITY						= 0.2f;

		/// <summary>
		/// Points for a sugar pickup; on respawn the score drops by three of these plus one per
		/// pickup restored.
		/// </summary>
		public const int SCORE_SUGAR							= 200;
		/// <summary>
		/// Points for a sticker pickup, taken back when a sticker pickup is restored on respawn.
		/// </summary>
		public const int SCORE_STICKER							= 1000;
		
		/// <summary>
		/// Level table: each entry gives a level id, a chapter conversation, an intro conversation
		/// and a display name, and some entries add a further level constant before the name. The
		/// first two entries share one name.
		/// </summary>
		static LevelInfo[] aLevels = new[]
		{
			new LevelInfo(	0,				cConversation.N_CHAPTER_ONE,	cConversation.N_ONE_INTRO_1,										"STORM'S CAVE"		),
			new LevelInfo(	LEVEL_ONE_A,	cConversation.N_CHAPTER_ONE,	cConversation.N_ONE_INTRO_2,										"STORM'S CAVE"		),
			new LevelInfo(	LEVEL_ONE_B,	cConversation.N_CHAPTER_ONE,	cConversation.N_ONE_INTRO_3,										"TAMMI'S BURROW"	),
			new LevelInfo(	LEVEL_TWO,		cConversation.N_CHAPTER_TWO,	cConversation.N_TWO_INTRO_1,										"SAVAGE CAVERN"		),
			new LevelInfo(	LEVEL_THREE,	cConversation.N_CHAPTER_THREE,	cConversation.N_THREE_INTRO_1,										"THE COLOSSEUM"		),
			new LevelInfo(	LEVEL_FOUR,		cConversation.N_CHAPTER_FOUR,	cConversation.N_FOUR_INTRO_1,										"THE SAMURAI DOJO"	),
			new LevelInfo(	LEVEL_FIVE,		cConversation.N_CHAPTER_FIVE,	cConversation.N_FIVE_INTRO_1,	LEVEL_FIVE_B,		"DARK CRYSTAL CAVE"	),
			new LevelInfo(	LEVEL_SIX,		cConversation.N_CHAPTER_SIX,	cConversation.N_SIX_INTRO_1,		LEVEL_SIX_A,		"SUGAR'S KITCHEN"	),
			new LevelInfo(	LEVEL_SEVEN,	cConversation.N_CHAPTER_SEVEN,	cConversation.N_SEVEN_INTRO_1,										"THE WAR ZONE"		),
			new LevelInfo(	LEVEL_EIGHT,	cConversation.N_CHAPTER_EIGHT,	cConversation.N_EIGHT_INTRO_1,										"THE CLOCKWORKS"	),
			new LevelInfo(	LEVEL_NINE,		cConversation.N_CHAPTER_NINE,	cConversation.N_NINE_INTRO_1,		LEVEL_NINE_B,		"THE QUARRIES"		),
			new LevelInfo(	LEVEL_TEN,		cConversation.N_CHAPTER_TEN,	cConversation.N_TEN_INTRO_1,										"THE FORGE"			),
			new LevelInfo(	LEVEL_ELEVEN,	cConversation.N_CHAPTER_ELEVEN,	cConversation.N_ELEVEN_INTRO_1,														"ELECTRIC DREAMS"	)
		};

		/// <summary>
		/// Four HUD gradient colours; setMainGradientColour replaces the whole array.
		/// </summary>
		Color[]							pHudColour = new[]
										{
											new Color( 192, 240, 244, 255),
											new Color( 4, 79, 171, 255),
											new Color( 19, 55, 125, 255),
											new Color( 49, 204, 209, 255)
										}; 

		/// <summary>
		/// Shared state holders and resource sets for the HUD and for the level.
		/// </summary>
		cStateManager<cGame>			states;
		cResourceSet					pResHud;
		cResourceSet					pRes;

		eScreenOrientation				curScreenOrientation;
		
		cGfx2D							gfx2d;

		/// <summary>
		/// Name lists for HUD elements and text.
		/// </summary>
		List<string>					onOffElements			= new List<string>();
		List<string>					onOffText				= new List<string>();
		
		cGlaSet							pGlaSet;
		cGlaSet							pGlaSetHair;

		cGlaSet							pGlaHudSet;
		cGlaSet							pGlaPauseSet;
		cSprite							hudSticker;
		cGlaScene						pHudSceneSrc;
		cGlaControllerScene				pHudScene;
		cGlaControllerScene				pLevelTransScreen;
		cGlaControllerScene				pLevelCompleteScreen;
		cGlaControllerScene				pLevelCompleteScreenButtons;
		cGlaControllerScene				pHudJumpToFire;
		cGlaControllerScene				pHudFireToJump;
		/// <summary>
		/// Selects the control hint drawn by drawHUD: 0 draws pHudFireToJump, 1 draws
		/// pHudJumpToFire, and any other value draws neither.
		/// </summary>
		int								hudControlType			= 0;
		cVec2f							controlTypePos;

		cGlaScene						pPauseSceneSrc;
		cGlaControllerScene				pPauseScreen;
		cGlaControllerScene				pExitScreen;
		cGlaControllerScene				pRetryScreen;

		cGlaScene						pMapSceneSrc;
		cGlaControllerScene				pMapScene;
		
		/// <summary>
		/// gravRot is the target rotation; rotToDraw trails it each frame and is the angle
		/// drawLevel applies to the view.
		/// </summary>
		cVec2f							gravity;
		float							gravRot;
		float							rotToDraw;

		/// <summary>
		/// Screen-space touch zones; only pauseZone is tested in this file.
		/// </summary>
		cConvexPoly2f					brakeZone;
		cConvexPoly2f					steerLeftZone;			
		cConvexPoly2f					steerRightZone;
		cConvexPoly2f					pauseZone;

		/// <summary>
		/// Pause state, toggled through pauseGame.
		/// </summary>
		bool							bPaused					= false;
		
		/// <summary>
		/// In survival mode the end of a death sequence calls playerCompleteSurvival instead of
		/// respawning, and the HUD shows a timer in place of the sugar total.
		/// </summary>
		bool							bSurvivalMode			= false;
		bool							bSurvivalUnlocked		= false;
		bool							bBonusUnlocked		= false;
		bool							bChallengeMode			= false;

		int								currentChapter			= 0;

		bool							bAchievementNoJump		= false;
		bool							bAchievementNoBack		= false;
		
		// physics world
		float							phTimeStep				= cTime.HertzToDCycles( 60 );

		/// <summary>
		/// Physics world, stepped with 8 velocity and 3 position iterations in updateLevel and with
		/// 10 of each in updateStartLevel.
		/// </summary>
		Box2D.XNA.World					phWorld;
		Box2D.XNA.Body					phGroundBody;
		
		/// <summary>
		/// Box2D contact callback and filter objects.
		/// </summary>
		Box2D.XNA.IContactListener		phContactListener;
		Box2D.XNA.IContactFilter		phContactFilter;

		
		// subject matter
		cVec2f							spawnPoint;

		/// <summary>
		/// The player's game object (position source) and its controller (kill, respawn, power,
		/// controls).
		/// </summary>
		cGameObj						playerObj;
		cStorm							playerController;

		/// <summary>
		/// Key bitmask as tested in drawHUD through getKeys: bit 1 red, 2 green, 4 blue, 8 yellow.
		/// loadKeys runs on respawn.
		/// </summary>
		uint							playerKeys;
		uint							playerKeysSaved;

// sound
		float							stormVolume				= 0f;
		float							stormVolumeAim			= 0f;
		float							stormPitch				= 0f;
		float							stormPitchAim			= 0f;

		/// <summary>
		/// Sugar counters: currentSuger goes back to savedSuger on respawn, and totalSuger is shown
		/// beside it on the HUD outside survival mode.
		/// </summary>
		int								totalSuger				= 0;
		int								currentSuger			= 0;
		int								savedSuger				= 0;

		/// <summary>
		/// Rotation restored on respawn; it is passed through MathHelper.ToDegrees before
		/// rotateGravity, so it holds radians.
		/// </summary>
		float							savedRot;


		/// <summary>
		/// While set, updateLevel only counts levelCompleteFrames down and ignores pause touches.
		/// </summary>
		bool							bLevelComplete			= false;
		int								currentLevel			= LEVEL_DEMO_START;

		/// <summary>
		/// Frames remaining, decremented once per updateLevel while bLevelComplete is set.
		/// </summary>
		int								levelCompleteFrames		= 120;

		/// <summary>
		/// Level bounds kept as a box and as min/max corners.
		/// </summary>
		cOBox2f							levelBounds				= new cOBox2f();
		cVec2f							levelBoundsMin			= new cVec2f();
		cVec2f							levelBoundsMax			= new cVec2f();

		/// <summary>
		/// viewDelta is the view movement made by updateView this frame. lastViewPos is updated
		/// after particles, so anything updated before that still sees last frame's position.
		/// </summary>
		cVec2f							viewPos					= new cVec2f();
		cVec2f							lastViewPos				= new cVec2f();
		cVec2f							viewDelta				= new cVec2f();
		float							viewShake				= 0f;

		/// <summary>
		/// Current and target view scale and position; viewScale is applied around the screen
		/// centre in drawLevel.
		/// </summary>
		cOBox2f							viewBoundsEx			= new cOBox2f();
		float							viewScale				= 1f;
		float							viewScaleTarget			= 1f;
		cVec2f							viewPosTarget;
		int								viewType				= 0;
		int								viewMoveFrames			= 0;
		bool							bDefaultViewSet			= false;
		float							viewScaleDefault		= 0f;

		/// <summary>
		/// Checked first in updateLevel: the level is destroyed and rebuilt, and the rest of that
		/// frame is skipped.
		/// </summary>
		bool							bRestartLevel			= false;
		/// <summary>
		/// Request to kill the player, consumed on the next updateLevel. bDeath and deathFrames
		/// then run a 90-frame death sequence.
		/// </summary>
		bool							bKillPlayer				= false;
		bool							bDeath					= false;
		int								deathFrames				= 0;
 
		// level data  (don't reset until level is reloaded)
		int								levelDataScore			= 0;
		/// <summary>
		/// Score at the last save point, used to rebuild levelDataScore on respawn.
		/// </summary>
		int								levelDataSavedScore		= 0;
		/// <summary>
		/// Counts each consumed kill request, even one arriving during a death sequence already
		/// under way.
		/// </summary>
		int								levelDataDeaths			= 0;
		int								levelDataTimeBonus		= 0;
		uint							levelDataTime			= 0;
		uint							finalLevelTime			= 0;
		bool							bLevelDataGotSticker	= false;
							
		/// <summary>
		/// Index of the selected pause screen button.
		/// </summary>
		int								pausedScreenButton		= 0;

		public cGlaScene				stormSceneIdleRight;
		public cGlaScene				stormSceneIdleLeft;

		public cGlaScene				stormSceneStartFirst;
		public cGlaScene				stormSceneStartEnd;

		public cSprite					stormBase;
		public cSprite					stormBody;
		public cSprite					stormCup;
		public cSprite					stormHandle;

		public bool						bDrawPh					= false;
		/// <summary>
		/// Set after a restart rebuild and cleared after the next physics step, so other code can
		/// see that the level was rebuilt this frame.
		/// </summary>
		public bool						bLevelDestroyed			= false;

		public cGlaElementGameObj		sugerObject;
		public cGlaElementGameObj		stickerObject;
		
		/// <summary>
		/// Fade, exit and progress values for screen transitions.
		/// </summary>
		int								fade					= 127;
		int								buttonFade				= 0;

		int								exitState				= 1;
		float							progress				= 1f;
		
		int								startFrames				= 0;

		/// <summary>
		/// When set, the end of a death sequence restarts the whole level instead of respawning at
		/// spawnPoint.
		/// </summary>
		bool							bRestartLevelOnDeath	= false;

// signalling for level
		public bool						bDynamicUpdraft			= false;
		/// <summary>
		/// Level geometry grid drawn in drawLevel, limited to the axis-aligned view bounds.
		/// </summary>
		public cWorldGrid				worldGrid;

		/// <summary>
		/// Incremented once at the start of each updateLevel call.
		/// </summary>
		public uint						frameCount;

		public cFont fontChalk;
		public cFont fontChalkLarge;
		public cFont fontTime;
		public cFont fontMain;

		/// <summary>
		/// Survival timer count; drawHUD shows it divided by 30.
		/// </summary>
		public int						survivalTimeCount;

		/// <summary>
		/// Ambient loop state: b*Amb turns on easing, *Vol is this frame's target, and *RealVol is
		/// the eased value sent to the channel.
		/// </summary>
		public bool bSoundLavaAmb;
		public float soundLavaVol;

		public bool bSoundSawAmb;
		public float soundSawVol;
		public float soundSawRealVol;
		
		/// <summary>
		/// Wind, engine and several other loops share mixer channels (15 to 18 are each used by two
		/// or three loops), so when several flags are on, the last one set in updateLevel wins that
		/// channel.
		/// </summary>
		public bool bSoundEngineAmb;
		public float soundEngineVol;
		public float soundEngineRealVol;

		public bool bSoundWindAmb;
		public float soundWindVol;
		public float soundWindRealVol;
		
		public bool bSoundWindUpAmb;
		public float soundWindUpVol;
		public float soundWindUpRealVol;
		
		public bool bSoundWindDynamicAmb;
		public float soundWindDynamicVol;
		public float soundWindDynamicRealVol;

		
		public bool bSoundFanAmb;
		public float soundFanVol;
		public float soundFanRealVol;
		
		public bool bSoundLargeEngineAmb;
		public float soundLargeEngineVol;
		public float soundLargeEngineRealVol;

		public bool bSoundDrillAmb;
		public float soundDrillVol;
		public float soundDrillRealVol;
		
		public bool bSoundFireCloudAmb;
		public float soundFireCloudVol;
		public float soundFireCloudRealVol;

		public bool bSoundBarrelAmb;
		public float soundBarrelVol;
		public float soundBarrelRealVol;
		
		public bool bSoundOilAmb;
		public float soundOilVol;
		public float soundOilRealVol;
		
		public bool bSoundPlatformAmb;
		public float soundPlatformVol;
		public float soundPlatformRealVol;
		
		public bool bSoundWheelAmb;
		public float soundWheelVol;
		public float soundWheelRealVol;
		
		public bool bSoundRockMoveAmb;
		public float soundRockMoveVol;
		public float soundRockMoveRealVol;
		
		public bool bSoundDynamiteAmb;
		public float soundDynamiteVol;
		public float soundDynamiteRealVol;

		public bool bSoundRainAmb;

		public bool bSoundUpAmb;


		/// <summary>
		/// channelLevelEffect starts at 4 and steps up after each joint sound, wrapping back to 8
		/// once it passes 11. The sequence is 4, 5, …, 11, then 8, 9, 10, 11, 8.
		/// </summary>
		public int						channelExplode		= 19;
		public int						channelLevelEffect	= 4;
		public int						sugarNote			= 0;

		/// <summary>
		/// Frame counters for sugar, bounce and heavy-wood sounds.
		/// </summary>
		public int						sugarFrame			= 0;
		public int						boingFrame			= 0;
		public int						soundHeavyWoodFrame	= 0;

		/// <summary>
		/// Looping sound handles for the ambient effects.
		/// </summary>
		public cSound soundLavaLoop;
		public cSound soundSawLoop;
		public cSound soundRainLoop;
		public cSound soundEngineLoop;
		public cSound soundWindLoop;
		public cSound soundFanLoop;
		public cSound soundLargeEngineLoop;
		public cSound soundDrillLoop;
		public cSound soundWindUpLoop;
		public cSound soundWindDynamicLoop;
		public cSound soundFireCloudLoop;
		public cSound soundBarrelLoop;
		public cSound soundPlatformLoop;
		public cSound soundWheelLoop;
		public cSound soundOilLoop;
		public cSound soundRockMoveLoop;
		public cSound soundRotate;


		// debug
		int								frameRateCount			= 0;

		DateTime						gameStartTime;
		DateTime						prevFrameTime;
		
		/// <summary>
		/// Stores the caller's array itself, so later edits to that array show up in the HUD
		/// colours.
		/// </summary>
		public void setMainGradientColour( Color[] color )
		{
			pHudColour = color;
		}

		/// <summary>
		/// One play frame, with the order described at the top of the file. An early return after a
		/// restart skips physics, updates and sounds for that frame.
		/// </summary>
		void updateLevel()
		{
			frameCount++;

			{
				if( bRestartLevel )
				{
					// Destroy comes before initPlay so that the rebuilt level starts from empty
					// lists and a fresh world.
					destroyLevel();
					initPlay(); 					
					bLevelDestroyed = true;
					return;
				}
				else if( bLevelComplete )
				{
					// Counts down only; whatever reacts to zero reads levelCompleteFrames
					// elsewhere.
					levelCompleteFrames--;
				}
				else
				{
					cTouches touches;
					GardatraSystem.GetTouches( out touches );
					// Every touch just pressed inside pauseZone toggles pause, so two such touches
					// in the same frame cancel each other.
					for( int i = 0; i < touches.size(); ++i )
					{
						if( touches.isJustPressed( i ) && PrimitiveTests2f.IntersectPointConvexPoly(touches.get(i).position, pauseZone) )
						{
							if( bPaused )
							{
								pauseGame(false);
							}
							else
							{
								pauseGame(true);
							}
						}
					}
				}

				// rotate the draw rotation to the local rotation
				rotToDraw = GardatraMath.Lerp( rotToDraw, gravRot, 0.1f );

				// clamp the rotation if near the gravRot
				if( rotToDraw >= gravRot - 0.001f && rotToDraw <= gravRot + 0.001f )
				{
					// Lerp by 0.1 only closes 10% of the gap each frame, so it never quite lands;
					// this snap ends it. A gap of 1 radian falls under 0.001 after about 66 frames
					// (0.9^66 ≈ 0.00096).
					rotToDraw = gravRot;
				}

				// kill player
				if( bKillPlayer )
				{
					// The request is always consumed, but effects and the death timer start only
					// if no death is already running.
					playerController.clearHole();
					bKillPlayer = false;
					levelDataDeaths++;		
					
					if(!bDeath)
					{
						GardatraAudio.PlaySfxOnChannel(2, soundPlayerDeath.rand_element(), 1f, 1f, 0);
						playerController.kill();
						{		
							// One stationary particle at the player. addParticle can return null,
							// and that particle is then skipped.
							cParticle2D part = gameParticles.addParticle();
							if( part != null )
							{										
								part.setVelocity( new cVec2f( 0, 0 ), 0 );
								part.setSprite( particleIndiciesConfetti[4] );

								// Physics positions are in world units; Globals.world2Gfx scales
								// them to the graphics units particles use.
								part.setPosition( playerObj.getPosition() * Globals.world2Gfx );

								part.setLifeDuration( 6 );
								part.setSize( 0, 1 );
								part.setAlpha( 1,0 );
									
								part.setRotationAndSpeed(GardatraMath.Randf(GardatraMath.TWO_PI), GardatraMath.Randf(-0.1f, 0.1f));
									
								part.setDepth( 1000 );
								part.finalise(256);
							}

							// 32 confetti particles fired outward at random speeds (1 to 12) and
							// angles, with a short random delay, light gravity and sine drift.
							for( int i = 0; i < 32; i++ )
							{										
								part = gameParticles.addParticle();
								if( part != null )
								{						
									cVec2f move = new cVec2f(0, GardatraMath.Randf(1f, 12f) );
									move.rotate( GardatraMath.Randf(0, 360) );
									part.setVelocity( move, 0.1f );
									part.setSprite( particleIndiciesDeathConfetti[GardatraMath.Rand(0, 4)] );

									part.setPosition( playerObj.getPosition() * Globals.world2Gfx );
								
									part.setLifeDuration(90);
									part.setSize( GardatraMath.Randf(0.5f, 1f), GardatraMath.Randf(0.5f, 1f) );
						
									part.setDelay( GardatraMath.Rand(0,5)+3 );
						
									part.setGravity( new cVec2f( 0, GardatraMath.Randf(0.05f, 0.1f) ));

									part.setSinGravityMove( GardatraMath.Randf(4, 32), 1, GardatraMath.Randf(0.005f, 0.01f), 15 );
																
									part.setSinScale( GardatraMath.Randf(0.005f, 0.06f), GardatraMath.Rand(0, 2) );
									
									part.setRotationAndSpeed(GardatraMath.Randf(GardatraMath.TWO_PI), GardatraMath.Randf(-0.1f, 0.1f));


									part.setDepth( 1000 );
									part.finalise(256);
								}
							}
						}
						bDeath = true;
						// The death sequence lasts 90 updateLevel frames before survival ends, the
						// level restarts or the player respawns.
						deathFrames = 90;
					}
				}

				if( bDeath )
				{
					deathFrames--;
					if( deathFrames <= 0 )
					{
						if( bSurvivalMode )
						{
							playerCompleteSurvival();
						}
						else
						{
							bDeath = false;

							if(bRestartLevelOnDeath)
							{
								// The restart itself happens at the top of the next updateLevel.
								bRestartLevel = true;
							}
							else
							{
							
							
								// respawn player
								playerController.respawn();
							
								// move player to spawn point (drop player down a bit)
								playerObj.setPosition(spawnPoint + (new cVec2f( 0, -20 ) * Globals.gfx2World));
							
								// reset view pos
									viewPos = spawnPoint;
									lastViewPos = viewPos;
							
								// reset suger
								currentSuger = savedSuger;
								// Respawn cost: 600 points (three sugars) below the saved score.
								// Restored pickups then take back their points; for example, 5000
								// saved gives 4400, one restored sugar gives 4200 and one restored
								// sticker gives 3200.
								levelDataScore = levelDataSavedScore - ((SCORE_SUGAR * 3));
								rotateGravity( MathHelper.ToDegrees( savedRot ), true);

								loadKeys();

								//re-enable pickups
								foreach( cGameObj obj in pickupObjects.objects )
								{
									cPickupObject pickup = obj.getLogicController() as cPickupObject;
									// Only pickups for which reloadSaved returns true are
									// refunded. Types 6 to 10 remove SCORE_STICKER and clear the
									// sticker flag, and type 1 removes SCORE_SUGAR.
									if( pickup.reloadSaved() )
									{
										   if( pickup.getType() >= 6 && pickup.getType() <= 10)
										   {
											   bLevelDataGotSticker = false;
											   levelDataScore -= SCORE_STICKER;
										   }
										   else if( pickup.getType() == 1 )
										   {
											   levelDataScore -= SCORE_SUGAR;
										   }
									   }
								}
								
								// Keeps the score within 0 to 99999, so heavy deductions bottom
								// out at 0.
								levelDataScore = GardatraMath.Clamp<int>( levelDataScore, 0, 99999 );
							}
						}
					}
				}
			}


			// SOUNDS
			soundLavaVol = 0f;
			// Every ambient target is zeroed before the object updates. A loop's target stays 0
			// for the frame unless something during this update raises it, and the easing below
			// then fades it out.
			soundSawVol = 0f;
			soundEngineVol = 0f;
			soundWindVol = 0f;
			soundFanVol = 0f;
			soundLargeEngineVol = 0f;
			soundDrillVol = 0f;
			soundWindUpVol = 0f;
			soundWindDynamicVol = 0f;
			soundFireCloudVol = 0f;
			soundBarrelVol = 0f;
			soundPlatformVol = 0f;
			soundWheelVol = 0f;
			soundOilVol = 0f;
			soundRockMoveVol = 0f;
			soundDynamiteVol = 0f;

			// PHYSICS
			phWorld.Step( phTimeStep, 8, 3 );

			// Cleared after the step, so it stays true only for the frame in which a rebuild
			// happened.
			bLevelDestroyed = false;

			// GAME UTILS
			// update game
			lAll.update_all();
			// Objects created during update are queued in lAllToAdd and merged only after the
			// update and flush, so lAll does not grow while it is being updated.
			lAll.flush_deleted();
			lAll.objects.AddRange( lAllToAdd.objects );
			lAllToAdd.delete_all_now();

			// addition removal not supported, as can invalidate pointers
			allWorldObjects.flush_deleted();

			// respawning objects
			respawnObjects.update_all();
			respawnObjects.flush_deleted();
			
			// pickups
			pickupObjects.update_all();
			pickupObjects.flush_deleted();


			// reset controls to default
			playerController.resetControls();
			// Controls are reset and then re-read every frame, so input that is not set again this
			// frame does not carry over.
			updateControls();

			updateJoints();

			updatePlayer(); // player controller is independant of game logic controller

			updateView();
			// Taken right after updateView and before the background update, so background objects
			// can use this frame's view movement.
			viewDelta = viewPos - lastViewPos;
			
			// update background
			backgroundObjects.update_all();
			backgroundObjects.flush_deleted();
				
			// update particles;
			gameParticles.update();
			hudParticles.update();

			// Set last, after particles, so viewDelta next frame measures one full frame of
			// movement.
			lastViewPos = viewPos;

			// SOUNDS
			if( bSoundSawAmb )
			{
				// Each loop eases 10% per frame toward its target. From 1.0 toward 0 it goes 0.9,
				// 0.81, 0.729, and so on, which avoids sudden jumps in volume.
				soundSawRealVol = GardatraMath.Lerp( soundSawRealVol, soundSawVol, 0.1f );
				GardatraAudio.SetVolumeOnChannel(15, soundSawRealVol);
			}
			if( bSoundEngineAmb )
			{
				soundEngineRealVol = GardatraMath.Lerp( soundEngineRealVol, soundEngineVol, 0.1f );
				GardatraAudio.SetVolumeOnChannel(16, soundEngineRealVol);
			}
			if( bSoundWindAmb )
			{
				soundWindRealVol = GardatraMath.Lerp( soundWindRealVol, soundWindVol, 0.1f );
				GardatraAudio.SetVolumeOnChannel(16, soundWindRealVol);
			}
			if( bSoundWindUpAmb )
			{
				soundWindUpRealVol = GardatraMath.Lerp( soundWindUpRealVol, soundWindUpVol, 0.1f );
				GardatraAudio.SetVolumeOnChannel(17, soundWindUpRealVol);
			}
			if( bSoundWindDynamicAmb )
			{
				soundWindDynamicRealVol = GardatraMath.Lerp( soundWindDynamicRealVol, soundWindDynamicVol, 0.1f );
				GardatraAudio.SetVolumeOnChannel(15, soundWindDynamicRealVol);
			}
			if( bSoundFanAmb )
			{
				soundFanRealVol = GardatraMath.Lerp( soundFanRealVol, soundFanVol, 0.1f );
				GardatraAudio.SetVolumeOnChannel(17, soundFanRealVol);
			}
			if( bSoundLargeEngineAmb )
			{
				soundLargeEngineRealVol = GardatraMath.Lerp( soundLargeEngineRealVol, soundLargeEngineVol, 0.1f );
				GardatraAudio.SetVolumeOnChannel(18, soundLargeEngineRealVol);
			}
			if( bSoundDrillAmb )
			{
				soundDrillRealVol = GardatraMath.Lerp( soundDrillRealVol, soundDrillVol, 0.1f );
				GardatraAudio.SetVolumeOnChannel(18, soundDrillRealVol);
			}
			if( bSoundFireCloudAmb )
			{
				soundFireCloudRealVol = GardatraMath.Lerp( soundFireCloudRealVol, soundFireCloudVol, 0.1f );
				GardatraAudio.SetVolumeOnChannel(19, soundFireCloudRealVol);
			}
			if( bSoundBarrelAmb )
			{
				soundBarrelRealVol = GardatraMath.Lerp( soundBarrelRealVol, soundBarrelVol, 0.1f );
				GardatraAudio.SetVolumeOnChannel(20, soundBarrelRealVol);
			}
			if( bSoundOilAmb )
			{
				soundOilRealVol = GardatraMath.Lerp( soundOilRealVol, soundOilVol, 0.1f );
				GardatraAudio.SetVolumeOnChannel(20, soundOilRealVol);
			}
			if( bSoundPlatformAmb )
			{
				soundPlatformRealVol = GardatraMath.Lerp( soundPlatformRealVol, soundPlatformVol, 0.1f );
				GardatraAudio.SetVolumeOnChannel(21, soundPlatformRealVol);
			}
			if( bSoundWheelAmb )
			{
				soundWheelRealVol = GardatraMath.Lerp( soundWheelRealVol, soundWheelVol, 0.1f );
				GardatraAudio.SetVolumeOnChannel(18, soundWheelRealVol);
			}
			if( bSoundRockMoveAmb )
			{
				soundRockMoveRealVol = GardatraMath.Lerp( soundRockMoveRealVol, soundRockMoveVol, 0.1f );
				GardatraAudio.SetVolumeOnChannel(22, soundRockMoveRealVol);
			}
			if( bSoundDynamiteAmb )
			{
				soundDynamiteRealVol = GardatraMath.Lerp( soundDynamiteRealVol, soundDynamiteVol, 0.1f );
				GardatraAudio.SetVolumeOnChannel(17, soundDynamiteRealVol);
			}


		}

		/// <summary>
		/// Reduced frame used at level start: a physics step with 10/10 iterations plus object list
		/// and joint updates. It runs no input, player, view, particle or sound updates.
		/// </summary>
		void updateStartLevel()
		{
			phWorld.Step(phTimeStep, 10, 10);
			
			bLevelDestroyed = false;

			// GAME UTILS
			// update game
			lAll.update_all();
			lAll.flush_deleted();
			lAll.objects.AddRange( lAllToAdd.objects );
			lAllToAdd.delete_all_now();

			updateJoints();
		}

		public void setMainFont(cFont font)
		{
			fontMain = font;
		}

		/// <summary>
		/// Drives joint motors each frame by type. Revolute joints use one of four modes, taken in
		/// order: target, sine, rotate-to-player or motor-speed increase. Line joints use target or
		/// sine mode, and pulleys use target mode. Spring joints follow.
		/// </summary>
		void updateJoints()
		{
// update joints
			for( int i = 0; i < joints.Count; i ++ )
			{
				// Proportional control: speed = -gain × (angle − target). For example, angle 0.5,
				// target 0.2 and gain 4 give a speed of -1.2, which turns the joint back toward
				// the target.
				if( joints[i].getJoint().JointType == Box2D.XNA.JointType.Revolute )
				{
					if( joints[i].hasTarget() )
					{
						Box2D.XNA.RevoluteJoint rj = (Box2D.XNA.RevoluteJoint)joints[i].getJoint();

						float result = 0;
			
						result = rj.GetJointAngle() - joints[i].getTargetAngle();
						
						rj.SetMotorSpeed( -joints[i].getTargetGain() * result );
					}
					else if( joints[i].hasSine() )
					{
						Box2D.XNA.RevoluteJoint rj = (Box2D.XNA.RevoluteJoint)joints[i].getJoint();
						// progress advances by the sine speed, and the goal angle is length ×
						// cos(0.5 × progress). The motor speed is the negated error with a gain of
						// 1.
						joints[i].progress += joints[i].getSineSpeed();
						
						float result = 0;
			
						result = rj.GetJointAngle() - joints[i].getSineLength() * (float)Math.Cos( (0.5f * joints[i].progress) );

						// The speed from before this frame's update is kept so that a change of
						// sign, meaning the swing reversed, can trigger a sound.
						float lastSpeed = rj.GetMotorSpeed();

						rj.SetMotorSpeed( -1 * result );

						// dinosaur instances
						if( joints[i].getType() == 1 )
						{
							cVec2f distVec = viewPos - new cVec2f( rj.GetAnchorA() );
							float dist = distVec.getLength();

							// Volume falls linearly with distance from the view: 0 graphics units
							// gives 1, 384 gives 0.5, and 768 or more gives 0 (clamped), which
							// then skips the sound.
							float distVolMod = 1f - ( dist * Globals.world2Gfx )/768f;
							distVolMod = GardatraMath.Clamp<float>( distVolMod, 0f, 1f );

							if( distVolMod > 0 )
							{
								// A plus-to-minus reversal plays the opening sound and a
								// minus-to-plus reversal plays the closing sound.
								if( lastSpeed > 0 && rj.GetMotorSpeed() < 0 )
								{
									GardatraAudio.PlaySfxOnChannel(channelLevelEffect, soundDinoOpen.rand_element(), distVolMod, 1f, 0);
									channelLevelEffect++;

									if( channelLevelEffect > 11)
									{
										channelLevelEffect = 8;
									}
								}
								else if( lastSpeed < 0 && rj.GetMotorSpeed() > 0 )
								{
									GardatraAudio.PlaySfxOnChannel(channelLevelEffect, soundDinoClose.rand_element(), distVolMod, 1f, 0);
									channelLevelEffect++;

									if( channelLevelEffect > 11)
									{
										channelLevelEffect = 8;
									}
								}
							}
						}
						else if( joints[i].getType() == 3 || joints[i].getType() == 2 )
						{
							cVec2f distVec = viewPos - new cVec2f( rj.GetAnchorA() );
							float dist = distVec.getLength();

							float distVolMod = 1f - ( dist * Globals.world2Gfx )/768f;
							distVolMod = GardatraMath.Clamp<float>( distVolMod, 0f, 1f );

							if( distVolMod > 0 )
							{
								if( lastSpeed > 0 && rj.GetMotorSpeed() < 0)
								{
									GardatraAudio.PlaySfxOnChannel(channelLevelEffect, soundMetalGrind.rand_element(), distVolMod, 1f, 0);
									channelLevelEffect++;

									if( channelLevelEffect > 11)
									{
										channelLevelEffect = 8;
									}
								}
								else if( lastSpeed < 0 && rj.GetMotorSpeed() > 0)
								{
									GardatraAudio.PlaySfxOnChannel(channelLevelEffect, soundMetalGrind.rand_element(), distVolMod, 1f, 0);
									channelLevelEffect++;

									if( channelLevelEffect > 11)
									{
										channelLevelEffect = 8;
									}
								}
							}

						}
					}
					else if( joints[i].getRotateToPlayer() )
					{
						Box2D.XNA.RevoluteJoint rj = (Box2D.XNA.RevoluteJoint)joints[i].getJoint();
						if( rj.IsActive() )
						{
							float result = 0;

							// The wanted angle points the joint from its anchor toward the player.
							// RadRelative wraps the error, so the motor turns the short way round
							// at gain 4.
							cVec2f toPlayer = new cVec2f( joints[i].getJoint().GetAnchorA() ) - playerController.getPosition();
							float wantedAngle = -toPlayer.getAngle() + MathHelper.ToRadians(180.0f);
						
							result = GardatraMath.RadRelative( rj.GetJointAngle() - wantedAngle );

							rj.SetMotorSpeed( -4 * result );
						}
					}
					else if( joints[i].hasMotorSpeedInc() )
					{
						Box2D.XNA.RevoluteJoint rj = (Box2D.XNA.RevoluteJoint)joints[i].getJoint();
						if( rj.IsActive() )
						{
							float speed = rj.GetMotorSpeed();
							
							// Adds the increment every frame the joint is active, so the speed
							// keeps growing without limit.
							rj.SetMotorSpeed( speed + joints[i].getMotorSpeedInc() );
						}
					}
				}
				else if( joints[i].getJoint().JointType == Box2D.XNA.JointType.Line )
				{					
					if( joints[i].hasTarget() )
					{
						Box2D.XNA.LineJoint lj = (Box2D.XNA.LineJoint)joints[i].getJoint();

						float result = 0;
			
						// Same proportional rule as revolute targets, applied to translation;
						// getTargetAngle holds a target distance here.
						result = lj.GetJointTranslation() - joints[i].getTargetAngle();
						
						lj.SetMotorSpeed ( -joints[i].getTargetGain() * result );
					}
					else if( joints[i].hasSine() )
					{
						joints[i].progress += joints[i].getSineSpeed();
						
						Box2D.XNA.LineJoint lj = (Box2D.XNA.LineJoint)joints[i].getJoint();
						
						float result = 0;
		
						result = lj.GetJointTranslation() - joints[i].getSineLength() * (float)Math.Cos( (0.5f * joints[i].progress) );
		
						lj.SetMotorSpeed( -1 * result );
					}
				}
				else if( joints[i].getJoint().JointType == Box2D.XNA.JointType.Pulley )
				{
					Box2D.XNA.PulleyJoint pj = (Box2D.XNA.PulleyJoint)joints[i].getJoint();
					
					if( joints[i].hasTarget() )
					{
						Box2D.XNA.PulleyJoint pj2 = (Box2D.XNA.PulleyJoint)joints[i].getJoint();
				
						// Difference between the two rope lengths. Equal, opposite vertical
						// impulses scaled by getTargetAngle push the sides toward equal length;
						// for example, lengths 3 and 1 with gain 0.5 give impulses of -1 and +1.
						float distDiff = pj2.GetLength1() - pj2.GetLength2();

						pj2.GetBodyA().ApplyLinearImpulse( new Microsoft.Xna.Framework.Vector2( 0 , -distDiff * joints[i].getTargetAngle() ), pj2.GetAnchorA() );
						pj2.GetBodyB().ApplyLinearImpulse( new Microsoft.Xna.Framework.Vector2( 0 , distDiff * joints[i].getTargetAngle() ), pj2.GetAnchorB() );
					}
				}
			}
			
			// update spring joints
			for( int i = 0; i < sjoints.Count; i ++ )
			{
				// Spring forces are applied after the motors, using each spring's power, damping,
				// rest length and squash flag.
				AddSpringForce( sjoints[i].getBodyA(), sjoints[i].pointA, sjoints[i].getBodyB(), sjoints[i].pointB, sjoints[i].springPower, sjoints[i].springDamping, sjoints[i].springLength, sjoints[i].bCanSquash );
			}
		}

		/// <summary>
		/// The background is drawn first, before any view transform. The world is then centred on
		/// screen, scaled by viewScale, rotated by -rotToDraw around the screen centre and shifted
		/// so that viewPos sits at the centre. Grid, objects, respawn objects, pickups and
		/// particles are drawn in that order.
		/// </summary>
		void drawLevel()
		{
			gfx2d.pushZ();
			gfx2d.translateZ(3);
			
			// gfx setup
			drawBackground();
			
			// draw
			gfx2d.pushMatrix();
				//offest of the half way and center of the level
				gfx2d.translate( GardatraSystem.GetScreenWidth() * 0.5f, GardatraSystem.GetScreenHeight() * 0.5f);

				// viewPos is in world units and is scaled to graphics units to match the drawn
				// content.
				cVec2f viewPosGfx = (viewPos * Globals.world2Gfx);

				gfx2d.scale( viewScale, viewScale );

				gfx2d.rotate(-rotToDraw);

				gfx2d.pushMatrix();
				
					// transform world so that player position is center of screen
					gfx2d.translate( -viewPosGfx.x, -viewPosGfx.y );
				
					// draw level geometry
					worldGrid.draw( gfx2d, getAAViewBounds() );

					// draw all game objects
					lAll.draw_all( gfx2d );

					// draw all respawn objects
					respawnObjects.draw_all( gfx2d );

					// pickup Object
					pickupObjects.draw_all( gfx2d );

					// draw particles
					gameParticles.draw( gfx2d, getViewBounds() );
				// Each push is matched by a pop, so the matrix and z stacks are left as they were
				// found.
				gfx2d.popMatrix();

			gfx2d.popMatrix();


			gfx2d.popZ();
		}

		void drawBackground()
		{
			// Draws only when the background list holds objects.
			if( backgroundObjects.get_size() > 0 )
			{
				backgroundObjects.draw_all( gfx2d );
			}
		}

		/// <summary>
		/// Draws HUD numbers, the survival timer, the power bar, key icons and the control hint,
		/// and eases the sugar icon's scale.
		/// </summary>
		void drawHUD()
		{
			gfx2d.pushZ();
			gfx2d.translateZ(3);

			// Digit spacing passed to drawNumber: -10 on screens at least 960 wide and -5 on
			// narrower ones.
			int time = -10;

			if( GardatraSystem.GetScreenWidth() >= 960 )
			{
				time = -10;
			}
			else
			{
				time = -5;
			}


			// Counter positions come from named elements in the HUD scene, so moving those
			// elements moves the numbers.
			cVec2f suger1Pos = pHudScene.getElement( "sugerCurrent" ).getPosition();

			if( bSurvivalMode )
			{
				gfx2d.pushMatrix();
					gfx2d.translate( suger1Pos.x, suger1Pos.y );
					
					gfx2d.drawNumber( numbers, (uint)currentSuger, 0, 0, 1, time );
				gfx2d.popMatrix();

				cVec2f timePos = pHudScene.getElement( "time" ).getPosition();

				// The count is divided by 30 before formatting; for example, 90 counts become 3.0.
				float currentTime = survivalTimeCount/30.0f;
				string totalTimeString = GardatraSystem.FormatTime( currentTime, 6 );

				gfx2d.setFont(fontTime);

				gfx2d.pushMatrix();
					gfx2d.translate( timePos.x, timePos.y );
					gfx2d.rotate( MathHelper.ToRadians( -4 ) );
					Color[] col = new Color[4];
					// Timer gradient: one colour pair for levels 0 and 1, another for level 2, and
					// a third for every other level.
					if( currentLevel == 0 || currentLevel == 1 )
					{
						col[0] = new Color( 40,  59,  110, 255 );
						col[1] = new Color( 40,  59,  110, 255 );
						col[2] = new Color( 0 ,  167, 157, 255 );
						col[3] = new Color( 0 ,  167, 157, 255 );
					}
					else if( currentLevel == 2 )
					{
						col[0] = new Color( 5,   219, 166, 255 );
						col[1] = new Color( 5,   219, 166, 255 );
						col[2] = new Color( 130, 220, 190, 255 );
						col[3] = new Color( 130, 220, 190, 255 );
					}
					else
					{
						col[0] = new Color( 255, 150, 31,  255 );
						col[1] = new Color( 255, 150, 31,  255 );
						col[2] = new Color( 255, 255, 31,  255 );
						col[3] = new Color( 255, 255, 31,  255 );
					}
					gfx2d.drawGradientString( 18, totalTimeString.ToCharArray(), col );
				gfx2d.popMatrix();


				// Switches back to the main game's font after the timer is drawn, so later text
				// does not use fontTime.
				gfx2d.setFont(cMainGame.get().getFont());
			}
			else
			{
				gfx2d.pushMatrix();
					gfx2d.translate( suger1Pos.x, suger1Pos.y );
					
					gfx2d.drawNumber( numbers, (uint)currentSuger, 0, 0, 2, time );
				gfx2d.popMatrix();

				cVec2f suger2Pos = pHudScene.getElement( "sugerTotal" ).getPosition();
				gfx2d.pushMatrix();
					gfx2d.translate( suger2Pos.x, suger2Pos.y );
					
					gfx2d.drawNumber( numbers, (uint)totalSuger, 0, 0, 1, time );
				gfx2d.popMatrix();
			}

			{
				// The power bar is clipped horizontally to the player's power value.
				pHudScene.getSprite( "power" ).clipx = new cVec2f( 0, playerController.getPower() );
			}

			pHudScene.draw( gfx2d );

			// suger on the HUD goes back to normal scale over time
			float normalScale = 1f;
			// Shrinks 0.01 per draw call until the scale is at most 1; a scale of 1.2 takes 20
			// draws. The step is tied to drawing, not to updates.
			if( pHudScene.getSprite( "suger" ).getScale().x > normalScale )
			{		
				cVec2f currentScale = pHudScene.getSprite( "suger" ).getScale() - new cVec2f( 0.01f, 0.01f );
				pHudScene.getSprite( "suger" ).setScale( currentScale );
			}
			
			// Each key icon is shown only while its bit is set in getKeys().
			if( ( 8u & getKeys() ) != 0 )
			{
				pHudScene.getSprite( "key_yellow" ).setActive(true);
			}
			else
			{
				pHudScene.getSprite( "key_yellow" ).setActive(false);
			}

			if( ( 1u & getKeys() ) != 0 )
			{
				pHudScene.getSprite( "key_red" ).setActive(true);
			}
			else
			{
				pHudScene.getSprite( "key_red" ).setActive(false);
			}

			if( ( 2u & getKeys() ) != 0 )
			{
				pHudScene.getSprite( "key_green" ).setActive(true);
			}
			else
			{
				pHudScene.getSprite( "key_green" ).setActive(false);
			}

			if( ( 4u & getKeys() ) != 0 )
			{
				pHudScene.getSprite( "key_blue" ).setActive(true);
			}
			else
			{
				pHudScene.getSprite( "key_blue" ).setActive(false);
			}

			// Only one of the two control hints is drawn, chosen by hudControlType.
			if( hudControlType == 0 )
			{
				pHudFireToJump.draw( gfx2d );
			}
			else if( hudControlType == 1 )
			{
				pHudJumpToFire.draw( gfx2d );
			}

			gfx2d.popZ();
		}
	}
}
