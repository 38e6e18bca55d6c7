/*
 * Turns XNA touch, mouse and keyboard input into a per-frame key-state array and a small table of
 * touch slots. It also offers helpers for screen size, language choice and time formatting. Init
 * must run first: it sizes the touch table, creates the renderer and starts audio. Each frame,
 * PreGameUpdate runs before game logic: it reads the touch panel, or the mouse as one simulated
 * touch, maps positions into the 500x300 game space, writes key states and filters accelerometer
 * values. PostGameUpdate runs after game logic and copies current key states to the previous-frame
 * array, so the "just pressed/released" checks compare two consecutive frames.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;
using System.Globalization;

namespace Gardatra
{
	static class GardatraSystem	
	{
		/// <summary>
		/// Bit flags that FormatTime tests one by one; the combined members are ORs of the single
		/// bits, e.g. 0x0F sets all four.
		/// </summary>
		public enum eformatTime
		{
			FORMAT_TIME_HOURS				= 0x00001,
			FORMAT_TIME_MINS				= 0x00002,
			FORMAT_TIME_SECS				= 0x00004,
			FORMAT_TIME_HUNDREDTHS			= 0x00008,
			FORMAT_TIME_HOURS_MINS_SECS_HUNDREDTHS 	= 0x0000F,
			FORMAT_TIME_HOURS_MINS_SECS	 			= 0x00007,
			FORMAT_TIME_MINS_SECS_HUNDREDTHS			= 0x0000E,
			FORMAT_TIME_MINS_SECS 					= 0x00006,
		};

		/// <summary>
		/// Raw screen or mouse coordinates are divided by this factor before being centred into the
		/// GAMEWIDTH x GAMEHEIGHT logical area.
		/// </summary>
		public const float SCREENSCALE = 1.6f;
		public const int GAMEWIDTH = 500;
		public const int GAMEHEIGHT = 300;
		/// <summary>
		/// Init overwrites this with the touch panel's count, capped at the length of the touch
		/// table; every loop over touch slots uses it as its bound.
		/// </summary>
		public static int MAX_SUPPORTED_TOUCHES = 4;
		private static cRenderer gfx3d;

		/// <summary>
		/// Holds all mutable input and timing state; the single instance gSystem is shared by every
		/// static method below.
		/// </summary>
		class cSystemInfo
		{
			public cVec2f mouse = new cVec2f();
			public cVec2f mouseDelta = new cVec2f();
			
			/// <summary>
			/// Indexed by eKey values; 0 means up, 1 pressed, 2 pressed and consumed, 3 repeated.
			/// Any index of 68 or more throws.
			/// </summary>
			public ushort[] aKeyData = new ushort[68];
			public ushort[] aKeyDataPrev = new ushort[68];
			private uint CPUSpeed;
			private uint BusSpeed;
			public cTouchInfo[] aTouches;
			/// <summary>
			/// Weight of the newest acceleration sample in the smoothing in PreGameUpdate. At its
			/// default of 0, orientation and _motion never change and motion equals the raw
			/// acceleration.
			/// </summary>
			public float filterValue;

			
			private string exePath;
			private string appPath;
			private string docPath;
			
			private eScreenOrientation screenOrientation;
			private eScreenOrientation systemScreenOrientation;

			private bool bQuit;

			private uint platformID;
			private uint deviceID;
			private string deviceString;
			/// <summary>
			/// Incremented once per frame by PostGameUpdate; a new touch records it as its start
			/// tick.
			/// </summary>
			public uint updateTick;
			private uint deviceRating;
			private uint oglesVersion;
			private uint numTrianglesDrawn;

			/// <summary>
			/// Frame-rate counters: frames are counted until at least 1000 ticks have passed since
			/// fpsPrevTime, then the count becomes fpsFPS.
			/// </summary>
			public uint fpsPrevTime;
			public uint fpsFrameCount;
			public uint fpsFPS;
			private List<string> vCmdLine;
			public cRenderer gfx3d;
			public cVec3f acceleration = new cVec3f();
			public cVec3f orientation = new cVec3f();
			public cVec3f motion = new cVec3f();
			/// <summary>
			/// _motion is the smoothed acceleration; motion is what remains after subtracting it,
			/// i.e. the fast changes.
			/// </summary>
			public cVec3f _motion = new cVec3f();
		}

		/// <summary>
		/// Shared state instance, created when the class is first used.
		/// </summary>
		private static cSystemInfo gSystem = new cSystemInfo();

		public static void Init ()
		{
			MAX_SUPPORTED_TOUCHES = Microsoft.Xna.Framework.Input.Touch.TouchPanel.GetCapabilities ().MaximumTouchCount;

			// A panel reporting no touches means mouse input: one slot, and the mouse is bound to
			// the game window handle.
			if (MAX_SUPPORTED_TOUCHES == 0) {
				MAX_SUPPORTED_TOUCHES = 1;
				Mouse.WindowHandle = cMainGame.get ().Window.Handle;
				gSystem.aTouches = new cTouchInfo[1];
			} else {
				// The touch table has five slots, and the touch count is capped at five, so a
				// panel reporting ten touches still uses five.
				gSystem.aTouches = new cTouchInfo[5];
				MAX_SUPPORTED_TOUCHES = Math.Min (MAX_SUPPORTED_TOUCHES, gSystem.aTouches.Length);
			}
			// Gives every slot fresh delta and position vectors before any touch arrives; id keeps
			// its default of 0, which findFreeTouchInfoIndex treats as a free slot.
			for (int i = 0; i < gSystem.aTouches.Length; i++) {
				gSystem.aTouches [i].delta = new cVec2f ();
				gSystem.aTouches [i].position = new cVec2f ();
			}
			
			// PreGameUpdate casts this renderer to cRenderer_XNA to read the display size, so it
			// must stay that type.
			gSystem.gfx3d = new cRenderer_XNA ();
			
			GardatraAudio.init ();		
		}

		/// <summary>
		/// Returns the same renderer as GetRenderer.
		/// </summary>
		public static cRenderer GetGfx ()
		{
			return gSystem.gfx3d;
		}
		
		public static cRenderer GetRenderer ()
		{
			return gSystem.gfx3d;
		}
	
		/// <summary>
		/// Returns the fixed logical game width, not the device's pixel width.
		/// </summary>
		public static int GetScreenWidth ()
		{
			return GAMEWIDTH;
		}
		
		public static int GetScreenHeight ()
		{
			return GAMEHEIGHT;
		}

		/// <summary>
		/// Keys and buttons share aKeyData, so these wrappers give the same answers as the button
		/// functions.
		/// </summary>
		public static bool IsKeyPressed (uint button)
		{
			return IsButtonPressed (button);
		}
		
		public static bool IsKeyJustPressed (uint button)
		{
			return IsButtonJustPressed (button);
		}
		
		public static bool IsKeyJustReleased (uint button)
		{
			return IsButtonJustReleased (button);
		}


		/// <summary>
		/// True only for state 1, so a consumed (2) or repeated (3) key reports false.
		/// </summary>
		public static bool IsButtonPressed (uint button)
		{
			return (gSystem.aKeyData [button] == 1);
		}
		
		/// <summary>
		/// True on the first frame of a press: state 1 with previous 0. On the next frame
		/// PostGameUpdate has copied 1 into the previous array, so this returns false.
		/// </summary>
		public static bool IsButtonJustPressed (uint button)
		{
			return (gSystem.aKeyData [button] == 1 && gSystem.aKeyDataPrev [button] == 0);			
		}
		
		/// <summary>
		/// Needs a previous state of exactly 1; a key released after being consumed is reported by
		/// IsConsumedKeyJustReleased instead.
		/// </summary>
		public static bool IsButtonJustReleased (uint button)
		{
			return (gSystem.aKeyData [button] == 0 && gSystem.aKeyDataPrev [button] == 1);	
		}
		
		// flags a key as being pressed and consumed, this is used to stop a key being used to control more than one thing
		public static void ConsumeKey (uint button)
		{	
			// Marks the key only while it is held. State 2 lasts until an input handler writes 0
			// or 1 again. Space rewrites KEY_OK to 1 every held frame, so its consumed state lasts
			// one frame. Touch keys are set to 1 only when a touch starts, so they stay consumed
			// until release.
			if (gSystem.aKeyData [button] != 0)
				gSystem.aKeyData [button] = 2;
		}
		
		public static bool IsConsumedKeyPressed (uint button)
		{	
			return (gSystem.aKeyData [button] == 2);
		}
		
		public static bool IsConsumedKeyJustReleased (uint button)
		{	
			return (gSystem.aKeyData [button] == 0 && gSystem.aKeyDataPrev [button] == 2);
		}

		/// <summary>
		/// Indices at or past MAX_SUPPORTED_TOUCHES get a new default cVec2f instead of slot data;
		/// negative indices throw.
		/// </summary>
		public static cVec2f GetTouchCoord (int i)
		{	
			if (i < MAX_SUPPORTED_TOUCHES)
				return gSystem.aTouches [i].getPosition ();
			return new cVec2f ();
		}
	
		/// <summary>
		/// Movement of touch slot 0 since the previous frame, computed in PreGameUpdate.
		/// </summary>
		public static cVec2f GetMouseDelta ()
		{
			return gSystem.mouseDelta;
		}

		private static uint GetTicksMs ()
		{	
			return 0;
		}

		/// <summary>
		/// No range check beyond the array's own, so an index of five or more throws.
		/// </summary>
		public static cTouchInfo GetTouch (int i)
		{	
			return gSystem.aTouches [i];
		}
	
		/// <summary>
		/// Copies the first MAX_SUPPORTED_TOUCHES slots, free ones (id 0) included, so numTouches
		/// always equals MAX_SUPPORTED_TOUCHES.
		/// </summary>
		public static void GetTouches (out cTouches pout)
		{
			pout = new cTouches ();
			pout.numTouches = 0;
			for (uint a = 0; (a < MAX_SUPPORTED_TOUCHES); a++) {
				pout.aTouches [pout.numTouches++] = gSystem.aTouches [a];
			}
		}

		public static void PreGameUpdate ()
		{	
			
			int SCREEN_WIDTH = (gSystem.gfx3d as cRenderer_XNA).graphics.GraphicsDevice.DisplayMode.Width;
			int SCREEN_HEIGHT = (gSystem.gfx3d as cRenderer_XNA).graphics.GraphicsDevice.DisplayMode.Height;
			
			// In mouse mode the display is taken as 800x480 whatever the device reports.
			if (MAX_SUPPORTED_TOUCHES == 1) {
				SCREEN_WIDTH = 800;
				SCREEN_HEIGHT = 480;
			}
			
			// Swaps the sides so width is the longer one; the mapping always assumes landscape.
			if (SCREEN_HEIGHT > SCREEN_WIDTH) {
				int temp = SCREEN_HEIGHT;
				SCREEN_HEIGHT = SCREEN_WIDTH;
				SCREEN_WIDTH = temp;
			}
			// The left mouse button acts as touch id 1: the first held frame starts it and later
			// held frames move it. A release ends it each frame, but once its slot id is reset to
			// 0 the later ends find no slot and do nothing.
			if (MAX_SUPPORTED_TOUCHES == 1) {
				// Pretend that the touch API is being used so that fancy multitouch properties still work
				MouseState mstate = Mouse.GetState ();
				if (mstate.LeftButton == ButtonState.Pressed) {
					if (findTouchInfoIndex (1) == -1) {
						// Mapping example on a 1280x720 display: 1280/1.6 = 800, and (800 - 500) *
						// 0.5 = 150, so raw x 640 gives 400 - 150 = 250. Likewise 720/1.6 = 450,
						// (450 - 300) * 0.5 = 75, so y 360 gives 225 - 75 = 150, the centre of the
						// game area.
						GardatraSystem.inputTouchStart (1, (int)(Mouse.GetState ().X / GardatraSystem.SCREENSCALE - ((int)((SCREEN_WIDTH / GardatraSystem.SCREENSCALE) - GardatraSystem.GAMEWIDTH) * 0.5f)), (int)(Mouse.GetState ().Y / GardatraSystem.SCREENSCALE - ((int)((SCREEN_HEIGHT / GardatraSystem.SCREENSCALE) - GardatraSystem.GAMEHEIGHT) * 0.5f)));
					} else {
						GardatraSystem.inputTouchMoved (1, (int)(Mouse.GetState ().X / GardatraSystem.SCREENSCALE - ((int)((SCREEN_WIDTH / GardatraSystem.SCREENSCALE) - GardatraSystem.GAMEWIDTH) * 0.5f)), (int)(Mouse.GetState ().Y / GardatraSystem.SCREENSCALE - ((int)((SCREEN_HEIGHT / GardatraSystem.SCREENSCALE) - GardatraSystem.GAMEHEIGHT) * 0.5f)));
					}
				} else if (mstate.LeftButton == ButtonState.Released) {
					GardatraSystem.inputTouchEnded (1, (int)(Mouse.GetState ().X / GardatraSystem.SCREENSCALE - ((int)((SCREEN_WIDTH / GardatraSystem.SCREENSCALE) - GardatraSystem.GAMEWIDTH) * 0.5f)), (int)(Mouse.GetState ().Y / GardatraSystem.SCREENSCALE - ((int)((SCREEN_HEIGHT / GardatraSystem.SCREENSCALE) - GardatraSystem.GAMEHEIGHT) * 0.5f)));
				}
			} else {
				int i = 0;
				TouchCollection touches = Microsoft.Xna.Framework.Input.Touch.TouchPanel.GetState ();
				foreach (TouchLocation touchLocation in touches) {
					
					if (touchLocation.State == TouchLocationState.Pressed) {
						// A Pressed report for an id that is already tracked is ignored, so its
						// slot and start tick are kept.
						if (findTouchInfoIndex (touchLocation.Id) == -1) {
							GardatraSystem.inputTouchStart (touchLocation.Id, (int)(touchLocation.Position.X / GardatraSystem.SCREENSCALE - ((int)((SCREEN_WIDTH / GardatraSystem.SCREENSCALE) - GardatraSystem.GAMEWIDTH) * 0.5f)), (int)(touchLocation.Position.Y / GardatraSystem.SCREENSCALE - ((int)((SCREEN_HEIGHT / GardatraSystem.SCREENSCALE) - GardatraSystem.GAMEHEIGHT) * 0.5f)));
						}
					} else if (touchLocation.State == TouchLocationState.Moved) {
						GardatraSystem.inputTouchMoved (touchLocation.Id, (int)(touchLocation.Position.X / GardatraSystem.SCREENSCALE - ((int)((SCREEN_WIDTH / GardatraSystem.SCREENSCALE) - GardatraSystem.GAMEWIDTH) * 0.5f)), (int)(touchLocation.Position.Y / GardatraSystem.SCREENSCALE - ((int)((SCREEN_HEIGHT / GardatraSystem.SCREENSCALE) - GardatraSystem.GAMEHEIGHT) * 0.5f)));
					} else if (touchLocation.State == TouchLocationState.Released) {
						GardatraSystem.inputTouchEnded (touchLocation.Id, (int)(touchLocation.Position.X / GardatraSystem.SCREENSCALE - ((int)((SCREEN_WIDTH / GardatraSystem.SCREENSCALE) - GardatraSystem.GAMEWIDTH) * 0.5f)), (int)(touchLocation.Position.Y / GardatraSystem.SCREENSCALE - ((int)((SCREEN_HEIGHT / GardatraSystem.SCREENSCALE) - GardatraSystem.GAMEHEIGHT) * 0.5f)));
					}
					
					i++;
				}
			}
			
			// --- Grab the spacebar state as the universal menu selection button
			if (Microsoft.Xna.Framework.Input.Keyboard.GetState().IsKeyDown(Keys.Space))
								GardatraSystem.inputKeyPressed ((uint)(eKey.KEY_OK));
			else
			{
				// KEY_OK is rewritten every frame from the Space key, which clears any consumed
				// state it had.
				GardatraSystem.inputKeyReleased ((uint)(eKey.KEY_OK));
			}
			
			// set the mouse positional delta
			if (gSystem.aKeyData [(uint)eKey.KEY_MOUSE] != 0 && gSystem.aKeyDataPrev [(uint)eKey.KEY_MOUSE] == 0) {
				gSystem.mouseDelta.x = 0;
				gSystem.mouseDelta.y = 0;
				gSystem.mouse = gSystem.aTouches [0].getPosition ();
			} else if (gSystem.aKeyData [(uint)eKey.KEY_MOUSE] == 0 && gSystem.aKeyDataPrev [(uint)eKey.KEY_MOUSE] != 0) {
				gSystem.mouseDelta.x = 0;
				gSystem.mouseDelta.y = 0;
			} else if (gSystem.aKeyData [(uint)eKey.KEY_MOUSE] != 0) {
				// While held, the delta is slot 0's movement since the previous frame.
				gSystem.mouseDelta = gSystem.aTouches [0].getPosition () - gSystem.mouse;
				gSystem.mouse = gSystem.aTouches [0].getPosition ();
			} else {
				gSystem.mouseDelta.x = 0;
				gSystem.mouseDelta.y = 0;
				// With nothing held, the position is parked far outside the 500x300 game area.
				gSystem.mouse.x = 9999999;
				gSystem.mouse.y = 9999999;
			}

			//accelerometer code
			gSystem.orientation = gSystem.acceleration * gSystem.filterValue + gSystem.orientation * (1.0f - gSystem.filterValue);
			// Both smoothed vectors are moving averages. With a filterValue of 0.1: new = 0.1 *
			// acceleration + 0.9 * old. motion then holds the part the average has not caught up
			// with.
			gSystem._motion = gSystem.acceleration * gSystem.filterValue + gSystem._motion * (1.0f - gSystem.filterValue);
			gSystem.motion = gSystem.acceleration - gSystem._motion;
			gSystem.fpsFrameCount++;
			
			{
				uint ticks = GetTicksMs ();
				// The subtraction is unsigned. When a window of at least 1000 ticks closes after
				// 60 frames, fpsFPS becomes 60 and the count restarts.
				if (ticks - gSystem.fpsPrevTime >= 1000) {
					gSystem.fpsFPS = gSystem.fpsFrameCount;
					gSystem.fpsFrameCount = 0;
					gSystem.fpsPrevTime = ticks;
				}
			}
		}
		
		/// <summary>
		/// Must follow game logic; running it before would make every "just" check compare a frame
		/// with itself.
		/// </summary>
		public static void PostGameUpdate ()
		{		
			// new frame, move current buttons to the previous list, ready for the next frame
			// the current list will be built again inside the input handlers
			gSystem.updateTick++;		
			gSystem.aKeyData.CopyTo (gSystem.aKeyDataPrev, 0);
		}

		private static void inputTouchStart (int id, int x, int y)
		{
			// Reuses the slot already holding this id, else the first free one. With every slot
			// busy, the new touch is dropped.
			int i = findFreeTouchInfoIndex (id);
			
			if (i >= 0) {
				gSystem.aTouches [i] = new cTouchInfo ();
				gSystem.aTouches [i].startTick = gSystem.updateTick;
				gSystem.aTouches [i].id = id;
				gSystem.aTouches [i].delta = new cVec2f (0, 0);
				gSystem.aTouches [i].position = transCoords (new cVec2f (x, y));
				// Each slot has its own key: slot 2 presses KEY_1 + 2, so touches can be queried
				// like buttons.
				inputKeyPressed ((uint)((int)eKey.KEY_1 + i));
			}
		}
		
		private static void inputTouchMoved (int id, int x, int y)
		{
			// Moves for untracked ids, e.g. touches dropped for lack of a slot, are ignored.
			int i = findTouchInfoIndex (id);
			if (i >= 0) {
				gSystem.aTouches [i].id = id;
				cVec2f newCoord = transCoords (new cVec2f (x, y));
				gSystem.aTouches [i].delta = newCoord - gSystem.aTouches [i].position;
				gSystem.aTouches [i].position = newCoord;
			}
		}
		
		private static void inputTouchEnded (int id, int x, int y)
		{
			// Keeps the final position and delta readable after release; setting id to 0 frees the
			// slot for reuse.
			int i = findTouchInfoIndex (id);		
			if (i >= 0) {
				cVec2f newCoord = transCoords (new cVec2f (x, y));
				gSystem.aTouches [i].delta = newCoord - gSystem.aTouches [i].position;
				gSystem.aTouches [i].position = newCoord;
				gSystem.aTouches [i].id = 0;
				inputKeyReleased ((uint)((int)eKey.KEY_1 + i));
			}
		}
		
		private static void inputKeyReleased (uint keyID)
		{
			gSystem.aKeyData [keyID] = 0;
		}
		
		private static void inputKeyRepeated (uint keyID)
		{
			// State 3 is not 1, so IsButtonPressed and IsButtonJustPressed report false for it.
			gSystem.aKeyData [keyID] = 3;
		}
		
		private static void inputKeyPressed (uint keyID)
		{
			gSystem.aKeyData [keyID] = 1;
		}
		
		private static int findTouchInfoIndex (int id)
		{	
			// Scans slots in index order and returns the lowest match.
			for (int a = 0; (a < MAX_SUPPORTED_TOUCHES); a++) {
				if (gSystem.aTouches [a].id == id) {
					return a;
				}
			}
			return -1;
		}
		
		private static int findFreeTouchInfoIndex (int id)
		{	
			
			// attempt to find the same id
			for (int a = 0; (a < MAX_SUPPORTED_TOUCHES); a++) {
				if (gSystem.aTouches [a].id == id) {
					return a;
				}
			}			
			// attempt to find a free ID
			for (int a = 0; (a < MAX_SUPPORTED_TOUCHES); a++) {
				if (gSystem.aTouches [a].id == 0) {
					return a;
				}
			}
			return -1;
		}
		
		private static cVec2f transCoords (cVec2f vec)
		{
			// Passes x and y through unchanged in a new cVec2f, so no stored position shares an
			// object with the caller's vector.
			return new cVec2f (vec.x, vec.y);
		}
		
		/// <summary>
		/// The two-letter UI language picks the enum. Spanish splits on the system region (CO gives
		/// LNG_CO), Portuguese on the full culture name pt-BR, and Chinese on zh-TW. Anything
		/// unmatched falls back to English.
		/// </summary>
		public static eLanguage getLanguage()
		{
			string tLang;
			string tLand;
			string tRegion;
			
			// get the current name of the language desired 
			tLang = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
			tLand    = CultureInfo.CurrentUICulture.Name;
			tRegion   = RegionInfo.CurrentRegion.TwoLetterISORegionName;
			
			if(tLang == "fr")
			{
				return eLanguage.LNG_FR;
			}
			else if(tLang == "it") 
			{
				return eLanguage.LNG_IT;
			}
			else if(tLang == "de")
			{
				return eLanguage.LNG_DE;			
			}
			else if(tLang == "es") 
			{
				if(tRegion == "CO")
				{
					return eLanguage.LNG_CO;
				}
				else 
				{
					return eLanguage.LNG_ES;
				}
			}
			else if(tLang == "pt" ) 
			{
				if(tLand == "pt-BR")
				{
					return eLanguage.LNG_BR;
				}
				else
				{
					return eLanguage.LNG_PT;			
				}
			}	
			else if(tLang == "ru")
			{
				return eLanguage.LNG_RU;			
			}
			else if(tLang == "pl")
			{
				return eLanguage.LNG_PL;			
			}
			else if(tLang == "ko")
			{
				return eLanguage.LNG_KO;			
			}
			else if(tLang == "ja")
			{
				return eLanguage.LNG_JA;			
			}
			else if(tLang == "zh")
			{
				if( tLand == "zh-TW")
				{
					return  eLanguage.LNG_ZHT;  
				}
				else
				{
					return eLanguage.LNG_ZH;
				}
			}
			
			return eLanguage.LNG_EN;     // default
		}
		
		// returns the into 2 char directory
		public static string getLanguageDir()
		{
			string tLang;
			string tLand;
			string tRegion;
			
			tLang = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
			tLand    = CultureInfo.CurrentUICulture.Name;
			tRegion   = RegionInfo.CurrentRegion.TwoLetterISORegionName;
			// we need to have a specialist own function to get around the fact we don't have the choice of Br / Pt
			if(tLang == "fr" || tLang == "it" || tLang == "de" || tLang == "ru" || tLang == "pl" || tLang == "ko" || tLang == "ja" )
			{
				return tLang;
			}
			else if(tLang == "es" )
			{
				if(tRegion == "CO")
				{
					return tRegion.ToLower();
				}
				else
				{
					return tLang;
				}
			}
			else if(tLang == "pt" ) // SPECIAL CASE
			{
				if( tLand == "pt-BR")
				{
					return "br";
				}
				else
				{
					return tLang;
				}
            }
            else if(tLang == "zh")  // SPECIAL CASE
            {
				if( tLand == "zh-TW")
				{
					return  "zht";  
				}
				else
				{
					return tLang;
				}
            }
			
			return "en";     // default
		}
		
		/// <summary>
		/// Checks the system region, not the UI language, so a Korean UI in another region returns
		/// false.
		/// </summary>
		public static bool koreaRegion()
		{
			string tregion;

			tregion = RegionInfo.CurrentRegion.TwoLetterISORegionName;
			if (tregion == "KR")
			   return true;
			return false;
		}
		
		// format a time down to hundredths and up to hours, e.g. HH:MM:SS.HH.
		// formatFlags is a bitfield of eformatTime flags (Max HOURS + MINS + SECS + HUNDRETHS).
		static public string FormatTime(float seconds, uint formatFlags, char seperator )
		{
			uint milliseconds;
			
			// The cast truncates: 1.2345 s becomes 1234 ms.
			milliseconds = (uint)(seconds * 1000);
			return FormatTime(milliseconds, formatFlags, seperator);			
		}
		
		public static string FormatTime(float seconds, uint formatFlags)
		{
			// Uses ':' as the separator.
			return FormatTime((uint)(seconds * 1000.0f), formatFlags, ':');
		}

		/// <summary>
		/// Example: 3725678 ms with all four flags gives hours 1, minutes 62 % 60 = 2, seconds 3725
		/// % 60 = 5, hundredths 678 / 10 = 67, i.e. "1:02:05.67". With only minutes and seconds the
		/// minutes do not wrap: "62:05".
		/// </summary>
		public static string FormatTime(uint milliseconds, uint formatFlags, char seperator)
		{
			// convert the flags bitfield into a simpler internal format
			bool bHours = false;
			bool bMins = false;
			bool bSecs = false;
			bool bHundreths = false;
			string text = "";
			
			if(((uint)eformatTime.FORMAT_TIME_HOURS & formatFlags) != 0) bHours  = true;
			if(((uint)eformatTime.FORMAT_TIME_MINS & formatFlags) != 0) bMins  = true;
			if(((uint)eformatTime.FORMAT_TIME_SECS & formatFlags) != 0) bSecs  = true;
			if(((uint)eformatTime.FORMAT_TIME_HUNDREDTHS & formatFlags) != 0) bHundreths  = true;
			
			if(bHours) 
			{				
				// Hours are neither padded nor wrapped, so 100 hours prints as "100".
				text = text + (milliseconds / (60*60*1000)).ToString();
				if(bMins) 
				{
					// Separators are added only between adjacent shown fields, so minutes with
					// hundredths and no seconds run together, as in "0267".
					text = text + seperator;	// add : or ' 
				}					
			}		
			if(bMins)
			{
				uint mins = milliseconds / (60*1000);	// Convert to mins					
				if(bHours)
				{
					mins = mins % 60;	// If we've not shown a full hour we do not wrap around.
				}
				string val = mins.ToString();
				
				while(val.Length < 2) 
				{ 
					val = "0" + val; 
				}
				text = text + val;    				
				if(bSecs) text = text + seperator;	// add : or '
			}
			
			if(bSecs)
			{
				uint secs = milliseconds / 1000;				
				if(bMins)
				{
					secs = secs % 60;	// If we've not shown a full minute, we do not wrap around.
				}
				
				string val = secs.ToString();                
				while(val.Length < 2) 
				{ 
					val = "0" + val; 
				}
				
				text = text + val;
				
				// The separator before hundredths is always '.', whatever separator was passed.
				if(bHundreths) text = text + '.';	// add . if we have more
			}				
			
			if(bHundreths)
			{			
				// Hundredths are truncated, not rounded: 678 ms gives 67 and 9 ms gives "00".
				uint hundreths = milliseconds % 1000;				

				string val = (hundreths / 10).ToString();
				
				while(val.Length < 2) 
				{
					 val = "0" + val; 
				}
				
				text = text + val;
			}
			
			return text;
		}
	}
	
}
