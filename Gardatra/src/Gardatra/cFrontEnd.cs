/*
 * Runs the game's front-end menus as a set of state functions driven by a cStateManager: splash,
 * main menu, options, credits, help, skin customising, chapter, level, survival and challenge
 * selection, level stats, end screen, achievements and leaderboards. loadResources fills the
 * "Frontend" resource set with the scene set for the current screen size, plus sprites and, when
 * missing, the shared fonts. initialise then builds the scene controllers from that set and fills
 * their text boxes with localised strings. update and draw run each frame and forward to the
 * current state. Most states share the fade and bTransition fields to fade in, and to fade out
 * before the next state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
namespace Gardatra
{
	
	/// <summary>
	/// Holds every scene controller, sprite and counter that the state functions use. The states
	/// read and write these fields directly, so a value set in one state's ACTION_START or message
	/// handling carries into the next state. For example, currentChapter and bChallengeMode are set
	/// in chapter select and read by the level and survival screens.
	/// </summary>
	internal class cFrontEnd
	{
		/// <summary>
		/// The state argument picks the first screen. In the trial, 1 opens the end screen and
		/// anything else the splash. In the full version, 1 opens the main menu with parameter 1,
		/// which skips its intro animation; 2 opens the end screen; anything else opens the splash.
		/// </summary>
		public cFrontEnd(int state)
		{
			pRes = null;
			// The manager is bound to this instance, so every StateFunc delegate below runs
			// against this object's fields.
			states = new cStateManager<cFrontEnd>(this);
			if (cMainGame.get().isTrial())
			{
				if (state == 1)
				{
					states.gotoState(new cStateManager<cFrontEnd>.StateFunc(StateEndGame));
				}
				else
				{
					states.gotoState(new cStateManager<cFrontEnd>.StateFunc(StateSplashFadeIn));
				}
			}
			else if (state == 1)
			{
				// The 1 is passed through to StateMainMenu's ACTION_START, where any non-zero
				// value jumps the menu animation to frame 100 instead of playing it from frame 0.
				states.gotoState(new cStateManager<cFrontEnd>.StateFunc(StateMainMenu), 1);
			}
			else if (state == 2)
			{
				states.gotoState(new cStateManager<cFrontEnd>.StateFunc(StateEndGame));
			}
			else
			{
				states.gotoState(new cStateManager<cFrontEnd>.StateFunc(StateSplashFadeIn));
			}
			// Every state's drawing goes through gfx2d, so it has to exist before the first draw
			// call reaches the state manager.
			this.gfx2d = new cGfx2D(GardatraSystem.GetRenderer());
		}

		/// <summary>
		/// The finalizer runs the same cleanup as an explicit unLoadResources call. That method
		/// calls GC.SuppressFinalize, so after an explicit call the finalizer does not run it a
		/// second time.
		/// </summary>
		~cFrontEnd()
		{
			this.unLoadResources();
		}

		/// <summary>
		/// initialise overwrites fontMain with cMainGame.get().pMenuFont, so a font set here before
		/// initialise does not survive it.
		/// </summary>
		public void setMainFont(cFont font)
		{
			this.fontMain = font;
		}

		/// <summary>
		/// Like setMainFont, this value is replaced by cMainGame.get().pChalkFont when initialise
		/// runs.
		/// </summary>
		public void setChalkFont(cFont font)
		{
			this.chalkFont = font;
		}

		/// <summary>
		/// The freshly allocated array is discarded at once, so pHudColour ends up referring to the
		/// caller's own array. initialise hands pHudColour to most setupTextBoxes calls, so those
		/// text boxes get whatever this holds when initialise runs.
		/// </summary>
		public void setMainGradientColour(Color[] color)
		{
			this.pHudColour = new Color[2];
			this.pHudColour = color;
		}

		/// <summary>
		/// Removes the "Frontend" resource set and drops every reference this object holds,
		/// including states, gfx2d, the particle manager and the fixed-size arrays. Because those
		/// arrays and sprite lists are themselves set to null, loadResources and initialise cannot
		/// run again on this instance; a fresh cFrontEnd is needed.
		/// </summary>
		public void unLoadResources()
		{
			// Releases the set that loadResources opened with StartLoading("Frontend"). The global
			// fonts loaded under "Global" are left in place for cMainGame.
			cResourceSet.RemoveResourceSet("Frontend");
			// Suppressing finalization here stops the finalizer from repeating this cleanup once
			// the method has been called directly.
			GC.SuppressFinalize(this);
			if (this.tallyScreenElements != null)
			{
				// Each entry is nulled before the list is cleared and the field dropped; the same
				// pattern repeats for the arrays below.
				for (int i = 0; i < this.tallyScreenElements.Count<string>(); i++)
				{
					this.tallyScreenElements[i] = null;
				}
				this.tallyScreenElements.Clear();
				this.tallyScreenElements = null;
			}
			if (this.tallyScreenText != null)
			{
				for (int j = 0; j < this.tallyScreenText.Count<string>(); j++)
				{
					this.tallyScreenText[j] = null;
				}
				this.tallyScreenText.Clear();
				this.tallyScreenText = null;
			}
			if (this.tallyScreenScales != null)
			{
				this.tallyScreenScales.Clear();
				this.tallyScreenScales = null;
			}
			this.fontMain = null;
			this.chalkFont = null;
			this.menuFont = null;
			this.pHudColour = null;
			this.pWhiteColour = null;
			this.pMenuLeaderboards = null;
			if (this.leaderboardReaders != null)
			{
				for (int k = 0; k < this.leaderboardReaders.Count<LeaderboardReader>(); k++)
				{
					this.leaderboardReaders[k] = null;
				}
				this.leaderboardReaders = null;
			}
			this.achievements = null;
			if (this.pMenuAchievementSubMenu != null)
			{
				for (int l = 0; l < this.pMenuAchievementSubMenu.Count<cGlaControllerScene>(); l++)
				{
					this.pMenuAchievementSubMenu[l] = null;
				}
				this.pMenuAchievementSubMenu = null;
			}
			if (this.achievementIcons != null)
			{
				for (int m = 0; m < this.achievementIcons.Count<Texture2D>(); m++)
				{
					this.achievementIcons[m] = null;
				}
				this.achievementIcons = null;
			}
			this.pMenuAchievements = null;
			this.states = null;
			this.gfx2d = null;
			this.pMenuBackground = null;
			if (this.pMenuLevelScreen != null)
			{
				for (int n = 0; n < this.pMenuLevelScreen.Count<cGlaControllerScene>(); n++)
				{
					this.pMenuLevelScreen[n] = null;
				}
				this.pMenuLevelScreen = null;
			}
			if (this.particles != null)
			{
				// The particle manager is cleared before its reference is dropped.
				this.particles.clear();
				this.particles = null;
			}
			if (this.particleIndiciesHearts != null)
			{
				// The sprite pick lists used for heart, confetti and flower particles are emptied
				// with deleteAll before being released.
				this.particleIndiciesHearts.deleteAll();
				this.particleIndiciesHearts = null;
			}
			if (this.particleIndiciesEnd != null)
			{
				this.particleIndiciesEnd.deleteAll();
				this.particleIndiciesEnd = null;
			}
			if (this.particleIndiciesEndFlower != null)
			{
				this.particleIndiciesEndFlower.deleteAll();
				this.particleIndiciesEndFlower = null;
			}
			this.spriteBlast = null;
			this.pRes = null;
			this.pSet = null;
			this.stickerSugar = null;
			this.stickerSticker = null;
			this.stickerPerfect = null;
			this.stickerTick = null;
			if (this.small_numbers != null)
			{
				for (int i = 0; i < this.small_numbers.Count<cSprite>(); i++)
				{
					this.small_numbers[i] = null;
				}
				this.small_numbers = null;
			}
			if (this.large_numbers != null)
			{
				for (int i = 0; i < this.large_numbers.Count<cSprite>(); i++)
				{
					this.large_numbers[i] = null;
				}
				this.large_numbers = null;
			}
			this.pMenuSplash = null;
			this.pMainMenu = null;
			this.pMainMenuButtons = null;
			this.pMenuOptions = null;
			this.pMenuCredits = null;
			this.pMenuCreditsMain = null;
			this.pMenuHelp = null;
			this.pMenuCustom = null;
			if (this.pMenuCustomScreen != null)
			{
				for (int i = 0; i < this.pMenuCustomScreen.Count<cGlaControllerScene>(); i++)
				{
					this.pMenuCustomScreen[i] = null;
				}
				this.pMenuCustomScreen = null;
			}
			// stormImages is jagged, so each category row is emptied before the outer array is
			// dropped; a null row is skipped.
			if (this.stormImages != null)
			{
				for (int i = 0; i < this.stormImages.Count<cSprite[]>(); i++)
				{
					if (this.stormImages[i] != null)
					{
						for (int j = 0; j < this.stormImages[i].Count<cSprite>(); j++)
						{
							this.stormImages[i][j] = null;
						}
						this.stormImages[i] = null;
					}
				}
				this.stormImages = null;
			}
			if (this.stormHair != null)
			{
				for (int i = 0; i < this.stormHair.Count<cGlaControllerScene>(); i++)
				{
					this.stormHair[i] = null;
				}
				this.stormHair = null;
			}
			if (this.pMenuSurvivalScreen != null)
			{
				for (int i = 0; i < this.pMenuSurvivalScreen.Count<cGlaControllerScene>(); i++)
				{
					this.pMenuSurvivalScreen[i] = null;
				}
				this.pMenuSurvivalScreen = null;
			}
			this.pMenuSurvivalSelect = null;
			this.pMenuChallengeSelect = null;
			this.pMenuLevelSelect = null;
			this.pMenuLevelSelectDots = null;
			this.pMenuLevelStats = null;
			this.pMenuChapterSelect = null;
			this.pMenuEndScreen = null;
		}

		/// <summary>
		/// Loads everything the front end draws: shared fonts if not yet loaded, then the scene set
		/// and sprites into the "Frontend" set. It must run before initialise, which looks up every
		/// scene by name in pSet and reads the fonts from cMainGame.
		/// </summary>
		public void loadResources()
		{
			// The three global fonts load only when all three are still null, so they are loaded
			// once and then shared through cMainGame by later front-end instances and other code.
			if (cMainGame.get().pMenuFont == null && cMainGame.get().pChalkFont == null && cMainGame.get().pFuturaStdCondensed16 == null)
			{
				cResourceSet.SetLoadingCallback(null);
				cResourceSet.StartLoading("Global", false);
				cMainGame.get().pFuturaStdCondensed16 = cResourceSet.LoadFont("Content/res/fonts/" + GardatraSystem.getLanguageDir() + "/FuturaStdCondensed16.bin");
				// Language values up to 7, and Polish, use the standard menu and chalk fonts;
				// Russian uses its own pair; values of 10 and above use CourierNewBold11 for both.
				// A language matching none of these branches loads neither font.
				if ((int)GardatraSystem.getLanguage() <= 7 || GardatraSystem.getLanguage() == eLanguage.LNG_PL)
				{
					cMainGame.get().pMenuFont = cResourceSet.LoadFont("Content/res/fonts/" + GardatraSystem.getLanguageDir() + "/KGDancingOnTheRooftop.bin");
					cMainGame.get().pChalkFont = cResourceSet.LoadFont("Content/res/fonts/" + GardatraSystem.getLanguageDir() + "/manno.bin");
				}
				else if (GardatraSystem.getLanguage() == eLanguage.LNG_RU)
				{
					cMainGame.get().pMenuFont = cResourceSet.LoadFont("Content/res/fonts/" + GardatraSystem.getLanguageDir() + "/ObelixProB-cyr.bin");
					cMainGame.get().pChalkFont = cResourceSet.LoadFont("Content/res/fonts/" + GardatraSystem.getLanguageDir() + "/UKIJDiY.bin");
				}
				else if ((int)GardatraSystem.getLanguage() >= 10)
				{
					cMainGame.get().pMenuFont = cResourceSet.LoadFont("Content/res/fonts/" + GardatraSystem.getLanguageDir() + "/CourierNewBold11.bin");
					cMainGame.get().pChalkFont = cResourceSet.LoadFont("Content/res/fonts/" + GardatraSystem.getLanguageDir() + "/CourierNewBold11.bin");
				}
				// The "Global" set is closed before "Frontend" is started, so the two loading
				// passes do not overlap.
				cResourceSet.EndLoading();
			}
			cResourceSet.ResetFileCount();
			// pRes keeps the set opened here; unLoadResources removes it again by the same name.
			this.pRes = cResourceSet.StartLoading("Frontend", false);
			// Assets are chosen by screen width: exactly 1024 and exactly 960 get their own scene
			// sets, and every other width gets the 480x320 set. In the trial, each branch loads
			// the ".lite" variant of the scene file.
			if (GardatraSystem.GetScreenWidth() == 1024)
			{
				if (cMainGame.get().isTrial())
				{
					this.pSet = cResourceSet.LoadGlaSet("Content/res/frontend/frontendipad.lite.cgla");
				}
				else
				{
					this.pSet = cResourceSet.LoadGlaSet("Content/res/frontend/frontendipad.cgla");
				}
				// These four sticker sprites are drawn over level buttons by drawLevelButton and
				// drawSurvivalButton.
				this.stickerSugar = cResourceSet.LoadSprite("Content/res/frontend/1024_768/LevelSelect/Small_Icons/Cube.png");
				this.stickerSticker = cResourceSet.LoadSprite("Content/res/frontend/1024_768/LevelSelect/Small_Icons/Sticker.png");
				this.stickerPerfect = cResourceSet.LoadSprite("Content/res/frontend/1024_768/LevelSelect/Small_Icons/Star.png");
				this.stickerTick = cResourceSet.LoadSprite("Content/res/frontend/1024_768/LevelSelect/Small_Icons/Tick.png");
				this.spriteBlast = cResourceSet.LoadSprite("Content/res/fx/Flash.png");
				// Digit sprites are stored by digit: file No_i goes into slot i of small_numbers
				// and large_numbers, which drawNumber uses to render scores and totals.
				for (int i = 0; i < 10; i++)
				{
					string path = "Content/res/frontend/1024_768/LevelSelect/SmallNumbers/No_" + i + ".png";
					this.small_numbers[i] = cResourceSet.LoadSprite(path);
				}
				for (int j = 0; j < 10; j++)
				{
					string path = "Content/res/frontend/1024_768/Hud_Numbers/No_" + j + ".png";
					this.large_numbers[j] = cResourceSet.LoadSprite(path);
				}
				// The heart sprite list feeds heartParticles, which picks one element per
				// particle.
				this.particleIndiciesHearts.Add(cResourceSet.LoadSprite("Content/res/frontend/1024_768/LoveHeart.png"));
			}
			else if (GardatraSystem.GetScreenWidth() == 960)
			{
				if (cMainGame.get().isTrial())
				{
					this.pSet = cResourceSet.LoadGlaSet("Content/res/frontend/frontend_960_640.lite.cgla");
				}
				else
				{
					this.pSet = cResourceSet.LoadGlaSet("Content/res/frontend/frontend_960_640.cgla");
				}
				this.stickerSugar = cResourceSet.LoadSprite("Content/res/frontend/1024_768/LevelSelect/Small_Icons/Cube.png");
				this.stickerSticker = cResourceSet.LoadSprite("Content/res/frontend/1024_768/LevelSelect/Small_Icons/Sticker.png");
				this.stickerPerfect = cResourceSet.LoadSprite("Content/res/frontend/1024_768/LevelSelect/Small_Icons/Star.png");
				this.stickerTick = cResourceSet.LoadSprite("Content/res/frontend/1024_768/LevelSelect/Small_Icons/Tick.png");
				for (int k = 0; k < 10; k++)
				{
					string path = "Content/res/frontend/1024_768/LevelSelect/SmallNumbers/No_" + k + ".png";
					this.small_numbers[k] = cResourceSet.LoadSprite(path);
				}
				for (int l = 0; l < 10; l++)
				{
					string path = "Content/res/frontend/1024_768/Hud_Numbers/No_" + l + ".png";
					this.large_numbers[l] = cResourceSet.LoadSprite(path);
				}
				this.particleIndiciesHearts.Add(cResourceSet.LoadSprite("Content/res/frontend/1024_768/LoveHeart.png"));
				this.spriteBlast = cResourceSet.LoadSprite("Content/res/fx/Flash.png");
			}
			else
			{
				if (cMainGame.get().isTrial())
				{
					this.pSet = cResourceSet.LoadGlaSet("Content/res/frontend/frontend_480_320.lite.cgla");
				}
				else
				{
					this.pSet = cResourceSet.LoadGlaSet("Content/res/frontend/frontend_480_320.cgla");
				}
				this.stickerSugar = cResourceSet.LoadSprite("Content/res/frontend/480_320/LevelSelect/Small_Icons/Cube.png");
				this.stickerSticker = cResourceSet.LoadSprite("Content/res/frontend/480_320/LevelSelect/Small_Icons/Sticker.png");
				this.stickerPerfect = cResourceSet.LoadSprite("Content/res/frontend/480_320/LevelSelect/Small_Icons/Star.png");
				this.stickerTick = cResourceSet.LoadSprite("Content/res/frontend/480_320/LevelSelect/Small_Icons/Tick.png");
				// Only the 1024 and 960 branches fill small_numbers; this branch fills
				// large_numbers only. drawSurvivalButton reads small_numbers when the screen width
				// is 960 or more.
				for (int m = 0; m < 10; m++)
				{
					string path = "Content/res/frontend/1024_768/LevelSelect/SmallNumbers/No_" + m + ".png";
					this.large_numbers[m] = cResourceSet.LoadSprite(path);
				}
				this.particleIndiciesHearts.Add(cResourceSet.LoadSprite("Content/res/frontend/1024_768/LoveHeart.png"));
				this.spriteBlast = cResourceSet.LoadSprite("Content/res/fx/Flash.png");
			}
			// Confetti and flower sprites are loaded for every resolution, because StateEndGame
			// and endConfettiBlast use them regardless of screen size.
			this.particleIndiciesEnd.Add(cResourceSet.LoadSprite("Content/res/fx/Con_1.png"));
			this.particleIndiciesEnd.Add(cResourceSet.LoadSprite("Content/res/fx/Con_2.png"));
			this.particleIndiciesEnd.Add(cResourceSet.LoadSprite("Content/res/fx/Con_3.png"));
			this.particleIndiciesEnd.Add(cResourceSet.LoadSprite("Content/res/fx/Con_4.png"));
			this.particleIndiciesEndFlower.Add(cResourceSet.LoadSprite("Content/res/frontend/1024_768/Flower.png"));
			// stormHair slot n holds scene Hair_00n, with two-digit numbers padded to three
			// characters. For example, n=3 gives "Hair_003" and n=10 gives "Hair_010". The slot
			// index is the value stored in the skin's hair field.
			this.stormHair[0] = new cGlaControllerScene(null, this.pSet.findScene("Hair_000"));
			for (int n = 1; n < 11; n++)
			{
				string sceneName = "Hair_";
				if (n < 10)
				{
					sceneName += "00";
				}
				else
				{
					sceneName += "0";
				}
				sceneName += n.ToString();
				this.stormHair[n] = new cGlaControllerScene(null, this.pSet.findScene(sceneName));
			}
			// Rows of stormImages are the customisable parts: 0 hair, 1 jumpers, 2 cups, 3 bases,
			// 4 handles, 5 trail. Column 0 holds the _orig image and columns 1 to 10 the numbered
			// ones, so a skin choice value indexes its column directly.
			this.stormImages[0] = new cSprite[11];
			this.stormImages[0][0] = cResourceSet.LoadSprite("Content/res/frontend/customise/hair/hair_orig.png");
			// The file number is padded to two digits: i=7 loads hair_07.png and i=10 loads
			// hair_10.png.
			for (int i = 1; i < 11; i++)
			{
				string path = "Content/res/frontend/customise/hair/hair_";
				if (i < 10)
				{
					path += "0";
				}
				path += i.ToString();
				path += ".png";
				this.stormImages[0][i] = cResourceSet.LoadSprite(path);
			}
			this.stormImages[1] = new cSprite[11];
			this.stormImages[1][0] = cResourceSet.LoadSprite("Content/res/frontend/customise/jumpers/jumper_orig.png");
			for (int i = 1; i < 11; i++)
			{
				string path = "Content/res/frontend/customise/jumpers/jumper_";
				if (i < 10)
				{
					path += "0";
				}
				path += i.ToString();
				path += ".png";
				this.stormImages[1][i] = cResourceSet.LoadSprite(path);
			}
			this.stormImages[2] = new cSprite[11];
			this.stormImages[2][0] = cResourceSet.LoadSprite("Content/res/frontend/customise/cups/cup_orig.png");
			for (int i = 1; i < 11; i++)
			{
				string path = "Content/res/frontend/customise/cups/cup_";
				if (i < 10)
				{
					path += "0";
				}
				path += i.ToString();
				path += ".png";
				this.stormImages[2][i] = cResourceSet.LoadSprite(path);
			}
			this.stormImages[3] = new cSprite[11];
			this.stormImages[3][0] = cResourceSet.LoadSprite("Content/res/frontend/customise/bases/base_orig.png");
			for (int i = 1; i < 11; i++)
			{
				string path = "Content/res/frontend/customise/bases/base_";
				if (i < 10)
				{
					path += "0";
				}
				path += i.ToString();
				path += ".png";
				this.stormImages[3][i] = cResourceSet.LoadSprite(path);
			}
			this.stormImages[4] = new cSprite[11];
			this.stormImages[4][0] = cResourceSet.LoadSprite("Content/res/frontend/customise/handles/handle_orig.png");
			for (int i = 1; i < 11; i++)
			{
				string path = "Content/res/frontend/customise/handles/handle_";
				if (i < 10)
				{
					path += "0";
				}
				path += i.ToString();
				path += ".png";
				this.stormImages[4][i] = cResourceSet.LoadSprite(path);
			}
			this.stormImages[5] = new cSprite[11];
			this.stormImages[5][0] = cResourceSet.LoadSprite("Content/res/frontend/customise/trail/trail_orig.png");
			for (int i = 1; i < 11; i++)
			{
				string path = "Content/res/frontend/customise/trail/trail_";
				if (i < 10)
				{
					path += "0";
				}
				path += i.ToString();
				path += ".png";
				this.stormImages[5][i] = cResourceSet.LoadSprite(path);
			}
			// Closes the "Frontend" set opened above, so every sprite and the scene set belong to
			// it.
			cResourceSet.EndLoading();
		}

		/// <summary>
		/// Builds every scene controller from pSet and applies localised text, fonts, scales and
		/// gradients to them. It needs loadResources to have run first, for pSet and the fonts. It
		/// also uses pHudColour, which setMainGradientColour supplies.
		/// </summary>
		public void initialise()
		{
			// The fonts come from cMainGame, which loadResources filled, replacing anything passed
			// to setMainFont or setChalkFont.
			this.fontMain = cMainGame.get().pMenuFont;
			this.chalkFont = cMainGame.get().pChalkFont;
			this.particles.reserve(1024u);
			this.currentChapter = 0;
			// Every controller is positioned at the screen centre. Element positions read later
			// through getPosition are relative to that centre, which is why the drawing code adds
			// half the screen width and height to them.
			this.pMenuCustom = new cGlaControllerScene(null, this.pSet.findScene("scrCustomise"));
			this.pMenuCustom.setPosition(new cVec2f((float)GardatraSystem.GetScreenWidth() * 0.5f, (float)GardatraSystem.GetScreenHeight() * 0.5f));
			this.pMenuCustomScreen[0] = new cGlaControllerScene(null, this.pSet.findScene("scrCustomiseHair"));
			this.pMenuCustomScreen[0].setPosition(new cVec2f((float)GardatraSystem.GetScreenWidth() * 0.5f, (float)GardatraSystem.GetScreenHeight() * 0.5f));
			this.pMenuCustomScreen[1] = new cGlaControllerScene(null, this.pSet.findScene("scrCustomiseBody"));
			this.pMenuCustomScreen[1].setPosition(new cVec2f((float)GardatraSystem.GetScreenWidth() * 0.5f, (float)GardatraSystem.GetScreenHeight() * 0.5f));
			this.pMenuCustomScreen[2] = new cGlaControllerScene(null, this.pSet.findScene("scrCustomiseCup"));
			this.pMenuCustomScreen[2].setPosition(new cVec2f((float)GardatraSystem.GetScreenWidth() * 0.5f, (float)GardatraSystem.GetScreenHeight() * 0.5f));
			this.pMenuCustomScreen[3] = new cGlaControllerScene(null, this.pSet.findScene("scrCustomiseBase"));
			this.pMenuCustomScreen[3].setPosition(new cVec2f((float)GardatraSystem.GetScreenWidth() * 0.5f, (float)GardatraSystem.GetScreenHeight() * 0.5f));
			this.pMenuCustomScreen[4] = new cGlaControllerScene(null, this.pSet.findScene("scrCustomiseTrail"));
			this.pMenuCustomScreen[4].setPosition(new cVec2f((float)GardatraSystem.GetScreenWidth() * 0.5f, (float)GardatraSystem.GetScreenHeight() * 0.5f));
			this.pMainMenu = new cGlaControllerScene(null, this.pSet.findScene("scrMainMenu"));
			this.pMainMenu.setPosition(new cVec2f((float)GardatraSystem.GetScreenWidth() * 0.5f, (float)GardatraSystem.GetScreenHeight() * 0.5f));
			this.pMenuChapterSelect = new cGlaControllerScene(null, this.pSet.findScene("scrChapter"));
			this.pMenuChapterSelect.setPosition(new cVec2f((float)GardatraSystem.GetScreenWidth() * 0.5f, (float)GardatraSystem.GetScreenHeight() * 0.5f));
			this.pMainMenuButtons = new cGlaControllerScene(null, this.pSet.findScene("scrMainMenuButtons"));
			this.pMainMenuButtons.setPosition(new cVec2f((float)GardatraSystem.GetScreenWidth() * 0.5f, (float)GardatraSystem.GetScreenHeight() * 0.5f));
			this.pMenuOptions = new cGlaControllerScene(null, this.pSet.findScene("scrOptions"));
			this.pMenuOptions.setPosition(new cVec2f((float)GardatraSystem.GetScreenWidth() * 0.5f, (float)GardatraSystem.GetScreenHeight() * 0.5f));
			this.pMenuCredits = new cGlaControllerScene(null, this.pSet.findScene("scrCreditsBack"));
			this.pMenuCredits.setPosition(new cVec2f((float)GardatraSystem.GetScreenWidth() * 0.5f, (float)GardatraSystem.GetScreenHeight() * 0.5f));
			this.pMenuHelp = new cGlaControllerScene(null, this.pSet.findScene("scrHelp_000"));
			this.pMenuHelp.setPosition(new cVec2f((float)GardatraSystem.GetScreenWidth() * 0.5f, (float)GardatraSystem.GetScreenHeight() * 0.5f));
			this.pMenuCreditsMain = new cGlaControllerScene(null, this.pSet.findScene("scrCredits"));
			this.pMenuCreditsMain.setPosition(new cVec2f((float)GardatraSystem.GetScreenWidth() * 0.5f, (float)GardatraSystem.GetScreenHeight() * 0.5f));
			this.pMenuBackground = new cGlaControllerScene(null, this.pSet.findScene("scrBackground"));
			this.pMenuBackground.setPosition(new cVec2f((float)GardatraSystem.GetScreenWidth() * 0.5f, (float)GardatraSystem.GetScreenHeight() * 0.5f));
			this.pMenuSplash = new cGlaControllerScene(null, this.pSet.findScene("scrSplash"));
			this.pMenuSplash.setPosition(new cVec2f((float)GardatraSystem.GetScreenWidth() * 0.5f, (float)GardatraSystem.GetScreenHeight() * 0.5f));
			this.pMenuLevelScreen[0] = new cGlaControllerScene(null, this.pSet.findScene("scrLevelScreen_000"));
			this.pMenuLevelScreen[0].setPosition(new cVec2f((float)GardatraSystem.GetScreenWidth() * 0.5f, (float)GardatraSystem.GetScreenHeight() * 0.5f));
			this.pMenuLevelScreen[1] = new cGlaControllerScene(null, this.pSet.findScene("scrLevelScreen_001"));
			this.pMenuLevelScreen[1].setPosition(new cVec2f((float)GardatraSystem.GetScreenWidth() * 0.5f, (float)GardatraSystem.GetScreenHeight() * 0.5f));
			this.pMenuLevelScreen[2] = new cGlaControllerScene(null, this.pSet.findScene("scrLevelScreen_002"));
			this.pMenuLevelScreen[2].setPosition(new cVec2f((float)GardatraSystem.GetScreenWidth() * 0.5f, (float)GardatraSystem.GetScreenHeight() * 0.5f));
			this.pMenuLevelScreen[3] = new cGlaControllerScene(null, this.pSet.findScene("scrLevelScreen_003"));
			this.pMenuLevelScreen[3].setPosition(new cVec2f((float)GardatraSystem.GetScreenWidth() * 0.5f, (float)GardatraSystem.GetScreenHeight() * 0.5f));
			this.pMenuLevelSelect = new cGlaControllerScene(null, this.pSet.findScene("scrLevelSelect"));
			this.pMenuLevelSelect.setPosition(new cVec2f((float)GardatraSystem.GetScreenWidth() * 0.5f, (float)GardatraSystem.GetScreenHeight() * 0.5f));
			this.pMenuLevelSelectDots = new cGlaControllerScene(null, this.pSet.findScene("scrLevelDots"));
			this.pMenuLevelSelectDots.setPosition(new cVec2f((float)GardatraSystem.GetScreenWidth() * 0.5f, (float)GardatraSystem.GetScreenHeight() * 0.5f));
			// Both survival page slots are built from the same scene, "scrLevelScreen_S_000".
			this.pMenuSurvivalScreen[0] = new cGlaControllerScene(null, this.pSet.findScene("scrLevelScreen_S_000"));
			this.pMenuSurvivalScreen[0].setPosition(new cVec2f((float)GardatraSystem.GetScreenWidth() * 0.5f, (float)GardatraSystem.GetScreenHeight() * 0.5f));
			this.pMenuSurvivalScreen[1] = new cGlaControllerScene(null, this.pSet.findScene("scrLevelScreen_S_000"));
			this.pMenuSurvivalScreen[1].setPosition(new cVec2f((float)GardatraSystem.GetScreenWidth() * 0.5f, (float)GardatraSystem.GetScreenHeight() * 0.5f));
			this.pMenuSurvivalSelect = new cGlaControllerScene(null, this.pSet.findScene("scrLevelSelect_S"));
			this.pMenuSurvivalSelect.setPosition(new cVec2f((float)GardatraSystem.GetScreenWidth() * 0.5f, (float)GardatraSystem.GetScreenHeight() * 0.5f));
			this.pMenuChallengeSelect = new cGlaControllerScene(null, this.pSet.findScene("scrLevelSelect_C"));
			this.pMenuChallengeSelect.setPosition(new cVec2f((float)GardatraSystem.GetScreenWidth() * 0.5f, (float)GardatraSystem.GetScreenHeight() * 0.5f));
			this.pMenuLevelStats = new cGlaControllerScene(null, this.pSet.findScene("scrLevelStats"));
			this.pMenuLevelStats.setPosition(new cVec2f((float)GardatraSystem.GetScreenWidth() * 0.5f, (float)GardatraSystem.GetScreenHeight() * 0.5f));
			this.pMenuEndScreen = new cGlaControllerScene(null, this.pSet.findScene("scrEnd"));
			this.pMenuEndScreen.setPosition(new cVec2f((float)GardatraSystem.GetScreenWidth() * 0.5f, (float)GardatraSystem.GetScreenHeight() * 0.5f));
			this.pMenuLeaderboards = new cGlaControllerScene(null, this.pSet.findScene("scrLeaderboard"));
			this.pMenuLeaderboards.setPosition(new cVec2f((float)GardatraSystem.GetScreenWidth() * 0.5f, (float)GardatraSystem.GetScreenHeight() * 0.5f));
			this.pMenuAchievements = new cGlaControllerScene(null, this.pSet.findScene("scrAchievements"));
			this.pMenuAchievements.setPosition(new cVec2f((float)GardatraSystem.GetScreenWidth() * 0.5f, (float)GardatraSystem.GetScreenHeight() * 0.5f));
			// Achievement page i is built from the scene named "scrAchievements" followed by i,
			// for i from 0 up to the array length of 6.
			for (int i = 0; i < this.pMenuAchievementSubMenu.Count<cGlaControllerScene>(); i++)
			{
				this.pMenuAchievementSubMenu[i] = new cGlaControllerScene(null, this.pSet.findScene("scrAchievements" + i));
			}
			// Finds out whether the current culture reads "0.5" as one half. If float.Parse throws
			// or returns something other than 0.5, usesCommas is set. changeForCommas then
			// rewrites every scale string to match before it is parsed.
			bool usesCommas = false;
			List<string> testForCommas;
			List<float> testScales;
			try
			{
				List<string> testValues = new List<string>();
				testValues.Add("1");
				testValues.Add("1");
				testValues.Add("0.5");
				testForCommas = testValues;
				testScales = Enumerable.ToList<float>(Enumerable.Select<string, float>(testForCommas, (string x) => float.Parse(x)));
				if (testScales[2] != 0.5f)
				{
					usesCommas = true;
				}
			}
			catch (Exception)
			{
				usesCommas = true;
			}
			// Each screen's data comes in three lists read from frontendText.cxt. Element names
			// are read with language 0 and shared by every language. The display text and scale
			// strings are read for the current language. The three lists are index-aligned for
			// setupTextBoxes.
			List<string> mainMenuElements = GardatraText.LoadPartStringArray("Content/res/text/frontendText.cxt", 0, 12);
			List<string> mainMenuText = GardatraText.LoadPartStringArray("Content/res/text/frontendText.cxt", (byte)GardatraSystem.getLanguage(), 13);
			testForCommas = GardatraText.LoadPartStringArray("Content/res/text/frontendText.cxt", (byte)GardatraSystem.getLanguage(), 14);
			cFrontEnd.changeForCommas(ref testForCommas, usesCommas);
			// Scale strings become floats only after changeForCommas has fitted their decimal
			// separator to the culture, so float.Parse sees the separator it expects.
			List<float> mainMenuScales = Enumerable.ToList<float>(Enumerable.Select<string, float>(testForCommas, (string x) => float.Parse(x)));
			GardatraText.LoadPartStringArray("Content/res/text/frontendText.cxt", (byte)GardatraSystem.getLanguage(), 7);
			testForCommas = GardatraText.LoadPartStringArray("Content/res/text/frontendText.cxt", (byte)GardatraSystem.getLanguage(), 8);
			cFrontEnd.changeForCommas(ref testForCommas, usesCommas);
			Enumerable.ToList<float>(Enumerable.Select<string, float>(testForCommas, (string x) => float.Parse(x)));
			GardatraText.LoadPartStringArray("Content/res/text/frontendText.cxt", 0, 3);
			GardatraText.LoadPartStringArray("Content/res/text/frontendText.cxt", (byte)GardatraSystem.getLanguage(), 4);
			testForCommas = GardatraText.LoadPartStringArray("Content/res/text/frontendText.cxt", (byte)GardatraSystem.getLanguage(), 5);
			cFrontEnd.changeForCommas(ref testForCommas, usesCommas);
			Enumerable.ToList<float>(Enumerable.Select<string, float>(testForCommas, (string x) => float.Parse(x)));
			List<string> optionsElements = GardatraText.LoadPartStringArray("Content/res/text/frontendText.cxt", 0, 15);
			List<string> optionsText = GardatraText.LoadPartStringArray("Content/res/text/frontendText.cxt", (byte)GardatraSystem.getLanguage(), 16);
			testForCommas = GardatraText.LoadPartStringArray("Content/res/text/frontendText.cxt", (byte)GardatraSystem.getLanguage(), 17);
			cFrontEnd.changeForCommas(ref testForCommas, usesCommas);
			List<float> optionsScales = Enumerable.ToList<float>(Enumerable.Select<string, float>(testForCommas, (string x) => float.Parse(x)));
			List<string> customElements = GardatraText.LoadPartStringArray("Content/res/text/frontendText.cxt", 0, 18);
			List<string> customText = GardatraText.LoadPartStringArray("Content/res/text/frontendText.cxt", (byte)GardatraSystem.getLanguage(), 19);
			testForCommas = GardatraText.LoadPartStringArray("Content/res/text/frontendText.cxt", (byte)GardatraSystem.getLanguage(), 20);
			cFrontEnd.changeForCommas(ref testForCommas, usesCommas);
			List<float> customScales = Enumerable.ToList<float>(Enumerable.Select<string, float>(testForCommas, (string x) => float.Parse(x)));
			List<string> chapterElements = GardatraText.LoadPartStringArray("Content/res/text/frontendText.cxt", 0, 21);
			List<string> chapterText = GardatraText.LoadPartStringArray("Content/res/text/frontendText.cxt", (byte)GardatraSystem.getLanguage(), 22);
			testForCommas = GardatraText.LoadPartStringArray("Content/res/text/frontendText.cxt", (byte)GardatraSystem.getLanguage(), 23);
			cFrontEnd.changeForCommas(ref testForCommas, usesCommas);
			List<float> chapterScales = Enumerable.ToList<float>(Enumerable.Select<string, float>(testForCommas, (string x) => float.Parse(x)));
			List<string> levelSelectElements = GardatraText.LoadPartStringArray("Content/res/text/frontendText.cxt", 0, 24);
			List<string> levelSelectText = GardatraText.LoadPartStringArray("Content/res/text/frontendText.cxt", (byte)GardatraSystem.getLanguage(), 25);
			testForCommas = GardatraText.LoadPartStringArray("Content/res/text/frontendText.cxt", (byte)GardatraSystem.getLanguage(), 26);
			cFrontEnd.changeForCommas(ref testForCommas, usesCommas);
			List<float> levelSelectScales = Enumerable.ToList<float>(Enumerable.Select<string, float>(testForCommas, (string x) => float.Parse(x)));
			List<string> survivalElements = GardatraText.LoadPartStringArray("Content/res/text/frontendText.cxt", 0, 39);
			List<string> survivalText = GardatraText.LoadPartStringArray("Content/res/text/frontendText.cxt", (byte)GardatraSystem.getLanguage(), 40);
			testForCommas = GardatraText.LoadPartStringArray("Content/res/text/frontendText.cxt", (byte)GardatraSystem.getLanguage(), 41);
			cFrontEnd.changeForCommas(ref testForCommas, usesCommas);
			List<float> survivalScales = Enumerable.ToList<float>(Enumerable.Select<string, float>(testForCommas, (string x) => float.Parse(x)));
			List<string> challengeElements = GardatraText.LoadPartStringArray("Content/res/text/frontendText.cxt", 0, 48);
			List<string> challengeText = GardatraText.LoadPartStringArray("Content/res/text/frontendText.cxt", (byte)GardatraSystem.getLanguage(), 49);
			testForCommas = GardatraText.LoadPartStringArray("Content/res/text/frontendText.cxt", (byte)GardatraSystem.getLanguage(), 50);
			cFrontEnd.changeForCommas(ref testForCommas, usesCommas);
			List<float> challengeScales = Enumerable.ToList<float>(Enumerable.Select<string, float>(testForCommas, (string x) => float.Parse(x)));
			List<string> levelStatsElements = GardatraText.LoadPartStringArray("Content/res/text/frontendText.cxt", 0, 27);
			List<string> levelStatsText = GardatraText.LoadPartStringArray("Content/res/text/frontendText.cxt", (byte)GardatraSystem.getLanguage(), 28);
			testForCommas = GardatraText.LoadPartStringArray("Content/res/text/frontendText.cxt", (byte)GardatraSystem.getLanguage(), 29);
			cFrontEnd.changeForCommas(ref testForCommas, usesCommas);
			List<float> levelStatsScales = Enumerable.ToList<float>(Enumerable.Select<string, float>(testForCommas, (string x) => float.Parse(x)));
			List<string> creditsElements = GardatraText.LoadPartStringArray("Content/res/text/frontendText.cxt", 0, 30);
			List<string> creditsText = GardatraText.LoadPartStringArray("Content/res/text/frontendText.cxt", (byte)GardatraSystem.getLanguage(), 31);
			testForCommas = GardatraText.LoadPartStringArray("Content/res/text/frontendText.cxt", (byte)GardatraSystem.getLanguage(), 32);
			cFrontEnd.changeForCommas(ref testForCommas, usesCommas);
			List<float> creditsScales = Enumerable.ToList<float>(Enumerable.Select<string, float>(testForCommas, (string x) => float.Parse(x)));
			List<string> helpElements = GardatraText.LoadPartStringArray("Content/res/text/frontendText.cxt", 0, 33);
			List<string> helpText = GardatraText.LoadPartStringArray("Content/res/text/frontendText.cxt", (byte)GardatraSystem.getLanguage(), 34);
			testForCommas = GardatraText.LoadPartStringArray("Content/res/text/frontendText.cxt", (byte)GardatraSystem.getLanguage(), 35);
			cFrontEnd.changeForCommas(ref testForCommas, usesCommas);
			List<float> helpScales = Enumerable.ToList<float>(Enumerable.Select<string, float>(testForCommas, (string x) => float.Parse(x)));
			// The tally lists are kept as fields rather than locals. drawLevelStats uses text
			// entries 0 to 2 for its captions, and drawSurvivalSelectMenu uses entries 3 and 4.
			this.tallyScreenElements = GardatraText.LoadPartStringArray("Content/res/text/frontendText.cxt", 0, 36);
			this.tallyScreenText = GardatraText.LoadPartStringArray("Content/res/text/frontendText.cxt", (byte)GardatraSystem.getLanguage(), 37);
			testForCommas = GardatraText.LoadPartStringArray("Content/res/text/frontendText.cxt", (byte)GardatraSystem.getLanguage(), 38);
			cFrontEnd.changeForCommas(ref testForCommas, usesCommas);
			this.tallyScreenScales = Enumerable.ToList<float>(Enumerable.Select<string, float>(testForCommas, (string x) => float.Parse(x)));
			GardatraText.LoadPartStringArray("Content/res/text/frontendText.cxt", (byte)GardatraSystem.getLanguage(), 52);
			List<string> leaderboardElements = GardatraText.LoadPartStringArray("Content/res/text/frontendText.cxt", 0, 58);
			List<string> leaderboardTitleText = GardatraText.LoadPartStringArray("Content/res/text/frontendText.cxt", (byte)GardatraSystem.getLanguage(), 59);
			testForCommas = GardatraText.LoadPartStringArray("Content/res/text/frontendText.cxt", (byte)GardatraSystem.getLanguage(), 60);
			cFrontEnd.changeForCommas(ref testForCommas, usesCommas);
			List<float> leaderboardScales = Enumerable.ToList<float>(Enumerable.Select<string, float>(testForCommas, (string x) => float.Parse(x)));
			List<string> achievementElements = GardatraText.LoadPartStringArray("Content/res/text/frontendText.cxt", 0, 61);
			List<string> achievementText = GardatraText.LoadPartStringArray("Content/res/text/frontendText.cxt", (byte)GardatraSystem.getLanguage(), 62);
			testForCommas = GardatraText.LoadPartStringArray("Content/res/text/frontendText.cxt", (byte)GardatraSystem.getLanguage(), 63);
			cFrontEnd.changeForCommas(ref testForCommas, usesCommas);
			List<float> achievementScales = Enumerable.ToList<float>(Enumerable.Select<string, float>(testForCommas, (string x) => float.Parse(x)));
			// Keys, names and descriptions are index-aligned. StateAchievements finds a
			// gamer-services achievement's key in achievementKeyText and uses that index into the
			// other two lists.
			this.achievementKeyText = GardatraText.LoadPartStringArray("Content/res/text/frontendText.cxt", (byte)GardatraSystem.getLanguage(), 79);
			this.achievementNameText = GardatraText.LoadPartStringArray("Content/res/text/frontendText.cxt", (byte)GardatraSystem.getLanguage(), 80);
			this.achievementDescriptionText = GardatraText.LoadPartStringArray("Content/res/text/frontendText.cxt", (byte)GardatraSystem.getLanguage(), 81);
			List<string> achievementItemElements = GardatraText.LoadPartStringArray("Content/res/text/frontendText.cxt", 0, 64);
			// Each achievement row gets two empty text entries. The real names and descriptions
			// are written into these boxes at draw time in StateAchievements.
			List<string> achievementItemText = new List<string>();
			achievementItemText.Add("");
			achievementItemText.Add("");
			testForCommas = GardatraText.LoadPartStringArray("Content/res/text/frontendText.cxt", (byte)GardatraSystem.getLanguage(), 66);
			cFrontEnd.changeForCommas(ref testForCommas, usesCommas);
			List<float> achievementItemScales = Enumerable.ToList<float>(Enumerable.Select<string, float>(testForCommas, (string x) => float.Parse(x)));
			// The all-white gradient is used only for the help screen's main text below.
			this.pWhiteColour = new Color[2];
			this.pWhiteColour[0] = new Color(255, 255, 255, 255);
			this.pWhiteColour[1] = new Color(255, 255, 255, 255);
			// Each setupTextBoxes call pairs one scene with its element, text and scale lists,
			// plus the font and gradient that scene's text uses.
			cFrontEnd.setupTextBoxes(this.pMainMenuButtons, mainMenuElements, mainMenuText, this.fontMain, mainMenuScales, this.pHudColour);
			cFrontEnd.setupTextBoxes(this.pMenuOptions, optionsElements, optionsText, this.fontMain, optionsScales, this.pHudColour);
			cFrontEnd.setupTextBoxes(this.pMenuCustom, customElements, customText, this.fontMain, customScales, this.pHudColour);
			cFrontEnd.setupTextBoxes(this.pMenuChapterSelect, chapterElements, chapterText, this.fontMain, chapterScales, this.pHudColour);
			cFrontEnd.setupTextBoxes(this.pMenuLevelSelect, levelSelectElements, levelSelectText, this.fontMain, levelSelectScales, this.pHudColour);
			cFrontEnd.setupTextBoxes(this.pMenuLevelStats, levelStatsElements, levelStatsText, this.fontMain, levelStatsScales, this.pHudColour);
			cFrontEnd.setupTextBoxes(this.pMenuCredits, creditsElements, creditsText, this.fontMain, creditsScales, this.pHudColour);
			// The help scene is set up twice. First it gets its own list in white chalk text, then
			// the credits list with the HUD gradient. setupTextBoxes skips any credits element the
			// help scene lacks.
			cFrontEnd.setupTextBoxes(this.pMenuHelp, helpElements, helpText, this.chalkFont, helpScales, this.pWhiteColour);
			cFrontEnd.setupTextBoxes(this.pMenuHelp, creditsElements, creditsText, this.chalkFont, creditsScales, this.pHudColour);
			cFrontEnd.setupTextBoxes(this.pMenuSurvivalSelect, survivalElements, survivalText, this.fontMain, survivalScales, this.pHudColour);
			cFrontEnd.setupTextBoxes(this.pMenuChallengeSelect, challengeElements, challengeText, this.fontMain, challengeScales, this.pHudColour);
			cFrontEnd.setupTextBoxes(this.pMenuLeaderboards, leaderboardElements, leaderboardTitleText, this.fontMain, leaderboardScales, this.pHudColour);
			cFrontEnd.setupTextBoxes(this.pMenuAchievements, achievementElements, achievementText, this.fontMain, achievementScales, this.pHudColour);
			// The trial build also sets up the buy buttons on the main menu and the end screen,
			// and the end screen's own text and buttons.
			if (cMainGame.get().isTrial())
			{
				Color[] blackColour = new Color[]
				{
					new Color(0, 0, 0, 255),
					new Color(0, 0, 0, 255)
				};
				Color[] buyColour = new Color[]
				{
					new Color(116, 255, 250, 255),
					new Color(250, 116, 255, 255)
				};
				List<string> endElements = GardatraText.LoadPartStringArray("Content/res/text/frontendText.cxt", 0, 67);
				List<string> endText = GardatraText.LoadPartStringArray("Content/res/text/frontendText.cxt", (byte)GardatraSystem.getLanguage(), 68);
				testForCommas = GardatraText.LoadPartStringArray("Content/res/text/frontendText.cxt", (byte)GardatraSystem.getLanguage(), 69);
				cFrontEnd.changeForCommas(ref testForCommas, usesCommas);
				List<float> endScales = Enumerable.ToList<float>(Enumerable.Select<string, float>(testForCommas, (string x) => float.Parse(x)));
				List<string> buyElements = GardatraText.LoadPartStringArray("Content/res/text/frontendText.cxt", 0, 70);
				List<string> buyText = GardatraText.LoadPartStringArray("Content/res/text/frontendText.cxt", (byte)GardatraSystem.getLanguage(), 71);
				testForCommas = GardatraText.LoadPartStringArray("Content/res/text/frontendText.cxt", (byte)GardatraSystem.getLanguage(), 72);
				cFrontEnd.changeForCommas(ref testForCommas, usesCommas);
				List<float> buyScales = Enumerable.ToList<float>(Enumerable.Select<string, float>(testForCommas, (string x) => float.Parse(x)));
				// The buy label is upper-cased for every language except Polish.
				if (GardatraSystem.getLanguage() != eLanguage.LNG_PL)
				{
					buyText[0] = buyText[0].ToUpper();
				}
				List<string> endButtonElements = GardatraText.LoadPartStringArray("Content/res/text/frontendText.cxt", 0, 73);
				List<string> endButtonText = GardatraText.LoadPartStringArray("Content/res/text/frontendText.cxt", (byte)GardatraSystem.getLanguage(), 74);
				testForCommas = GardatraText.LoadPartStringArray("Content/res/text/frontendText.cxt", (byte)GardatraSystem.getLanguage(), 75);
				cFrontEnd.changeForCommas(ref testForCommas, usesCommas);
				List<float> endButtonScales = Enumerable.ToList<float>(Enumerable.Select<string, float>(testForCommas, (string x) => float.Parse(x)));
				cFrontEnd.setupTextBoxes(this.pMainMenuButtons, buyElements, buyText, this.fontMain, buyScales, buyColour);
				cFrontEnd.setupTextBoxes(this.pMenuEndScreen, endElements, endText, this.chalkFont, endScales, blackColour);
				cFrontEnd.setupTextBoxes(this.pMenuEndScreen, buyElements, buyText, this.fontMain, buyScales, buyColour);
				cFrontEnd.setupTextBoxes(this.pMenuEndScreen, endButtonElements, endButtonText, this.fontMain, endButtonScales, this.pHudColour);
			}
			// Builds the item lists for each achievement page. Every page has 3 rows except the
			// last, which has 2, so 6 pages hold 5*3+2 = 17 items.
			for (int j = 0; j < this.pMenuAchievementSubMenu.Length; j++)
			{
				List<string> elements = new List<string>();
				List<string> text = new List<string>();
				List<float> scales = new List<float>();
				int rowCount = 3;
				if (j == this.pMenuAchievementSubMenu.Length - 1)
				{
					rowCount = 2;
				}
				for (int k = 0; k < rowCount; k++)
				{
					for (int l = 0; l < achievementItemElements.Count; l++)
					{
						// The element suffix numbers items across all pages: page j, row k gives
						// k+1+3j. Page 0 covers items 1 to 3, and page 2, row 0 gives 7.
						// StateAchievements looks up the same numbers.
						elements.Add(achievementItemElements[l] + (k + 1 + 3 * j).ToString());
					}
					for (int m = 0; m < achievementItemText.Count; m++)
					{
						text.Add(achievementItemText[m]);
					}
					for (int n = 0; n < achievementItemScales.Count; n++)
					{
						scales.Add(achievementItemScales[n]);
					}
				}
				cFrontEnd.setupTextBoxes(this.pMenuAchievementSubMenu[j], elements, text, this.chalkFont, scales, this.pHudColour);
			}
		}

		/// <summary>
		/// Rewrites each number string in place to suit the culture. A string containing a comma
		/// has its commas turned into dots when usesCommas is false, and is left as is otherwise. A
		/// string without a comma has its dots turned into commas only when usesCommas is true. For
		/// example, with usesCommas true, "0.75" becomes "0,75"; with it false, "1,2" becomes
		/// "1.2".
		/// </summary>
		public static void changeForCommas(ref List<string> testForCommas, bool usesCommas)
		{
			for (int i = 0; i < testForCommas.Count; i++)
			{
				if (testForCommas[i].Contains(','))
				{
					if (!usesCommas)
					{
						string text = "";
						for (int j = 0; j < testForCommas[i].Length; j++)
						{
							if (testForCommas[i][j] != ',')
							{
								text += testForCommas[i][j];
							}
							else
							{
								text += '.';
							}
						}
						testForCommas[i] = text;
					}
				}
				else if (testForCommas[i].Contains('.') && usesCommas)
				{
					string text2 = "";
					for (int k = 0; k < testForCommas[i].Length; k++)
					{
						if (testForCommas[i][k] != '.')
						{
							text2 += testForCommas[i][k];
						}
						else
						{
							text2 += ',';
						}
					}
					testForCommas[i] = text2;
				}
			}
		}

		/// <summary>
		/// Applies text to scene elements named in elements. The first letter picks the element
		/// kind and is stripped to get the element name: 't' is a text box, 'b' a button and 's' a
		/// toggle button, and any other prefix is ignored. For example, "tTitle" addresses element
		/// "Title". The text and scale lists are read at the same index, so they need at least as
		/// many entries as elements.
		/// </summary>
		public static void setupTextBoxes(cGlaControllerScene scene, List<string> elements, List<string> text, cFont font, List<float> scale, Color[] pColour)
		{
			for (int i = 0; i < elements.Count; i++)
			{
				if (elements[i].StartsWith("t"))
				{
					// An element missing from the scene is skipped. One that exists must be of the
					// matching controller type, because the result of each cast is used directly.
					if (scene.getElement(elements[i].Substring(1)) != null)
					{
						(scene.getElement(elements[i].Substring(1)).getSrc() as cGlaElementTextBox).setFont(font);
						(scene.getElement(elements[i].Substring(1)) as cGlaControllerTextBox).setZDepth(-1);
						(scene.getElement(elements[i].Substring(1)) as cGlaControllerTextBox).setTextScale(new cVec2f(scale[i], scale[i]));
						(scene.getElement(elements[i].Substring(1)) as cGlaControllerTextBox).setText(text[i]);
						(scene.getElement(elements[i].Substring(1)) as cGlaControllerTextBox).setGradient(pColour);
					}
				}
				else if (elements[i].StartsWith("b"))
				{
					// Buttons and toggle buttons keep their label in an inner text box named
					// "name", so font, depth, scale, text and gradient all go through that name.
					if (scene.getElement(elements[i].Substring(1)) != null)
					{
						(scene.getElement(elements[i].Substring(1)) as cGlaControllerButton).setTextBoxText("name", text[i]);
						(scene.getElement(elements[i].Substring(1)) as cGlaControllerButton).setTextBoxZDepth("name", -1);
						(scene.getElement(elements[i].Substring(1)) as cGlaControllerButton).setTextBoxScale("name", new cVec2f(scale[i], scale[i]));
						(scene.getElement(elements[i].Substring(1)) as cGlaControllerButton).setTextBoxFont("name", font);
						(scene.getElement(elements[i].Substring(1)) as cGlaControllerButton).setTextBoxGradient("name", pColour);
					}
				}
				else if (elements[i].StartsWith("s") && scene.getElement(elements[i].Substring(1)) != null)
				{
					(scene.getElement(elements[i].Substring(1)) as cGlaControllerToggleButton).setTextBoxText("name", text[i]);
					(scene.getElement(elements[i].Substring(1)) as cGlaControllerToggleButton).setTextBoxZDepth("name", -1);
					(scene.getElement(elements[i].Substring(1)) as cGlaControllerToggleButton).setTextBoxScale("name", new cVec2f(scale[i], scale[i]));
					(scene.getElement(elements[i].Substring(1)) as cGlaControllerToggleButton).setTextBoxFont("name", font);
					(scene.getElement(elements[i].Substring(1)) as cGlaControllerToggleButton).setTextBoxGradient("name", pColour);
				}
			}
		}

		/// <summary>
		/// Empty; the front end's cleanup lives in unLoadResources.
		/// </summary>
		public void unInitialise()
		{
		}

		/// <summary>
		/// Particles are advanced before the state runs, so particles a state spawns during this
		/// update are first moved on the next one.
		/// </summary>
		public void update()
		{
			this.particles.update();
			this.states.update();
		}

		/// <summary>
		/// Maps the current state to the screen a back press leads to, mostly mirroring each
		/// state's actBack handler; from the main menu it exits the game. Checks run in order and
		/// the first match returns. Each comparison builds a new delegate, which equals the stored
		/// one when it wraps the same method on the same instance.
		/// </summary>
		public void backButtonPressed()
		{
			if (this.states.getCurState() == new cStateManager<cFrontEnd>.StateFunc(this.StateChapterSelect))
			{
				this.states.pushState(new cStateManager<cFrontEnd>.StateFunc(this.StateMainMenu), 1);
				this.bTransition = true;
				return;
			}
			if (this.states.getCurState() == new cStateManager<cFrontEnd>.StateFunc(this.StateSurvivalSelect))
			{
				this.states.pushState(new cStateManager<cFrontEnd>.StateFunc(this.StateChapterSelect), 1);
				this.bTransition = true;
				return;
			}
			if (this.states.getCurState() == new cStateManager<cFrontEnd>.StateFunc(this.StateOptions))
			{
				this.states.pushState(new cStateManager<cFrontEnd>.StateFunc(this.StateMainMenu), 1);
				this.bTransition = true;
				return;
			}
			if (this.states.getCurState() == new cStateManager<cFrontEnd>.StateFunc(this.StateCredits))
			{
				this.states.pushState(new cStateManager<cFrontEnd>.StateFunc(this.StateMainMenu), 1);
				this.bTransition = true;
				return;
			}
			if (this.states.getCurState() == new cStateManager<cFrontEnd>.StateFunc(this.StateHelp))
			{
				this.states.pushState(new cStateManager<cFrontEnd>.StateFunc(this.StateMainMenu), 1);
				this.bTransition = true;
				return;
			}
			if (this.states.getCurState() == new cStateManager<cFrontEnd>.StateFunc(this.StateCustom))
			{
				this.states.pushState(new cStateManager<cFrontEnd>.StateFunc(this.StateMainMenu), 1);
				this.bTransition = true;
				return;
			}
			if (this.states.getCurState() == new cStateManager<cFrontEnd>.StateFunc(this.StateSurvivalSelect))
			{
				this.states.pushState(new cStateManager<cFrontEnd>.StateFunc(this.StateChapterSelect), 1);
				this.bTransition = true;
				return;
			}
			// From level select, the trial returns to the main menu and resets currentChapter to
			// 0. The full version returns to chapter select without a parameter.
			if (this.states.getCurState() == new cStateManager<cFrontEnd>.StateFunc(this.StateLevelSelect))
			{
				if (cMainGame.get().isTrial())
				{
					this.currentChapter = 0;
					this.states.pushState(new cStateManager<cFrontEnd>.StateFunc(this.StateMainMenu), 1);
				}
				else
				{
					this.states.pushState(new cStateManager<cFrontEnd>.StateFunc(this.StateChapterSelect));
				}
				this.bTransition = true;
				return;
			}
			if (this.states.getCurState() == new cStateManager<cFrontEnd>.StateFunc(this.StateLevelStats))
			{
				this.states.pushState(new cStateManager<cFrontEnd>.StateFunc(this.StateLevelSelect));
				this.bTransition = true;
				return;
			}
			if (this.states.getCurState() == new cStateManager<cFrontEnd>.StateFunc(this.StateChapterSelect))
			{
				this.states.pushState(new cStateManager<cFrontEnd>.StateFunc(this.StateMainMenu), 1);
				this.bTransition = true;
				return;
			}
			if (this.states.getCurState() == new cStateManager<cFrontEnd>.StateFunc(this.StateSurvivalSelect))
			{
				if (cMainGame.get().isTrial())
				{
					this.states.pushState(new cStateManager<cFrontEnd>.StateFunc(this.StateMainMenu), 1);
					this.bTransition = true;
					return;
				}
			}
			else
			{
				// Back on the main menu ends the game instead of changing state.
				if (this.states.getCurState() == new cStateManager<cFrontEnd>.StateFunc(this.StateMainMenu))
				{
					cMainGame.get().Exit();
					return;
				}
				if (this.states.getCurState() == new cStateManager<cFrontEnd>.StateFunc(this.StateAchievements))
				{
					this.states.pushState(new cStateManager<cFrontEnd>.StateFunc(this.StateMainMenu), 1);
					this.bTransition = true;
					return;
				}
				if (this.states.getCurState() == new cStateManager<cFrontEnd>.StateFunc(this.StateLeaderboards))
				{
					this.states.pushState(new cStateManager<cFrontEnd>.StateFunc(this.StateMainMenu), 1);
					this.bTransition = true;
					return;
				}
				if (this.states.getCurState() == new cStateManager<cFrontEnd>.StateFunc(this.StateEndGame))
				{
					this.states.pushState(new cStateManager<cFrontEnd>.StateFunc(this.StateMainMenu), 1);
					this.bTransition = true;
				}
			}
		}

		/// <summary>
		/// The whole front end is drawn inside a Z push translated by 100. Particles are drawn
		/// after the state, two Z steps further in, in their own nested push. The pops run in
		/// reverse order before flush sends the batch.
		/// </summary>
		public void draw()
		{
			this.gfx2d.pushZ();
			this.gfx2d.translateZ(100);
			this.gfx2d.setColor(Color.White);
			this.states.draw();
			this.gfx2d.pushZ();
			this.gfx2d.translateZ(-2);
			this.particles.draw(this.gfx2d);
			this.gfx2d.popZ();
			this.gfx2d.popZ();
			this.gfx2d.flush();
		}

		/// <summary>
		/// pSet is null until loadResources has run and again after unLoadResources.
		/// </summary>
		public cGlaSet getFrontendSet()
		{
			return this.pSet;
		}

		private void drawMainMenu()
		{
			this.pMainMenu.draw(this.gfx2d);
		}

		/// <summary>
		/// Sets how many level pages the current chapter shows and which buttons are usable, then
		/// picks the start page. Chapter 1 shows a single page of 10, and every other chapter value
		/// shows 4 pages of 10. The start page is the first page holding a locked level, or page 0
		/// when all are open. For example, with levels 0 to 14 open in chapter 0, level 15 is the
		/// first locked one, so the view opens on page 1.
		/// </summary>
		private void setupLevelSelect()
		{
			this.totalLevelScreens = 4;
			this.totalLevelAmount = 10;
			if (this.currentChapter == 1)
			{
				this.totalLevelScreens = 1;
				this.totalLevelAmount = 10;
			}
			this.levelSelectScreen = 3;
			bool foundLocked = false;
			for (int i = 0; i < this.totalLevelScreens; i++)
			{
				for (int j = 0; j < 10; j++)
				{
					if (j < this.totalLevelAmount)
					{
						// Names run from "GameObj000" to "GameObj009"; j stays below 10, so the
						// three-digit pattern holds.
						string name = "GameObj00" + j;
						this.pMenuLevelScreen[i].getButton(name).setVisible(true);
						this.pMenuLevelScreen[i].getButton(name).setButtonSound(null, null, 0, 0);
						// The level index is page*10 + button + chapter*50. In chapter 0, page 2,
						// button 4 is level 24; in chapter 1 the same slot would be 74.
						if (cMainGame.get().getData().isLevelOpen(i * this.totalLevelAmount + j + this.currentChapter * 50))
						{
							this.pMenuLevelScreen[i].getButton(name).setActive(true);
						}
						else
						{
							this.pMenuLevelScreen[i].getButton(name).setActive(false);
							if (!foundLocked)
							{
								foundLocked = true;
								this.levelSelectScreen = i;
							}
						}
					}
					else
					{
						string name2 = "GameObj00" + j;
						this.pMenuLevelScreen[i].getButton(name2).setVisible(false);
					}
				}
			}
			if (!foundLocked)
			{
				this.levelSelectScreen = 0;
			}
		}

		/// <summary>
		/// Draws the progress markers over one level button: a tick when complete, sugar and
		/// sticker icons, and the perfect time with its star. Markers are drawn only when the
		/// button is active. In challenge mode the index becomes 250 + level and the survival page
		/// is used. Marker offsets come from the sub-scene of button GameObj000 on level page 0, so
		/// every button shares that layout.
		/// </summary>
		private void drawLevelButton(int level, int screen)
		{
			int levelIndex = level + screen * 10 + this.currentChapter * 50;
			if (this.bChallengeMode)
			{
				levelIndex = 250 + level;
			}
			cLevelData levelData = cMainGame.get().getData().getLevelData(levelIndex);
			string buttonName = "GameObj00";
			buttonName += level;
			cGlaControllerScene currentLevelScene = this.pMenuLevelScreen[0].getButton("GameObj000").getScene();
			cGlaControllerScene buttonScreen = this.bChallengeMode ? this.pMenuSurvivalScreen[screen] : this.pMenuLevelScreen[screen];
			cVec2f buttonPos = buttonScreen.getButton(buttonName).getPosition();
			// Button positions are relative to the centred scene, so half the screen size is added
			// to get screen coordinates.
			buttonPos += new cVec2f((float)GardatraSystem.GetScreenWidth() * 0.5f, (float)GardatraSystem.GetScreenHeight() * 0.5f);
			if (buttonScreen.getButton(buttonName).isActive())
			{
				if (levelData.bComplete)
				{
					// The tick is drawn with Z translated by -1 inside its own push and pop, so
					// the other stickers keep the button's depth.
					this.gfx2d.pushZ();
					this.gfx2d.translateZ(-1);
					cVec2f pos = buttonPos + currentLevelScene.getElement("Done").getPosition();
					this.gfx2d.drawSprite(this.stickerTick, pos.x, pos.y, 0);
					this.gfx2d.popZ();
				}
				if (levelData.bSugar)
				{
					cVec2f pos = buttonPos + currentLevelScene.getElement("Sugar").getPosition();
					this.gfx2d.drawSprite(this.stickerSugar, pos.x, pos.y, 0);
				}
				if (levelData.bSticker)
				{
					cVec2f pos = buttonPos + currentLevelScene.getElement("Sticker").getPosition();
					this.gfx2d.drawSprite(this.stickerSticker, pos.x, pos.y, 0);
				}
				if (levelData.bPerfect)
				{
					cVec2f pos = buttonPos + currentLevelScene.getElement("Score").getPosition();
					if (GardatraSystem.GetScreenWidth() >= 960)
					{
						// The stored perfect time is divided by 30 and formatted as seconds; for
						// example, 1350 becomes 45 seconds.
						float seconds = (float)levelData.perfectTime / 30f;
						string str = GardatraSystem.FormatTime(seconds, 14u, ':');
						this.gfx2d.setFont(cMainGame.get().getFont());
						this.gfx2d.setColor(new Color(23, 36, 72));
						this.gfx2d.drawString(pos.x, pos.y, 1u, str.ToCharArray());
						this.gfx2d.setColor(Color.White);
					}
					else
					{
						float seconds2 = (float)levelData.perfectTime / 30f;
						string str2 = GardatraSystem.FormatTime(seconds2, 14u, ':');
						this.gfx2d.setFont(cMainGame.get().getFont());
						this.gfx2d.setColor(new Color(23, 36, 72));
						this.gfx2d.drawString(pos.x, pos.y, 0u, str2.ToCharArray());
						this.gfx2d.setColor(Color.White);
					}
					pos = buttonPos + currentLevelScene.getElement("Perfect").getPosition();
					this.gfx2d.drawSprite(this.stickerPerfect, pos.x, pos.y, 0);
				}
			}
		}

		/// <summary>
		/// Draws the level-select frame, the page dots (full version, chapter 0 only) and the
		/// current page shifted by levelSelectOffset. While a page exists on either side, it draws
		/// that page one screen width to the left or right. Dragging therefore shows the neighbour
		/// sliding in. For example, at width 960 and offset 300, the current page sits at x+300 and
		/// the previous page at -660.
		/// </summary>
		private void drawLevelSelectMenu()
		{
			this.pMenuLevelSelect.draw(this.gfx2d);
			if (!cMainGame.get().isTrial() && this.currentChapter == 0)
			{
				this.pMenuLevelSelectDots.draw(this.gfx2d);
			}
			this.gfx2d.setColor(Color.White);
			this.gfx2d.pushMatrix();
			this.gfx2d.translate(this.levelSelectOffset, 0f);
			this.pMenuLevelScreen[this.levelSelectScreen].draw(this.gfx2d);
			for (int i = 0; i < this.totalLevelAmount; i++)
			{
				this.drawLevelButton(i, this.levelSelectScreen);
			}
			if (this.levelSelectScreen > 0)
			{
				this.gfx2d.pushMatrix();
				this.gfx2d.translate((float)(-(float)GardatraSystem.GetScreenWidth()), 0f);
				this.pMenuLevelScreen[this.levelSelectScreen - 1].draw(this.gfx2d);
				for (int j = 0; j < this.totalLevelAmount; j++)
				{
					this.drawLevelButton(j, this.levelSelectScreen - 1);
				}
				this.gfx2d.popMatrix();
			}
			if (this.levelSelectScreen < this.totalLevelScreens - 1)
			{
				this.gfx2d.pushMatrix();
				this.gfx2d.translate((float)GardatraSystem.GetScreenWidth(), 0f);
				this.pMenuLevelScreen[this.levelSelectScreen + 1].draw(this.gfx2d);
				for (int k = 0; k < this.totalLevelAmount; k++)
				{
					this.drawLevelButton(k, this.levelSelectScreen + 1);
				}
				this.gfx2d.popMatrix();
			}
			this.gfx2d.popMatrix();
		}

		/// <summary>
		/// Bursts 12 heart particles from pos. Each gets a random speed of 12 to 48, turned to a
		/// random angle, a life of 3000, a random size between 0.26 and 0.76, a delay of 3 plus
		/// Rand(0,10), downward gravity with a sine sway, and a random spin. A null from
		/// addParticle is skipped, so a full manager simply yields fewer hearts.
		/// </summary>
		private void heartParticles(cVec2f pos)
		{
			for (int i = 0; i < 12; i++)
			{
				cParticle2D particle = this.particles.addParticle();
				if (particle != null)
				{
					cVec2f velocity = new cVec2f(0f, GardatraMath.Randf(12f, 48f));
					velocity.rotate(GardatraMath.Randf(0f, 360f));
					particle.setVelocity(velocity, 0.1f);
					particle.setSprite(this.particleIndiciesHearts.rand_element());
					particle.setPosition(pos);
					particle.setLifeDuration(3000);
					float size = GardatraMath.Randf(0.26f, 0.76f);
					particle.setSize(size, size);
					particle.setDelay(GardatraMath.Rand(0, 10) + 3);
					particle.setGravity(new cVec2f(0f, GardatraMath.Randf(0.3f, 0.5f)));
					particle.setSinGravityMove(GardatraMath.Randf(32f, 128f), 1f, GardatraMath.Randf(0.005f, 0.01f), 15);
					particle.setSinScale(GardatraMath.Randf(0.005f, 0.06f), GardatraMath.Rand(0, 2));
					particle.setRotationAndSpeed(GardatraMath.Randf(6.2831855f), GardatraMath.Randf(-0.1f, 0.1f));
					particle.setDepth(-3);
					particle.finalise(256u);
				}
			}
		}

		/// <summary>
		/// In challenge mode all five buttons on survival page 0 are active. In survival mode
		/// button 0 is always active, and buttons 1 to 4 open once levels 10, 20, 30 and 39
		/// respectively are open.
		/// </summary>
		private void setupSurvivalSelect()
		{
			if (this.bChallengeMode)
			{
				this.pMenuSurvivalScreen[0].getButton("GameObj000").setActive(true);
				this.pMenuSurvivalScreen[0].getButton("GameObj001").setActive(true);
				this.pMenuSurvivalScreen[0].getButton("GameObj002").setActive(true);
				this.pMenuSurvivalScreen[0].getButton("GameObj003").setActive(true);
				this.pMenuSurvivalScreen[0].getButton("GameObj004").setActive(true);
				return;
			}
			this.pMenuSurvivalScreen[0].getButton("GameObj000").setActive(true);
			if (cMainGame.get().getData().isLevelOpen(10))
			{
				this.pMenuSurvivalScreen[0].getButton("GameObj001").setActive(true);
			}
			else
			{
				this.pMenuSurvivalScreen[0].getButton("GameObj001").setActive(false);
			}
			if (cMainGame.get().getData().isLevelOpen(20))
			{
				this.pMenuSurvivalScreen[0].getButton("GameObj002").setActive(true);
			}
			else
			{
				this.pMenuSurvivalScreen[0].getButton("GameObj002").setActive(false);
			}
			if (cMainGame.get().getData().isLevelOpen(30))
			{
				this.pMenuSurvivalScreen[0].getButton("GameObj003").setActive(true);
			}
			else
			{
				this.pMenuSurvivalScreen[0].getButton("GameObj003").setActive(false);
			}
			if (cMainGame.get().getData().isLevelOpen(39))
			{
				this.pMenuSurvivalScreen[0].getButton("GameObj004").setActive(true);
				return;
			}
			this.pMenuSurvivalScreen[0].getButton("GameObj004").setActive(false);
		}

		/// <summary>
		/// The save index is 200 + level + page*10 for survival, or that offset by 250 for
		/// challenge; for example, survival page 0, button 3 reads level 203. Active buttons always
		/// show the sugar icon and the saved score. Widths of 960 and above draw the score from
		/// small_numbers sprites; smaller widths draw it as font text.
		/// </summary>
		private void drawSurvivalButton(int level, int screen)
		{
			int levelIndex = level + screen * 10;
			if (this.bChallengeMode)
			{
				levelIndex += 250;
			}
			else
			{
				levelIndex += 200;
			}
			cLevelData levelData = cMainGame.get().getData().getLevelData(levelIndex);
			string buttonName = "GameObj00";
			buttonName += level;
			cGlaControllerScene currentLevelScene = this.pMenuSurvivalScreen[0].getButton("GameObj000").getScene();
			cVec2f buttonPos = this.pMenuSurvivalScreen[screen].getButton(buttonName).getPosition();
			buttonPos += new cVec2f((float)GardatraSystem.GetScreenWidth() * 0.5f, (float)GardatraSystem.GetScreenHeight() * 0.5f);
			if (this.pMenuSurvivalScreen[screen].getButton(buttonName).isActive())
			{
				cVec2f pos = buttonPos + currentLevelScene.getElement("Sugar").getPosition();
				this.gfx2d.drawSprite(this.stickerSugar, pos.x, pos.y, 0);
				pos = buttonPos + currentLevelScene.getElement("Score").getPosition();
				if (GardatraSystem.GetScreenWidth() >= 960)
				{
					this.gfx2d.drawNumber(this.small_numbers, (uint)levelData.score, pos.x, pos.y, 1u, -6f, 0u);
					return;
				}
				string scoreText = "";
				scoreText += levelData.score;
				this.gfx2d.setFont(cMainGame.get().getFont());
				this.gfx2d.setColor(new Color(23, 36, 72));
				this.gfx2d.drawString(pos.x, pos.y, 1u, scoreText.ToCharArray());
				this.gfx2d.setColor(Color.White);
			}
		}

		/// <summary>
		/// alpha is applied only to the description text; the scenes take the colour already set by
		/// the calling state.
		/// </summary>
		private void drawSurvivalSelectMenu(int alpha)
		{
			if (this.bChallengeMode)
			{
				this.pMenuChallengeSelect.draw(this.gfx2d);
			}
			else
			{
				this.pMenuSurvivalSelect.draw(this.gfx2d);
			}
			this.gfx2d.pushMatrix();
			this.pMenuSurvivalScreen[this.levelSelectScreen].draw(this.gfx2d);
			// Each survival or challenge page has five buttons. Challenge buttons go through
			// drawLevelButton, which maps them to 250 + button while bChallengeMode is set.
			for (int i = 0; i < 5; i++)
			{
				if (this.bChallengeMode)
				{
					this.drawLevelButton(i, this.levelSelectScreen);
				}
				else
				{
					this.drawSurvivalButton(i, this.levelSelectScreen);
				}
			}
			if (this.bChallengeMode)
			{
				cVec2f textPos = this.pMenuSurvivalScreen[0].getElement("sugerText").getPosition();
				// The description is placed at a fixed point at the horizontal centre, a little
				// below the middle in challenge mode, and is wrapped to 70% of the screen width.
				textPos = new cVec2f((float)GardatraSystem.GetScreenWidth() * 0.5f, (float)GardatraSystem.GetScreenHeight() * 0.55f);
				string text = this.tallyScreenText[3];
				cFormatedText formattedText = new cFormatedText(cMainGame.get().getFont(), (int)((float)GardatraSystem.GetScreenWidth() * 0.7f), text);
				this.gfx2d.pushColor();
				this.gfx2d.setColor(new Color(23, 36, 72, alpha));
				this.gfx2d.drawStringFormatted(textPos.x, textPos.y, 0u, formattedText);
				this.gfx2d.popColor();
			}
			else
			{
				cVec2f textPos2 = this.pMenuSurvivalScreen[0].getElement("sugerText").getPosition();
				textPos2 = new cVec2f((float)GardatraSystem.GetScreenWidth() * 0.5f, (float)GardatraSystem.GetScreenHeight() * 0.5f);
				string text2 = this.tallyScreenText[4];
				cFormatedText formattedText2 = new cFormatedText(cMainGame.get().getFont(), (int)((float)GardatraSystem.GetScreenWidth() * 0.7f), text2);
				this.gfx2d.pushColor();
				this.gfx2d.setColor(new Color(23, 36, 72, alpha));
				this.gfx2d.drawStringFormatted(textPos2.x, textPos2.y, 0u, formattedText2);
				this.gfx2d.popColor();
			}
			this.gfx2d.popMatrix();
		}

		/// <summary>
		/// Fades to black and then launches the level passed as param. fader rises by 20 per
		/// update, reaching 280 on the 14th update, which passes the 270 test. Level 0 starts the
		/// comic and every other level starts the game. While fading it redraws the screen the
		/// player came from: levels of 200 and up show the survival or challenge page, 40 shows the
		/// credits, and anything else shows level select.
		/// </summary>
		private int StateStartGame(eStateAction action, int param)
		{
			switch (action)
			{
			case eStateAction.ACTION_START:
				this.fader = 0;
				this.selectedLevel = param;
				return 0;
			case eStateAction.ACTION_UPDATE:
				this.fader += 20;
				if (this.fader >= 270)
				{
					if (this.selectedLevel == 0)
					{
						cMainGame.get().startComic(this.selectedLevel);
					}
					else
					{
						cMainGame.get().startGame(this.selectedLevel);
					}
				}
				break;
			case eStateAction.ACTION_DRAW:
				this.pMenuBackground.draw(this.gfx2d);
				if (this.selectedLevel >= 200)
				{
					this.drawSurvivalSelectMenu(255);
				}
				else if (this.selectedLevel == 40)
				{
					this.pMenuCreditsMain.draw(this.gfx2d);
					this.pMenuCredits.draw(this.gfx2d);
				}
				else
				{
					this.drawLevelSelectMenu();
				}
				this.gfx2d.flush();
				// The overlay alpha is capped at 255, so the screen is fully black from the 13th
				// update (260) onward.
				this.gfx2d.setColor(new Color(0, 0, 0, Math.Min(255, this.fader)));
				this.gfx2d.pushMatrix();
				this.gfx2d.translate(new cVec2f(-0.5f, -0.5f));
				this.gfx2d.fillRect(0, 0, GardatraSystem.GetScreenWidth(), GardatraSystem.GetScreenHeight(), 17);
				this.gfx2d.popMatrix();
				break;
			}
			return 0;
		}

		/// <summary>
		/// Plays two splash stages, stateSplash 0 and then 1. In each stage counter climbs by 25
		/// per update to 255, which ends the stage, or button 1 skips it. Stage 1 first waits 70
		/// updates, as start counts down, before counter rises. During stage 1 the background is
		/// drawn over the splash with counter as its alpha, giving a cross-fade.
		/// </summary>
		private int StateSplashFadeIn(eStateAction action, int param)
		{
			switch (action)
			{
			case eStateAction.ACTION_START:
				this.counter = 0;
				this.start = 0;
				this.stateSplash = 0u;
				return 0;
			case eStateAction.ACTION_UPDATE:
				this.start--;
				if (this.start <= 0)
				{
					this.counter += 25;
					if (this.counter >= 255)
					{
						this.counter = 255;
					}
				}
				if (GardatraSystem.IsButtonJustPressed(1u) || this.counter == 255)
				{
					if (this.stateSplash < 1u)
					{
						this.stateSplash += 1u;
						this.start = 70;
						this.counter = 0;
					}
					else
					{
						// The save flag is set once the splash sequence ends, and only if it was
						// clear.
						if ((cMainGame.get().getData().getFlags() & 1u) == 0u)
						{
							cMainGame.get().getData().setFlags(1u, true);
						}
						// Parameter 0 makes the main menu play its intro animation from frame 0.
						this.states.gotoState(new cStateManager<cFrontEnd>.StateFunc(this.StateMainMenu), 0);
					}
				}
				break;
			case eStateAction.ACTION_DRAW:
				if (this.stateSplash == 0u)
				{
					this.pMenuSplash.draw(this.gfx2d);
				}
				else
				{
					this.pMenuSplash.draw(this.gfx2d);
					this.gfx2d.setColor(new Color(255, 255, 255, this.counter));
					this.pMenuBackground.draw(this.gfx2d);
				}
				this.gfx2d.setColor(Color.White);
				break;
			}
			return 0;
		}

		/// <summary>
		/// The main menu runs its scene animation, spawns heart bursts on set frames, and accepts
		/// input only after frame 30. It then fades its buttons in and handles their messages. On
		/// param 0 the intro plays from frame 0. Any other param jumps to frame 100, so the buttons
		/// respond from the first update.
		/// </summary>
		private int StateMainMenu(eStateAction action, int param)
		{
			switch (action)
			{
			case eStateAction.ACTION_START:
				this.bTransition = false;
				if (param == 0)
				{
					this.fade = 0;
					this.pMainMenu.setFrame(0);
					this.pMainMenu.playAnimation(false);
				}
				else
				{
					this.fade = 0;
					this.pMainMenu.setFrame(100);
				}
				// The "krat" sprite is shown only in the Korean region or with Korean selected;
				// the same check repeats every update.
				if (GardatraSystem.koreaRegion() || GardatraSystem.getLanguage() == eLanguage.LNG_KO)
				{
					this.pMainMenu.getSprite("krat").setActive(true);
				}
				else
				{
					this.pMainMenu.getSprite("krat").setActive(false);
				}
				return 0;
			case eStateAction.ACTION_UPDATE:
			{
				this.pMainMenu.update();
				this.pMainMenu.updateAnimation();
				if (GardatraSystem.koreaRegion() || GardatraSystem.getLanguage() == eLanguage.LNG_KO)
				{
					this.pMainMenu.getSprite("krat").setActive(true);
				}
				else
				{
					this.pMainMenu.getSprite("krat").setActive(false);
				}
				// Heart bursts fire on frames 24, 34, 44 and 54, from the heart1 to heart4
				// elements, whose positions are shifted by half the screen to screen coordinates.
				if (this.pMainMenu.getFrame() == 24)
				{
					cVec2f heartPos = this.pMainMenu.getElement("heart1").getPosition();
					heartPos += new cVec2f((float)GardatraSystem.GetScreenWidth() * 0.5f, (float)GardatraSystem.GetScreenHeight() * 0.5f);
					this.heartParticles(heartPos);
				}
				else if (this.pMainMenu.getFrame() == 34)
				{
					cVec2f heartPos = this.pMainMenu.getElement("heart2").getPosition();
					heartPos += new cVec2f((float)GardatraSystem.GetScreenWidth() * 0.5f, (float)GardatraSystem.GetScreenHeight() * 0.5f);
					this.heartParticles(heartPos);
				}
				else if (this.pMainMenu.getFrame() == 44)
				{
					cVec2f heartPos = this.pMainMenu.getElement("heart3").getPosition();
					heartPos += new cVec2f((float)GardatraSystem.GetScreenWidth() * 0.5f, (float)GardatraSystem.GetScreenHeight() * 0.5f);
					this.heartParticles(heartPos);
				}
				else if (this.pMainMenu.getFrame() == 54)
				{
					cVec2f heartPos = this.pMainMenu.getElement("heart4").getPosition();
					heartPos += new cVec2f((float)GardatraSystem.GetScreenWidth() * 0.5f, (float)GardatraSystem.GetScreenHeight() * 0.5f);
					this.heartParticles(heartPos);
				}
				if (this.pMainMenu.getFrame() > 30)
				{
					// While leaving, only the fade-out runs; input is ignored until popState
					// completes the switch.
					if (this.bTransition)
					{
						this.fade -= 55;
						if (this.fade <= 0)
						{
							this.states.popState();
						}
						return 0;
					}
					this.fade += 55;
					this.fade = GardatraMath.Clamp<int>(this.fade, 0, 255);
					// Button 6 jumps straight to the end screen with gotoState, without the
					// fade-out used by the menu buttons.
					if (GardatraSystem.IsButtonJustPressed(6u))
					{
						this.states.gotoState(new cStateManager<cFrontEnd>.StateFunc(this.StateEndGame));
					}
					this.pMainMenuButtons.update();
					// Every queued message is handled in the same update. actCrystal, actFacebook
					// and actTwitter are left with no effect.
					while (this.pMainMenuButtons.mh.hasMsg())
					{
						cGardatraMsg msg = this.pMainMenuButtons.mh.popMsg();
						if (msg.getText() == "actPlay")
						{
							// The trial skips chapter select: it fixes chapter 0 and opens level
							// select directly.
							if (cMainGame.get().isTrial())
							{
								this.currentChapter = 0;
								this.states.pushState(new cStateManager<cFrontEnd>.StateFunc(this.StateLevelSelect));
							}
							else
							{
								this.states.pushState(new cStateManager<cFrontEnd>.StateFunc(this.StateChapterSelect));
							}
							this.bTransition = true;
						}
						else if (cMainGame.get().isTrial() && msg.getText() == "actBuy")
						{
							Guide.ShowMarketplace(PlayerIndex.One);
						}
						else if (msg.getText() == "actOptions")
						{
							this.states.pushState(new cStateManager<cFrontEnd>.StateFunc(this.StateOptions));
							this.bTransition = true;
						}
						else if (msg.getText() != "actCrystal" && msg.getText() != "actFacebook" && msg.getText() != "actTwitter")
						{
							// actGardatra opens the credits only in the full version; in the trial
							// that message does nothing.
							if (msg.getText() == "actGardatra" && !cMainGame.get().isTrial())
							{
								this.states.pushState(new cStateManager<cFrontEnd>.StateFunc(this.StateCredits));
								this.bTransition = true;
							}
							else if (msg.getText() == "actHelp")
							{
								this.states.pushState(new cStateManager<cFrontEnd>.StateFunc(this.StateHelp));
								this.bTransition = true;
							}
							else if (msg.getText() == "custom")
							{
								this.states.pushState(new cStateManager<cFrontEnd>.StateFunc(this.StateCustom), 1);
								this.bTransition = true;
							}
							else if (msg.getText() == "achievements")
							{
								this.states.pushState(new cStateManager<cFrontEnd>.StateFunc(this.StateAchievements), 1);
								this.bTransition = true;
							}
							else if (msg.getText() == "leaderboard")
							{
								this.states.pushState(new cStateManager<cFrontEnd>.StateFunc(this.StateLeaderboards), 1);
								this.bTransition = true;
							}
						}
					}
				}
				break;
			}
			case eStateAction.ACTION_DRAW:
				this.pMenuBackground.draw(this.gfx2d);
				this.drawMainMenu();
				this.gfx2d.setColor(new Color(255, 255, 255, this.fade));
				this.pMainMenuButtons.draw(this.gfx2d);
				this.gfx2d.setColor(Color.White);
				break;
			}
			return 0;
		}

		/// <summary>
		/// Options shows two toggles that follow the audio volumes. Music and sound each count as
		/// on when their volume is above 0.
		/// </summary>
		private int StateOptions(eStateAction action, int param)
		{
			switch (action)
			{
			case eStateAction.ACTION_START:
				this.bTransition = false;
				this.fade = 0;
				if (GardatraAudio.GetMusicVolume() > 0f)
				{
					this.pMenuOptions.getToggleButton("butMusic").setTicked(true);
				}
				else
				{
					this.pMenuOptions.getToggleButton("butMusic").setTicked(false);
				}
				if (GardatraAudio.GetSfxVolume() > 0f)
				{
					this.pMenuOptions.getToggleButton("butSfx").setTicked(true);
				}
				else
				{
					this.pMenuOptions.getToggleButton("butSfx").setTicked(false);
				}
				return 0;
			case eStateAction.ACTION_UPDATE:
				if (this.bTransition)
				{
					this.fade -= 55;
					if (this.fade <= 0)
					{
						this.states.popState();
					}
					return 0;
				}
				this.fade += 55;
				this.fade = GardatraMath.Clamp<int>(this.fade, 0, 255);
				this.pMenuOptions.update();
				while (this.pMenuOptions.mh.hasMsg())
				{
					cGardatraMsg msg = this.pMenuOptions.mh.popMsg();
					if (msg.getText() == "actBack")
					{
						this.states.pushState(new cStateManager<cFrontEnd>.StateFunc(this.StateMainMenu), 1);
						this.bTransition = true;
					}
					else if (msg.getText() == "actMusic")
					{
						// A non-zero parameter turns music on at full volume and restarts track 1.
						// Zero stops the music and sets its volume to 0, so it reads as off when
						// the screen is next opened.
						int musicOn = msg.getParami();
						if (musicOn != 0)
						{
							GardatraAudio.SetMusicVolume(1f);
							cMainGame.get().playMusic(1);
						}
						else
						{
							GardatraAudio.StopMusic();
							GardatraAudio.SetMusicVolume(0f);
						}
					}
					else if (msg.getText() == "actSound")
					{
						// Sound effects are only switched between volume 1 and 0; nothing is
						// played here.
						int soundOn = msg.getParami();
						if (soundOn != 0)
						{
							GardatraAudio.SetSfxVolume(1f);
						}
						else
						{
							GardatraAudio.SetSfxVolume(0f);
						}
					}
				}
				break;
			case eStateAction.ACTION_DRAW:
				this.pMenuBackground.draw(this.gfx2d);
				this.gfx2d.setColor(new Color(255, 255, 255, this.fade));
				this.pMenuOptions.draw(this.gfx2d);
				this.gfx2d.setColor(Color.White);
				break;
			}
			return 0;
		}

		/// <summary>
		/// Credits restarts its animation on entry. actCredits goes to StateStartGame with 40,
		/// which shows the credits while fading and then starts level 40.
		/// </summary>
		private int StateCredits(eStateAction action, int param)
		{
			switch (action)
			{
			case eStateAction.ACTION_START:
				this.bTransition = false;
				this.fade = 0;
				this.pMenuCreditsMain.resetAnimation();
				this.pMenuCreditsMain.playAnimation(false);
				return 0;
			case eStateAction.ACTION_UPDATE:
				if (this.bTransition)
				{
					this.fade -= 55;
					if (this.fade <= 0)
					{
						this.states.popState();
					}
					return 0;
				}
				this.fade += 55;
				this.fade = GardatraMath.Clamp<int>(this.fade, 0, 255);
				this.pMenuCreditsMain.updateAnimation();
				this.pMenuCredits.update();
				while (this.pMenuCredits.mh.hasMsg())
				{
					cGardatraMsg msg = this.pMenuCredits.mh.popMsg();
					if (msg.getText() == "actBack")
					{
						this.states.pushState(new cStateManager<cFrontEnd>.StateFunc(this.StateMainMenu), 1);
						this.bTransition = true;
					}
					else if (msg.getText() == "actCredits")
					{
						this.states.pushState(new cStateManager<cFrontEnd>.StateFunc(this.StateStartGame), 40);
						this.bTransition = true;
					}
				}
				break;
			case eStateAction.ACTION_DRAW:
				this.pMenuBackground.draw(this.gfx2d);
				this.gfx2d.setColor(new Color(255, 255, 255, this.fade));
				this.pMenuCreditsMain.draw(this.gfx2d);
				this.pMenuCredits.draw(this.gfx2d);
				this.gfx2d.setColor(Color.White);
				break;
			}
			return 0;
		}

		/// <summary>
		/// Help restarts its scene animation on entry; back is its only message.
		/// </summary>
		private int StateHelp(eStateAction action, int param)
		{
			switch (action)
			{
			case eStateAction.ACTION_START:
				this.bTransition = false;
				this.fade = 0;
				this.pMenuHelp.resetAnimation();
				this.pMenuHelp.playAnimation(true);
				return 0;
			case eStateAction.ACTION_UPDATE:
				if (this.bTransition)
				{
					this.fade -= 55;
					if (this.fade <= 0)
					{
						this.states.popState();
					}
					return 0;
				}
				this.fade += 55;
				this.fade = GardatraMath.Clamp<int>(this.fade, 0, 255);
				this.pMenuHelp.updateAnimation();
				this.pMenuHelp.update();
				while (this.pMenuHelp.mh.hasMsg())
				{
					cGardatraMsg msg = this.pMenuHelp.mh.popMsg();
					if (msg.getText() == "actBack")
					{
						this.states.pushState(new cStateManager<cFrontEnd>.StateFunc(this.StateMainMenu), 1);
						this.bTransition = true;
					}
				}
				break;
			case eStateAction.ACTION_DRAW:
				this.pMenuBackground.draw(this.gfx2d);
				this.gfx2d.setColor(new Color(255, 255, 255, this.fade));
				this.pMenuHelp.draw(this.gfx2d);
				this.gfx2d.setColor(Color.White);
				break;
			}
			return 0;
		}

		/// <summary>
		/// Skin customising: screen is the active tab, where 0 is hair, 1 body, 2 cup, 3 core (base
		/// and handle) and 4 trail. The tab toggles are but0 to but4 on pMenuCustom, and each tab's
		/// choice buttons are but0 to but10 on pMenuCustomScreen[screen]. On entry, tab 0 is
		/// selected and the preview is rebuilt from the saved skin.
		/// </summary>
		private int StateCustom(eStateAction action, int param)
		{
			switch (action)
			{
			case eStateAction.ACTION_START:
			{
				this.bTransition = false;
				this.fade = 0;
				this.pMenuCustom.playChildrenAnimation(true);
				this.screen = 0;
				this.pMenuCustom.getToggleButton("but0").setTicked(true);
				this.pMenuCustom.getToggleButton("but1").setTicked(false);
				this.pMenuCustom.getToggleButton("but2").setTicked(false);
				this.pMenuCustom.getToggleButton("but3").setTicked(false);
				this.pMenuCustom.getToggleButton("but4").setTicked(false);
				this.setupCustomScreen(0);
				cStormSkinData stormSkin = cMainGame.get().getData().getStormSkin();
				cGlaControllerScene scene = this.pMenuCustom.getScene("storm").getScene();
				// The preview is edited through its source tracks. Hair swaps in the stormHair
				// scene, body uses stormImages row 1, cup row 2, and the core choice sets both the
				// base (row 3) and the handle (row 4). The trail choice is not applied to this
				// preview.
				scene.getScene("body").getScene().getScene("hair").getSrcSceneObj().trkSceneRef.setValueAll(this.stormHair[stormSkin.hair].getSrcScene());
				scene.getScene("body").getScene().getSprite("body").getSrcSprite().trkSprite.setValueAll(this.stormImages[1][stormSkin.body]);
				scene.getScene("cup").getScene().getSprite("cup").getSrcSprite().trkSprite.setValueAll(this.stormImages[2][stormSkin.cup]);
				scene.getScene("cup").getScene().getSprite("base").getSrcSprite().trkSprite.setValueAll(this.stormImages[3][stormSkin.core]);
				scene.getScene("cup").getScene().getSprite("handle").getSrcSprite().trkSprite.setValueAll(this.stormImages[4][stormSkin.core]);
				// After the tracks are edited, the storm controller is given the edited source
				// scene again and its animation is advanced once, so the new parts show.
				this.pMenuCustom.getScene("storm").getScene().setSceneUnsafe(scene.getSrcScene());
				this.pMenuCustom.getScene("storm").updateAnimation();
				return 0;
			}
			case eStateAction.ACTION_UPDATE:
			{
				if (this.bTransition)
				{
					this.fade -= 55;
					if (this.fade <= 0)
					{
						this.states.popState();
					}
					return 0;
				}
				this.fade += 55;
				this.fade = GardatraMath.Clamp<int>(this.fade, 0, 255);
				this.pMenuCustom.updateAnimation();
				string buttonName = "but";
				buttonName += this.screen;
				// The current tab is re-ticked every update before input is read, so it stays
				// ticked even if the player toggles it off.
				this.pMenuCustom.getToggleButton(buttonName).setTicked(true);
				this.pMenuCustom.update();
				while (this.pMenuCustom.mh.hasMsg())
				{
					cGardatraMsg msg = this.pMenuCustom.mh.popMsg();
					if (msg.getText() == "actBack")
					{
						this.states.pushState(new cStateManager<cFrontEnd>.StateFunc(this.StateMainMenu), 1);
						this.bTransition = true;
					}
					else if (msg.getText().StartsWith("act"))
					{
						// A message "actN" selects tab N; for example, "act3" opens the core tab.
						// actBack is handled first, and any other "act" message must end in an
						// integer for int.Parse.
						this.screen = int.Parse(msg.getText().Substring(3));
						if (this.screen != 0)
						{
							this.pMenuCustom.getToggleButton("but0").setTicked(false);
						}
						if (this.screen != 1)
						{
							this.pMenuCustom.getToggleButton("but1").setTicked(false);
						}
						if (this.screen != 2)
						{
							this.pMenuCustom.getToggleButton("but2").setTicked(false);
						}
						if (this.screen != 3)
						{
							this.pMenuCustom.getToggleButton("but3").setTicked(false);
						}
						if (this.screen != 4)
						{
							this.pMenuCustom.getToggleButton("but4").setTicked(false);
						}
						this.setupCustomScreen(this.screen);
					}
				}
				cStormSkinData skin = cMainGame.get().getData().getStormSkin();
				buttonName = "but";
				if (this.screen == 0)
				{
					buttonName += skin.hair;
				}
				else if (this.screen == 1)
				{
					buttonName += skin.body;
				}
				else if (this.screen == 2)
				{
					buttonName += skin.cup;
				}
				else if (this.screen == 3)
				{
					buttonName += skin.core;
				}
				else if (this.screen == 4)
				{
					buttonName += skin.trail;
				}
				// The saved choice for the open tab is re-ticked each update, keeping exactly that
				// button marked before input is read.
				this.pMenuCustomScreen[this.screen].getToggleButton(buttonName).setTicked(true);
				this.pMenuCustomScreen[this.screen].update();
				while (this.pMenuCustomScreen[this.screen].mh.hasMsg())
				{
					cGardatraMsg msg = this.pMenuCustomScreen[this.screen].mh.popMsg();
					if (msg.getText().StartsWith("but"))
					{
						// "butN" picks choice N from 0 to 10. The other ten buttons are unticked,
						// the value goes into the skin field for the open tab, the skin is saved
						// with setStormSkin, and the preview is rebuilt. For example, on tab 1,
						// "but4" sets body to 4 and shows stormImages[1][4], jumper_04.
						int choice = int.Parse(msg.getText().Substring(3));
						for (int i = 0; i < 11; i++)
						{
							if (i != choice)
							{
								buttonName = "but";
								buttonName += i;
								this.pMenuCustomScreen[this.screen].getToggleButton(buttonName).setTicked(false);
							}
						}
						skin = cMainGame.get().getData().getStormSkin();
						if (this.screen == 0)
						{
							skin.hair = choice;
						}
						else if (this.screen == 1)
						{
							skin.body = choice;
						}
						else if (this.screen == 2)
						{
							skin.cup = choice;
						}
						else if (this.screen == 3)
						{
							skin.core = choice;
						}
						else if (this.screen == 4)
						{
							skin.trail = choice;
						}
						cMainGame.get().getData().setStormSkin(skin);
						cGlaControllerScene stormScene = this.pMenuCustom.getScene("storm").getScene();
						stormScene.getScene("body").getScene().getScene("hair").getSrcSceneObj().trkSceneRef.setValueAll(this.stormHair[skin.hair].getSrcScene());
						stormScene.getScene("body").getScene().getSprite("body").getSrcSprite().trkSprite.setValueAll(this.stormImages[1][skin.body]);
						stormScene.getScene("cup").getScene().getSprite("cup").getSrcSprite().trkSprite.setValueAll(this.stormImages[2][skin.cup]);
						stormScene.getScene("cup").getScene().getSprite("base").getSrcSprite().trkSprite.setValueAll(this.stormImages[3][skin.core]);
						stormScene.getScene("cup").getScene().getSprite("handle").getSrcSprite().trkSprite.setValueAll(this.stormImages[4][skin.core]);
						this.pMenuCustom.getScene("storm").getScene().setSceneUnsafe(stormScene.getSrcScene());
						this.pMenuCustom.getScene("storm").updateAnimation();
					}
				}
				break;
			}
			case eStateAction.ACTION_DRAW:
				this.pMenuBackground.draw(this.gfx2d);
				this.gfx2d.setColor(new Color(255, 255, 255, this.fade));
				this.pMenuCustom.draw(this.gfx2d);
				this.pMenuCustomScreen[this.screen].draw(this.gfx2d);
				this.gfx2d.setColor(Color.White);
				break;
			}
			return 0;
		}

		/// <summary>
		/// Prepares one tab's buttons. Button 0 (the original look) is always usable. Buttons 1 to
		/// 10 are usable only when a linked level has its sticker. The saved choice is ticked, and
		/// each button's preview is set to its own image.
		/// </summary>
		private void setupCustomScreen(int screen)
		{
			cStormSkinData stormSkin = cMainGame.get().getData().getStormSkin();
			// selected starts as the core value and is replaced for tabs 0 to 4, so core remains
			// only for a screen number outside that range.
			int selected = stormSkin.core;
			if (screen == 0)
			{
				selected = stormSkin.hair;
			}
			else if (screen == 1)
			{
				selected = stormSkin.body;
			}
			else if (screen == 2)
			{
				selected = stormSkin.cup;
			}
			else if (screen == 3)
			{
				selected = stormSkin.core;
			}
			else if (screen == 4)
			{
				selected = stormSkin.trail;
			}
			this.pMenuCustomScreen[screen].getToggleButton("but0").setActive(true);
			if (selected == 0)
			{
				this.pMenuCustomScreen[screen].getToggleButton("but0").setTicked(true);
			}
			else
			{
				this.pMenuCustomScreen[screen].getToggleButton("but0").setTicked(false);
			}
			for (int i = 0; i < 10; i++)
			{
				// Button i+1 on tab s is linked to level s + 5i, moved up by 10 once past 39. Tab
				// 0, button 4 (i=3) is level 15; tab 0, i=8 gives 40, which becomes 50; tab 4, i=9
				// gives 49, which becomes 59. The links therefore cover levels 0 to 39 and 50 to
				// 59.
				int level = screen + i * 5;
				if (level > 39)
				{
					level += 10;
				}
				cLevelData levelData = cMainGame.get().getData().getLevelData(level);
				string buttonName = "but";
				buttonName += i + 1;
				if (levelData.bSticker)
				{
					this.pMenuCustomScreen[screen].getToggleButton(buttonName).setActive(true);
				}
				else
				{
					this.pMenuCustomScreen[screen].getToggleButton(buttonName).setActive(false);
				}
				if (selected == i + 1)
				{
					this.pMenuCustomScreen[screen].getToggleButton(buttonName).setTicked(true);
				}
				else
				{
					this.pMenuCustomScreen[screen].getToggleButton(buttonName).setTicked(false);
				}
				// A temporary controller wraps the button's definition, so setting its "body"
				// sprite track edits that definition; resetButton is then called on the button.
				// Tabs 0 to 3 use their own stormImages row. The core tab also sets "handle" from
				// row 4, and the trail tab uses row 5.
				if (screen < 4)
				{
					cGlaControllerScene preview = new cGlaControllerScene(null, this.pMenuCustomScreen[screen].getToggleButton(buttonName).pButDef);
					preview.getSprite("body").getSrcSprite().trkSprite.setValueAll(this.stormImages[screen][i + 1]);
					this.pMenuCustomScreen[screen].getToggleButton(buttonName).resetButton();
					if (screen == 3)
					{
						preview = new cGlaControllerScene(null, this.pMenuCustomScreen[screen].getToggleButton(buttonName).pButDef);
						preview.getSprite("handle").getSrcSprite().trkSprite.setValueAll(this.stormImages[screen + 1][i + 1]);
						this.pMenuCustomScreen[screen].getToggleButton(buttonName).resetButton();
					}
				}
				else if (screen == 4)
				{
					cGlaControllerScene trailPreview = new cGlaControllerScene(null, this.pMenuCustomScreen[screen].getToggleButton(buttonName).pButDef);
					trailPreview.getSprite("body").getSrcSprite().trkSprite.setValueAll(this.stormImages[screen + 1][i + 1]);
					this.pMenuCustomScreen[screen].getToggleButton(buttonName).resetButton();
				}
			}
		}

		/// <summary>
		/// Serves both survival and challenge selection, switched by bChallengeMode. It always
		/// opens on page 0 and has no drag handling, so levelSelectScreen stays 0.
		/// </summary>
		private int StateSurvivalSelect(eStateAction action, int param)
		{
			switch (action)
			{
			case eStateAction.ACTION_START:
				this.bTransition = false;
				this.fade = 0;
				this.levelSelectScreen = 0;
				this.levelSelectOffset = 0f;
				this.levelSelectVelocity = 0f;
				this.setupSurvivalSelect();
				this.levelSelectTrackTo = this.levelSelectScreen;
				return 0;
			case eStateAction.ACTION_UPDATE:
			{
				if (this.bTransition)
				{
					this.fade -= 55;
					if (this.fade <= 0)
					{
						this.states.popState();
					}
					return 0;
				}
				this.fade += 55;
				this.fade = GardatraMath.Clamp<int>(this.fade, 0, 255);
				if (this.bChallengeMode)
				{
					this.pMenuChallengeSelect.update();
					while (this.pMenuChallengeSelect.mh.hasMsg())
					{
						cGardatraMsg msg = this.pMenuChallengeSelect.mh.popMsg();
						if (msg.getText() == "actBack")
						{
							this.states.pushState(new cStateManager<cFrontEnd>.StateFunc(this.StateChapterSelect), 1);
							this.bTransition = true;
						}
					}
				}
				else
				{
					this.pMenuSurvivalSelect.update();
					while (this.pMenuSurvivalSelect.mh.hasMsg())
					{
						cGardatraMsg msg = this.pMenuSurvivalSelect.mh.popMsg();
						if (msg.getText() == "actBack")
						{
							this.states.pushState(new cStateManager<cFrontEnd>.StateFunc(this.StateChapterSelect), 1);
							this.bTransition = true;
						}
					}
				}
				this.pMenuLevelSelectDots.setFrame(this.levelSelectScreen);
				if (this.levelSelectOffset == 0f)
				{
					this.pMenuSurvivalScreen[this.levelSelectScreen].update();
					while (this.pMenuSurvivalScreen[this.levelSelectScreen].mh.hasMsg())
					{
						cGardatraMsg msg = this.pMenuSurvivalScreen[this.levelSelectScreen].mh.popMsg();
						if (msg.getText().StartsWith("level"))
						{
							// "levelN" launches with gotoState, with no fade-out, into
							// StateStartGame. Level N maps to N+200, or N+250 in challenge mode,
							// which is also what StateStartGame checks to redraw this screen.
							int level = int.Parse(msg.getText().Substring(5));
							if (this.bChallengeMode)
							{
								this.states.gotoState(new cStateManager<cFrontEnd>.StateFunc(this.StateStartGame), level + 250);
							}
							else
							{
								this.states.gotoState(new cStateManager<cFrontEnd>.StateFunc(this.StateStartGame), level + 200);
							}
						}
					}
				}
				break;
			}
			case eStateAction.ACTION_DRAW:
				this.pMenuBackground.draw(this.gfx2d);
				this.gfx2d.pushColor();
				this.gfx2d.setColor(new Color(255, 255, 255, this.fade));
				this.drawSurvivalSelectMenu(this.fade);
				this.gfx2d.popColor();
				break;
			}
			return 0;
		}

		/// <summary>
		/// Level select handles its frame's messages and the buttons of the current page. In the
		/// full version, with more than one page, it also handles horizontal swiping between pages.
		/// Entering resets the slide and lets setupLevelSelect choose the start page, which
		/// levelSelectTrackTo then copies so no slide begins.
		/// </summary>
		private int StateLevelSelect(eStateAction action, int param)
		{
			switch (action)
			{
			case eStateAction.ACTION_START:
				this.bTransition = false;
				this.fade = 0;
				this.levelSelectScreen = 0;
				this.levelSelectOffset = 0f;
				this.levelSelectVelocity = 0f;
				this.setupLevelSelect();
				this.levelSelectTrackTo = this.levelSelectScreen;
				return 0;
			case eStateAction.ACTION_UPDATE:
			{
				if (this.bTransition)
				{
					this.fade -= 55;
					if (this.fade <= 0)
					{
						this.states.popState();
					}
					return 0;
				}
				this.fade += 55;
				this.fade = GardatraMath.Clamp<int>(this.fade, 0, 255);
				this.pMenuLevelSelect.update();
				while (this.pMenuLevelSelect.mh.hasMsg())
				{
					cGardatraMsg msg = this.pMenuLevelSelect.mh.popMsg();
					if (msg.getText() == "actBack")
					{
						if (cMainGame.get().isTrial())
						{
							this.currentChapter = 0;
							this.states.pushState(new cStateManager<cFrontEnd>.StateFunc(this.StateMainMenu), 1);
						}
						else
						{
							this.states.pushState(new cStateManager<cFrontEnd>.StateFunc(this.StateChapterSelect));
						}
						this.bTransition = true;
					}
					else if (msg.getText() == "actHelp")
					{
						// actHelp opens the level stats screen, whose back message returns here.
						this.states.pushState(new cStateManager<cFrontEnd>.StateFunc(this.StateLevelStats));
						this.bTransition = true;
					}
				}
				this.pMenuLevelSelectDots.setFrame(this.levelSelectScreen);
				// Level buttons respond only while no slide is in progress (offset exactly 0), so
				// a drag cannot also start a level.
				if (this.levelSelectOffset == 0f)
				{
					this.pMenuLevelScreen[this.levelSelectScreen].update();
					while (this.pMenuLevelScreen[this.levelSelectScreen].mh.hasMsg())
					{
						cGardatraMsg msg = this.pMenuLevelScreen[this.levelSelectScreen].mh.popMsg();
						if (msg.getText().StartsWith("level"))
						{
							GardatraAudio.PlaySfxOnChannel(0, cMainGame.get().pButtonUp, 1f, 1f, 0);
							int level = int.Parse(msg.getText().Substring(5));
							// The level is the button number plus the chapter offset; in chapter
							// 1, "level3" starts level 53.
							this.states.gotoState(new cStateManager<cFrontEnd>.StateFunc(this.StateStartGame), level + this.currentChapter * 50);
						}
					}
				}
				if (!cMainGame.get().isTrial() && this.totalLevelScreens > 1)
				{
					if (GardatraSystem.IsButtonPressed(1u))
					{
						this.bLevelSelectSlide = true;
						// While held, the page follows the mouse's horizontal delta each update; a
						// delta below 4 in size counts as 0.
						this.levelSelectVelocity = GardatraSystem.GetMouseDelta().x;
						if (Math.Abs(this.levelSelectVelocity) < 4f)
						{
							this.levelSelectVelocity = 0f;
						}
						this.levelSelectOffset += this.levelSelectVelocity;
					}
					else if (GardatraSystem.IsKeyJustReleased(1u))
					{
						this.bLevelSelectSlide = false;
						// On release, a positive offset (dragged right) moves to the previous page
						// if the last velocity exceeds 1% of the width or the offset exceeds 25%.
						// A negative offset moves to the next page at -0.5% and -25%. At width 960
						// these are 9.6 and 240 pixels, and -4.8 and -240 pixels. Otherwise the
						// target stays on the current page.
						if (this.levelSelectOffset > 0f)
						{
							if (this.levelSelectScreen > 0)
							{
								if (this.levelSelectVelocity > (float)GardatraSystem.GetScreenWidth() * 0.01f || this.levelSelectOffset > (float)GardatraSystem.GetScreenWidth() * 0.25f)
								{
									this.levelSelectTrackTo = this.levelSelectScreen - 1;
								}
								else
								{
									this.levelSelectTrackTo = this.levelSelectScreen;
								}
							}
						}
						else if (this.levelSelectScreen < this.totalLevelScreens - 1)
						{
							if (this.levelSelectVelocity < -((float)GardatraSystem.GetScreenWidth() * 0.005f) || this.levelSelectOffset < -((float)GardatraSystem.GetScreenWidth() * 0.25f))
							{
								this.levelSelectTrackTo = this.levelSelectScreen + 1;
							}
							else
							{
								this.levelSelectTrackTo = this.levelSelectScreen;
							}
						}
					}
					else if (this.levelSelectTrackTo == this.levelSelectScreen)
					{
						// With no page change pending, the offset springs back toward 0 by 10% of
						// the width per update and is clamped at 0.
						if (this.levelSelectOffset > 0f)
						{
							this.levelSelectOffset -= (float)GardatraSystem.GetScreenWidth() * 0.1f;
							if (this.levelSelectOffset < 0f)
							{
								this.levelSelectOffset = 0f;
							}
						}
						else if (this.levelSelectOffset < 0f)
						{
							this.levelSelectOffset += (float)GardatraSystem.GetScreenWidth() * 0.1f;
							if (this.levelSelectOffset > 0f)
							{
								this.levelSelectOffset = 0f;
							}
						}
					}
					else if (this.levelSelectOffset > 0f)
					{
						// With a page change pending, the offset keeps moving outward by 10% of
						// the width per update. Once it passes a full width, the target becomes
						// the current page and the offset resets. At width 960, from 300 this
						// takes 7 updates (300 + 7*96 = 972).
						this.levelSelectOffset += (float)GardatraSystem.GetScreenWidth() * 0.1f;
						if (this.levelSelectOffset >= (float)GardatraSystem.GetScreenWidth())
						{
							this.levelSelectOffset = 0f;
							this.levelSelectScreen = this.levelSelectTrackTo;
						}
					}
					else if (this.levelSelectOffset < 0f)
					{
						this.levelSelectOffset -= (float)GardatraSystem.GetScreenWidth() * 0.1f;
						if (this.levelSelectOffset <= -(float)GardatraSystem.GetScreenWidth())
						{
							this.levelSelectOffset = 0f;
							this.levelSelectScreen = this.levelSelectTrackTo;
						}
					}
				}
				break;
			}
			case eStateAction.ACTION_DRAW:
				this.pMenuBackground.draw(this.gfx2d);
				this.gfx2d.pushColor();
				this.gfx2d.setColor(new Color(255, 255, 255, this.fade));
				this.drawLevelSelectMenu();
				this.gfx2d.popColor();
				break;
			}
			return 0;
		}

		/// <summary>
		/// Shows the chapter's collected totals. Its only message, actBack, returns to level
		/// select.
		/// </summary>
		private int StateLevelStats(eStateAction action, int param)
		{
			switch (action)
			{
			case eStateAction.ACTION_START:
				this.bTransition = false;
				this.fade = 0;
				return 0;
			case eStateAction.ACTION_UPDATE:
				if (this.bTransition)
				{
					this.fade -= 55;
					if (this.fade <= 0)
					{
						this.states.popState();
					}
					return 0;
				}
				this.fade += 55;
				this.fade = GardatraMath.Clamp<int>(this.fade, 0, 255);
				this.pMenuLevelStats.update();
				while (this.pMenuLevelStats.mh.hasMsg())
				{
					cGardatraMsg msg = this.pMenuLevelStats.mh.popMsg();
					if (msg.getText() == "actBack")
					{
						this.states.pushState(new cStateManager<cFrontEnd>.StateFunc(this.StateLevelSelect));
						this.bTransition = true;
					}
				}
				break;
			case eStateAction.ACTION_DRAW:
				this.pMenuBackground.draw(this.gfx2d);
				this.gfx2d.setColor(new Color(255, 255, 255, this.fade));
				this.drawLevelStats(this.fade);
				this.gfx2d.setColor(Color.White);
				break;
			}
			return 0;
		}

		/// <summary>
		/// Draws three rows, each showing a current count against a total, for sugar, stickers and
		/// perfect runs, plus the summed perfect time. The total is 40 for chapter 0 and 10 for
		/// chapter 1, which matches the level counts setupLevelSelect uses. The captions are tally
		/// text entries 0 to 2, wrapped to 40% of the screen width.
		/// </summary>
		private void drawLevelStats(int alpha)
		{
			this.pMenuLevelStats.draw(this.gfx2d);
			cVec2f pos = this.pMenuLevelStats.getElement("sugerCurrent").getPosition();
			pos += new cVec2f((float)GardatraSystem.GetScreenWidth() * 0.5f, (float)GardatraSystem.GetScreenHeight() * 0.5f);
			this.gfx2d.drawNumber(this.large_numbers, cMainGame.get().getData().getTotalSuger(this.currentChapter), pos.x, pos.y, 2u, -10f, 0u);
			pos = this.pMenuLevelStats.getElement("sugerTotal").getPosition();
			pos += new cVec2f((float)GardatraSystem.GetScreenWidth() * 0.5f, (float)GardatraSystem.GetScreenHeight() * 0.5f);
			int total = 40;
			if (this.currentChapter == 1)
			{
				total = 10;
			}
			this.gfx2d.drawNumber(this.large_numbers, (uint)total, pos.x, pos.y, 1u, -10f, 0u);
			pos = this.pMenuLevelStats.getElement("sugerText").getPosition();
			pos += new cVec2f((float)GardatraSystem.GetScreenWidth() * 0.5f, (float)GardatraSystem.GetScreenHeight() * 0.5f);
			string text = "";
			text = this.tallyScreenText[0];
			cFormatedText formattedText = new cFormatedText(cMainGame.get().getFont(), (int)((float)GardatraSystem.GetScreenWidth() * 0.4f), text);
			this.gfx2d.pushColor();
			this.gfx2d.setColor(new Color(23, 36, 72, alpha));
			this.gfx2d.drawStringFormatted(pos.x, pos.y, 1u, formattedText);
			this.gfx2d.popColor();
			pos = this.pMenuLevelStats.getElement("stickerCurrent").getPosition();
			pos += new cVec2f((float)GardatraSystem.GetScreenWidth() * 0.5f, (float)GardatraSystem.GetScreenHeight() * 0.5f);
			this.gfx2d.drawNumber(this.large_numbers, cMainGame.get().getData().getTotalSticker(this.currentChapter), pos.x, pos.y, 2u, -10f, 0u);
			pos = this.pMenuLevelStats.getElement("stickerTotal").getPosition();
			pos += new cVec2f((float)GardatraSystem.GetScreenWidth() * 0.5f, (float)GardatraSystem.GetScreenHeight() * 0.5f);
			this.gfx2d.drawNumber(this.large_numbers, (uint)total, pos.x, pos.y, 1u, -10f, 0u);
			pos = this.pMenuLevelStats.getElement("stickerText").getPosition();
			pos += new cVec2f((float)GardatraSystem.GetScreenWidth() * 0.5f, (float)GardatraSystem.GetScreenHeight() * 0.5f);
			text = "";
			text = this.tallyScreenText[1];
			formattedText = new cFormatedText(cMainGame.get().getFont(), (int)((float)GardatraSystem.GetScreenWidth() * 0.4f), text);
			this.gfx2d.pushColor();
			this.gfx2d.setColor(new Color(23, 36, 72, alpha));
			this.gfx2d.drawStringFormatted(pos.x, pos.y, 1u, formattedText);
			this.gfx2d.popColor();
			pos = this.pMenuLevelStats.getElement("perfectCurrent").getPosition();
			pos += new cVec2f((float)GardatraSystem.GetScreenWidth() * 0.5f, (float)GardatraSystem.GetScreenHeight() * 0.5f);
			this.gfx2d.drawNumber(this.large_numbers, cMainGame.get().getData().getTotalPerfect(this.currentChapter), pos.x, pos.y, 2u, -10f, 0u);
			pos = this.pMenuLevelStats.getElement("perfectTotal").getPosition();
			pos += new cVec2f((float)GardatraSystem.GetScreenWidth() * 0.5f, (float)GardatraSystem.GetScreenHeight() * 0.5f);
			this.gfx2d.drawNumber(this.large_numbers, (uint)total, pos.x, pos.y, 1u, -10f, 0u);
			pos = this.pMenuLevelStats.getElement("perfectText").getPosition();
			pos += new cVec2f((float)GardatraSystem.GetScreenWidth() * 0.5f, (float)GardatraSystem.GetScreenHeight() * 0.5f);
			text = "";
			text = this.tallyScreenText[2];
			formattedText = new cFormatedText(cMainGame.get().getFont(), (int)((float)GardatraSystem.GetScreenWidth() * 0.4f), text);
			this.gfx2d.pushColor();
			this.gfx2d.setColor(new Color(23, 36, 72, alpha));
			this.gfx2d.drawStringFormatted(pos.x, pos.y, 1u, formattedText);
			this.gfx2d.popColor();
			pos = this.pMenuLevelStats.getElement("perfectTime").getPosition();
			pos += new cVec2f((float)GardatraSystem.GetScreenWidth() * 0.5f, (float)GardatraSystem.GetScreenHeight() * 0.5f);
			// The summed perfect time is divided by 30 and formatted as seconds, the same
			// conversion drawLevelButton uses.
			float seconds = (float)cMainGame.get().getData().getTotalPerfectTime(this.currentChapter) / 30f;
			text = "";
			text = GardatraSystem.FormatTime(seconds, 15u, ':');
			this.gfx2d.setFont(cMainGame.get().getFont());
			this.gfx2d.pushColor();
			this.gfx2d.setColor(new Color(23, 36, 72, alpha));
			this.gfx2d.drawString(pos.x, pos.y, 0u, text.ToCharArray());
			this.gfx2d.popColor();
		}

		/// <summary>
		/// Chapter select unlocks chapter 2 once level 20 is open, survival once level 5 is open,
		/// and challenge once level 39 is open. Entering also clears bChallengeMode and resets
		/// currentChapter to 0.
		/// </summary>
		private int StateChapterSelect(eStateAction action, int param)
		{
			switch (action)
			{
			case eStateAction.ACTION_START:
				if (cMainGame.get().getData().isLevelOpen(20))
				{
					this.pMenuChapterSelect.getButton("chapter2").setActive(true);
				}
				else
				{
					this.pMenuChapterSelect.getButton("chapter2").setActive(false);
				}
				if (cMainGame.get().getData().isLevelOpen(5))
				{
					this.pMenuChapterSelect.getButton("butSurvival").setActive(true);
				}
				else
				{
					this.pMenuChapterSelect.getButton("butSurvival").setActive(false);
				}
				this.bChallengeMode = false;
				if (cMainGame.get().getData().isLevelOpen(39))
				{
					this.pMenuChapterSelect.getButton("butChallenge").setActive(true);
				}
				else
				{
					this.pMenuChapterSelect.getButton("butChallenge").setActive(false);
				}
				this.currentChapter = 0;
				this.bTransition = false;
				this.fade = 0;
				return 0;
			case eStateAction.ACTION_UPDATE:
			{
				if (this.bTransition)
				{
					this.fade -= 55;
					if (this.fade <= 0)
					{
						this.states.popState();
					}
					return 0;
				}
				this.fade += 55;
				this.fade = GardatraMath.Clamp<int>(this.fade, 0, 255);
				this.pMenuChapterSelect.update();
				while (this.pMenuChapterSelect.mh.hasMsg())
				{
					cGardatraMsg msg = this.pMenuChapterSelect.mh.popMsg();
					if (msg.getText() == "actBack")
					{
						this.states.pushState(new cStateManager<cFrontEnd>.StateFunc(this.StateMainMenu), 1);
						this.bTransition = true;
					}
					else if (msg.getText() == "actSurvival")
					{
						this.states.pushState(new cStateManager<cFrontEnd>.StateFunc(this.StateSurvivalSelect));
						this.bTransition = true;
					}
					else if (msg.getText() == "actChallenge")
					{
						// bChallengeMode is set before survival select is pushed, so that state
						// and its drawing helpers use the 250 level range.
						this.bChallengeMode = true;
						this.states.pushState(new cStateManager<cFrontEnd>.StateFunc(this.StateSurvivalSelect));
						this.bTransition = true;
					}
					else if (msg.getText().StartsWith("chapter"))
					{
						// "chapterN" sets currentChapter to N and goes straight to level select
						// without a fade-out. setupLevelSelect then shows one page for chapter 1
						// and four pages otherwise.
						int chapter = int.Parse(msg.getText().Substring(7));
						this.currentChapter = chapter;
						this.states.gotoState(new cStateManager<cFrontEnd>.StateFunc(this.StateLevelSelect));
					}
				}
				break;
			}
			case eStateAction.ACTION_DRAW:
				this.pMenuBackground.draw(this.gfx2d);
				this.gfx2d.setColor(new Color(255, 255, 255, this.fade));
				this.pMenuChapterSelect.draw(this.gfx2d);
				// While chapter 2 is locked, a caption is drawn 13% of the screen height below its
				// button, at whole-pixel coordinates.
				if (!cMainGame.get().getData().isLevelOpen(20))
				{
					cVec2f position = this.pMenuChapterSelect.getButton("chapter2").getPosition();
					position += new cVec2f((float)GardatraSystem.GetScreenWidth() * 0.5f, (float)GardatraSystem.GetScreenHeight() * 0.5f);
					position.y += (float)GardatraSystem.GetScreenHeight() * 0.13f;
					string lockedText = "";
					cFormatedText formattedText = new cFormatedText(cMainGame.get().getFont(), (int)((float)GardatraSystem.GetScreenWidth() * 0.2f), lockedText);
					this.gfx2d.pushColor();
					this.gfx2d.setColor(new Color(23, 36, 72, this.fade));
					this.gfx2d.drawStringFormatted((float)((int)position.x), (float)((int)position.y), 0u, formattedText);
					this.gfx2d.popColor();
				}
				this.gfx2d.setColor(Color.White);
				break;
			}
			return 0;
		}

		/// <summary>
		/// The end screen. In the trial it offers back and buy buttons. In the full version it runs
		/// a confetti and flower show, and button 1 returns to the main menu.
		/// </summary>
		private int StateEndGame(eStateAction action, int param)
		{
			switch (action)
			{
			case eStateAction.ACTION_START:
				this.bTransition = false;
				this.fade = 0;
				this.pMenuEndScreen.resetAnimation();
				this.pMenuEndScreen.playAnimation(false);
				this.pMenuEndScreen.playChildrenAnimation(true);
				// The first confetti blast comes after Rand(20) updates; later blasts come every
				// 15 + Rand(30) updates.
				this.confettiCount = GardatraMath.Rand(20);
				return 0;
			case eStateAction.ACTION_UPDATE:
			{
				if (this.bTransition)
				{
					this.fade -= 55;
					if (this.fade <= 0)
					{
						this.states.popState();
					}
					return 0;
				}
				this.fade += 55;
				this.fade = GardatraMath.Clamp<int>(this.fade, 0, 255);
				if (cMainGame.get().isTrial())
				{
					this.pMenuEndScreen.update();
					while (this.pMenuEndScreen.mh.hasMsg())
					{
						cGardatraMsg msg = this.pMenuEndScreen.mh.popMsg();
						if (msg.getText() == "actBack")
						{
							this.states.pushState(new cStateManager<cFrontEnd>.StateFunc(this.StateMainMenu), 1);
							this.bTransition = true;
						}
						else if (msg.getText() == "actBuy")
						{
							Guide.ShowMarketplace(PlayerIndex.One);
						}
					}
				}
				else
				{
					this.confettiCount--;
					cVec2f pos = default(cVec2f);
					if (this.confettiCount < 0)
					{
						// Blasts land inside the middle 75% of the width and the top 75% of the
						// height; at width 960, x falls between 120 and 840.
						pos.x = GardatraMath.Randf((float)GardatraSystem.GetScreenWidth() * 0.75f) + (float)GardatraSystem.GetScreenWidth() * 0.125f;
						pos.y = GardatraMath.Randf((float)GardatraSystem.GetScreenHeight() * 0.75f);
						this.endConfettiBlast(pos);
						this.confettiCount = 15 + GardatraMath.Rand(30);
					}
					// One flower is spawned every update at a random x, 50 pixels above the top
					// edge, with velocity (0,-5) and a positive y gravity of 0.3 to 0.5.
					pos.x = GardatraMath.Randf((float)GardatraSystem.GetScreenWidth());
					pos.y = -50f;
					cParticle2D particle = this.particles.addParticle();
					if (particle != null)
					{
						cVec2f velocity = new cVec2f(0f, -5f);
						particle.setVelocity(velocity, 0.1f);
						particle.setSprite(this.particleIndiciesEndFlower.rand_element());
						particle.setPosition(pos);
						particle.setLifeDuration(200);
						float size = GardatraMath.Randf(0.4f, 0.6f);
						particle.setSize(size, size);
						particle.setDelay(GardatraMath.Rand(0, 10) + 3);
						particle.setGravity(new cVec2f(0f, GardatraMath.Randf(0.3f, 0.5f)));
						particle.setSinGravityMove(GardatraMath.Randf(32f, 128f), 1f, GardatraMath.Randf(0.005f, 0.01f), 15);
						particle.setSinScale(GardatraMath.Randf(0.005f, 0.06f), GardatraMath.Rand(0, 2));
						particle.setRotationAndSpeed(GardatraMath.Randf(6.2831855f), GardatraMath.Randf(-0.1f, 0.1f));
						particle.setDepth(-3);
						particle.finalise(256u);
					}
					this.pMenuEndScreen.updateAnimation();
					if (GardatraSystem.IsButtonJustPressed(1u))
					{
						this.states.pushState(new cStateManager<cFrontEnd>.StateFunc(this.StateMainMenu), 1);
						this.bTransition = true;
					}
				}
				break;
			}
			case eStateAction.ACTION_DRAW:
				this.pMenuBackground.draw(this.gfx2d);
				this.gfx2d.setColor(new Color(255, 255, 255, this.fade));
				this.pMenuEndScreen.draw(this.gfx2d);
				this.gfx2d.setColor(Color.White);
				break;
			}
			return 0;
		}

		/// <summary>
		/// Spawns a short flash at pos, then 24 confetti pieces. The flash lives 6 updates, its
		/// size goes from 0 to 2.5 and its alpha from 1 to 0. The confetti get random speeds of 6
		/// to 24 in random directions, a life of 180 and a depth of -3, so they sit behind the
		/// flash at -4. Any particle the manager can't supply is skipped.
		/// </summary>
		private void endConfettiBlast(cVec2f pos)
		{
			cParticle2D particle = this.particles.addParticle();
			if (particle != null)
			{
				particle.setVelocity(new cVec2f(0f, 0f), 0f);
				particle.setSprite(this.spriteBlast);
				particle.setPosition(pos);
				particle.setLifeDuration(6);
				particle.setSize(0f, 2.5f);
				particle.setAlpha(1f, 0f);
				particle.setRotationAndSpeed(GardatraMath.Randf(6.2831855f), GardatraMath.Randf(-0.1f, 0.1f));
				particle.setDepth(-4);
				particle.finalise(256u);
			}
			for (int i = 0; i < 24; i++)
			{
				particle = this.particles.addParticle();
				if (particle != null)
				{
					cVec2f velocity = new cVec2f(0f, GardatraMath.Randf(6f, 24f));
					velocity.rotate(GardatraMath.Randf(0f, 360f));
					particle.setVelocity(velocity, 0.1f);
					GardatraMath.Rand(4);
					particle.setSprite(this.particleIndiciesEnd.rand_element());
					particle.setPosition(pos);
					particle.setLifeDuration(180);
					float size = GardatraMath.Randf(0.4f, 0.6f);
					particle.setSize(size, size);
					particle.setDelay(GardatraMath.Rand(0, 10) + 3);
					particle.setGravity(new cVec2f(0f, GardatraMath.Randf(0.3f, 0.5f)));
					particle.setSinGravityMove(GardatraMath.Randf(32f, 128f), 1f, GardatraMath.Randf(0.005f, 0.01f), 15);
					particle.setSinScale(GardatraMath.Randf(0.005f, 0.06f), GardatraMath.Rand(0, 2));
					particle.setRotationAndSpeed(GardatraMath.Randf(6.2831855f), GardatraMath.Randf(-0.1f, 0.1f));
					particle.setDepth(-3);
					particle.finalise(256u);
				}
			}
		}

		/// <summary>
		/// Callback for BeginGetAchievements, started in StateAchievements. The flag is set first,
		/// so it is set even when nothing loads. If the gamer is missing or EndGetAchievements
		/// throws, the previous fields stay as they were. Otherwise one icon texture is created per
		/// achievement, in collection order, from its picture stream, which the using block
		/// disposes.
		/// </summary>
		protected void gotAchievements(IAsyncResult result)
		{
			this.bGotAchievements = true;
			SignedInGamer signedInGamer = Gamer.SignedInGamers[PlayerIndex.One];
			if (signedInGamer != null)
			{
				AchievementCollection gamerAchievements;
				try
				{
					gamerAchievements = signedInGamer.EndGetAchievements(result);
				}
				catch (Exception)
				{
					return;
				}
				Texture2D[] icons = new Texture2D[gamerAchievements.Count];
				for (int i = 0; i < gamerAchievements.Count; i++)
				{
					using (System.IO.Stream picture = gamerAchievements[i].GetPicture())
					{
						icons[i] = Texture2D.FromStream(cMainGame.get().GraphicsDevice, picture);
					}
				}
				// achievements is assigned before achievementIcons. The draw code checks
				// achievementIcons before indexing achievements, which relies on both arrays
				// having the same order and length.
				this.achievements = gamerAchievements;
				this.achievementIcons = icons;
			}
		}

		/// <summary>
		/// Achievements screen: a page of at most three achievements, chosen by Left and Right.
		/// Text and icons come from the gamer-services request started on entry. Without a
		/// signed-in gamer, a warning line is shown instead.
		/// </summary>
		private int StateAchievements(eStateAction action, int param)
		{
			switch (action)
			{
			case eStateAction.ACTION_START:
			{
				Color[] pColour = new Color[]
				{
					new Color(255, 255, 0, 255),
					new Color(205, 102, 0, 255)
				};
				this.achievementSubMenu = 0;
				this.bGotAchievements = false;
				// Textures from an earlier visit are disposed here, because gotAchievements
				// creates them and nothing else releases them.
				if (this.achievementIcons != null)
				{
					for (int i = 0; i < this.achievementIcons.Length; i++)
					{
						if (this.achievementIcons[i] != null)
						{
							this.achievementIcons[i].Dispose();
						}
					}
					this.achievementIcons = null;
				}
				this.bTransition = false;
				this.fade = 0;
				this.pMenuAchievements.resetAnimation();
				cGlaControllerTextBox warningBox = this.pMenuAchievements.getElement("tWarningText") as cGlaControllerTextBox;
				if (warningBox != null)
				{
					(warningBox.getSrc() as cGlaElementTextBox).setFont(this.fontMain);
					warningBox.setGradient(pColour);
					warningBox.setTextScale(new cVec2f(0.8f, 0.8f));
				}
				SignedInGamer signedInGamer = Gamer.SignedInGamers[PlayerIndex.One];
				if (signedInGamer != null)
				{
					// The request completes later through gotAchievements. Until then
					// achievementIcons is null, and the draw code shows no entries.
					signedInGamer.BeginGetAchievements(new AsyncCallback(this.gotAchievements), signedInGamer);
					return 0;
				}
				break;
			}
			case eStateAction.ACTION_UPDATE:
				if (this.bTransition)
				{
					this.fade -= 55;
					if (this.fade <= 0)
					{
						this.states.popState();
					}
					return 0;
				}
				this.fade += 55;
				this.fade = GardatraMath.Clamp<int>(this.fade, 0, 255);
				this.pMenuAchievements.update();
				// Only one queued message is handled per update.
				if (this.pMenuAchievements.mh.hasMsg())
				{
					cGardatraMsg msg = this.pMenuAchievements.mh.popMsg();
					if (msg.getText() == "actBack")
					{
						this.states.pushState(new cStateManager<cFrontEnd>.StateFunc(this.StateMainMenu), 1);
						this.bTransition = true;
					}
					else if (msg.getText() == "Left")
					{
						this.achievementSubMenu = Math.Max(0, this.achievementSubMenu - 1);
					}
					else if (msg.getText() == "Right")
					{
						// The page is clamped from 0 to the last achievement page; with 6 pages,
						// Right stops at 5.
						this.achievementSubMenu = Math.Min(this.pMenuAchievementSubMenu.Count<cGlaControllerScene>() - 1, this.achievementSubMenu + 1);
					}
				}
				this.pMenuAchievements.getButton("Left").setActive(this.achievementSubMenu > 0);
				this.pMenuAchievements.getButton("Right").setActive(this.achievementSubMenu < this.pMenuAchievementSubMenu.Count<cGlaControllerScene>() - 1);
				this.pMenuAchievementSubMenu[this.achievementSubMenu].setPosition(new cVec2f((float)(GardatraSystem.GetScreenWidth() / 2), (float)(GardatraSystem.GetScreenHeight() / 2)));
				// Warning text index 4 is shown while no gamer is signed in at slot one; otherwise
				// the warning is cleared.
				if (Gamer.SignedInGamers[PlayerIndex.One] == null)
				{
					(this.pMenuAchievements.getElement("tWarningText") as cGlaControllerTextBox).setText(cMainGame.get().xblText[4]);
				}
				else
				{
					(this.pMenuAchievements.getElement("tWarningText") as cGlaControllerTextBox).setText("");
				}
				break;
			case eStateAction.ACTION_DRAW:
				this.pMenuBackground.draw(this.gfx2d);
				this.gfx2d.setColor(new Color(255, 255, 255, this.fade));
				this.pMenuAchievements.draw(this.gfx2d);
				if (this.achievementIcons != null)
				{
					for (int i = 0; i < this.achievementIcons.Count<Texture2D>(); i++)
					{
						// Every achievement is tried against the current page's "achievement" and
						// "achievementbody" boxes. Only the numbers this page holds exist, so the
						// others come back null and are skipped.
						cGlaControllerTextBox nameBox = this.pMenuAchievementSubMenu[this.achievementSubMenu].getElement("achievement" + (i + 1)) as cGlaControllerTextBox;
						cGlaControllerTextBox bodyBox = this.pMenuAchievementSubMenu[this.achievementSubMenu].getElement("achievementbody" + (i + 1)) as cGlaControllerTextBox;
						if (nameBox != null)
						{
							int textIndex = 0;
							// The entry whose key matches this achievement is used; if no key
							// matches, index 0 stays selected.
							for (int j = 0; j < this.achievementNameText.Count<string>(); j++)
							{
								if (this.achievements[i].Key == this.achievementKeyText[j])
								{
									textIndex = j;
									break;
								}
							}
							// Russian names and descriptions are upper-cased before display.
							if (GardatraSystem.getLanguage() == eLanguage.LNG_RU)
							{
								nameBox.setText(this.achievementNameText[textIndex].ToUpper());
								bodyBox.setText(this.achievementDescriptionText[textIndex].ToUpper());
							}
							else
							{
								nameBox.setText(this.achievementNameText[textIndex]);
								bodyBox.setText(this.achievementDescriptionText[textIndex]);
							}
						}
					}
					this.pMenuAchievementSubMenu[this.achievementSubMenu].draw(this.gfx2d);
					this.gfx2d.pushZ();
					this.gfx2d.translateZ(-1);
					// Each icon is placed at its "bgbox" element plus the page position, nudged by
					// (-1.5, -3.5), and scaled 0.6 with the y scale negated. Unearned achievements
					// are tinted dark grey at 0.2.
					for (int k = 0; k < this.achievementIcons.Count<Texture2D>(); k++)
					{
						cGlaControllerTextBox iconBox = this.pMenuAchievementSubMenu[this.achievementSubMenu].getElement("achievement" + (k + 1)) as cGlaControllerTextBox;
						if (iconBox != null)
						{
							cVec2f position = this.pMenuAchievementSubMenu[this.achievementSubMenu].getElement("bgbox" + (k + 1)).getPosition() + this.pMenuAchievementSubMenu[this.achievementSubMenu].getPosition();
							this.gfx2d.pushMatrix();
							this.gfx2d.pushColor();
							if (!this.achievements[k].IsEarned)
							{
								this.gfx2d.setColor(new Color(0.2f, 0.2f, 0.2f));
							}
							this.gfx2d.translate(position.x - 1.5f, position.y - 3.5f);
							this.gfx2d.scale(0.6f, -0.6f);
							this.gfx2d.drawImage(this.achievementIcons[k]);
							this.gfx2d.popColor();
							this.gfx2d.popMatrix();
						}
					}
					this.gfx2d.popZ();
				}
				this.gfx2d.setColor(Color.White);
				break;
			}
			return 0;
		}

		/// <summary>
		/// Callback for each of the eight BeginRead calls. A successful read is stored at the index
		/// given by its GameMode, which is 0 to 7, as requested. Any failure sets the shared failed
		/// flag. A game-update error is reported to cMainGame first.
		/// </summary>
		protected void gotLeaderboard(IAsyncResult result)
		{
			SignedInGamer signedInGamer = result.AsyncState as SignedInGamer;
			if (signedInGamer != null)
			{
				try
				{
					LeaderboardReader leaderboardReader = LeaderboardReader.EndRead(result);
					this.leaderboardReaders[leaderboardReader.LeaderboardIdentity.GameMode] = leaderboardReader;
					return;
				}
				catch (GameUpdateRequiredException)
				{
					cMainGame.get().GameUpdateExceptionHappened();
					this.bGetLeaderboardFailed = true;
					return;
				}
				catch (Exception)
				{
					this.bGetLeaderboardFailed = true;
					return;
				}
			}
			this.bGetLeaderboardFailed = true;
		}

		/// <summary>
		/// Leaderboards screen: eight pages, one per game mode, each showing up to ten names and
		/// scores. Readers are requested on entry and filled in by gotLeaderboard.
		/// </summary>
		private int StateLeaderboards(eStateAction action, int param)
		{
			switch (action)
			{
			case eStateAction.ACTION_START:
			{
				this.bTransition = false;
				this.fade = 0;
				this.bGetLeaderboardFailed = false;
				this.leaderboardSubMenu = 0;
				// Readers from an earlier visit are disposed and cleared, so a page shows blank
				// rows until its new reader arrives.
				for (int r = 0; r < this.leaderboardReaders.Length; r++)
				{
					if (this.leaderboardReaders[r] != null)
					{
						this.leaderboardReaders[r].Dispose();
						this.leaderboardReaders[r] = null;
					}
				}
				SignedInGamer signedInGamer = Gamer.SignedInGamers[PlayerIndex.One];
				if (signedInGamer != null)
				{
					// Each request asks for 10 entries of the lifetime best-score board for game
					// modes 0 to 7, with the gamer passed as state so gotLeaderboard can check it.
					LeaderboardReader.BeginRead(LeaderboardIdentity.Create(LeaderboardKey.BestScoreLifeTime, 0), signedInGamer, 10, new AsyncCallback(this.gotLeaderboard), signedInGamer);
					LeaderboardReader.BeginRead(LeaderboardIdentity.Create(LeaderboardKey.BestScoreLifeTime, 1), signedInGamer, 10, new AsyncCallback(this.gotLeaderboard), signedInGamer);
					LeaderboardReader.BeginRead(LeaderboardIdentity.Create(LeaderboardKey.BestScoreLifeTime, 2), signedInGamer, 10, new AsyncCallback(this.gotLeaderboard), signedInGamer);
					LeaderboardReader.BeginRead(LeaderboardIdentity.Create(LeaderboardKey.BestScoreLifeTime, 3), signedInGamer, 10, new AsyncCallback(this.gotLeaderboard), signedInGamer);
					LeaderboardReader.BeginRead(LeaderboardIdentity.Create(LeaderboardKey.BestScoreLifeTime, 4), signedInGamer, 10, new AsyncCallback(this.gotLeaderboard), signedInGamer);
					LeaderboardReader.BeginRead(LeaderboardIdentity.Create(LeaderboardKey.BestScoreLifeTime, 5), signedInGamer, 10, new AsyncCallback(this.gotLeaderboard), signedInGamer);
					LeaderboardReader.BeginRead(LeaderboardIdentity.Create(LeaderboardKey.BestScoreLifeTime, 6), signedInGamer, 10, new AsyncCallback(this.gotLeaderboard), signedInGamer);
					LeaderboardReader.BeginRead(LeaderboardIdentity.Create(LeaderboardKey.BestScoreLifeTime, 7), signedInGamer, 10, new AsyncCallback(this.gotLeaderboard), signedInGamer);
				}
				Color[] pColour = new Color[]
				{
					new Color(255, 255, 0, 255),
					new Color(205, 102, 0, 255)
				};
				for (int i = 0; i < 10; i++)
				{
					cGlaControllerTextBox textBox = this.pMenuLeaderboards.getElement("name" + (i + 1)) as cGlaControllerTextBox;
					if (textBox != null)
					{
						(textBox.getSrc() as cGlaElementTextBox).setFont(this.chalkFont);
						textBox.setGradient(pColour);
						// Languages numbered 10 and above draw names and scores at 0.7 scale.
						if ((int)GardatraSystem.getLanguage() >= 10)
						{
							textBox.setTextScale(new cVec2f(0.7f, 0.7f));
						}
					}
					textBox = (this.pMenuLeaderboards.getElement("score" + (i + 1)) as cGlaControllerTextBox);
					if (textBox != null)
					{
						(textBox.getSrc() as cGlaElementTextBox).setFont(this.chalkFont);
						textBox.setGradient(pColour);
						if ((int)GardatraSystem.getLanguage() >= 10)
						{
							textBox.setTextScale(new cVec2f(0.7f, 0.7f));
						}
					}
				}
				cGlaControllerTextBox warningBox = this.pMenuLeaderboards.getElement("tWarningText") as cGlaControllerTextBox;
				if (warningBox != null)
				{
					(warningBox.getSrc() as cGlaElementTextBox).setFont(this.fontMain);
					warningBox.setGradient(pColour);
					warningBox.setTextScale(new cVec2f(0.8f, 0.8f));
				}
				(this.pMenuLeaderboards.getElement("tGamertagHeading") as cGlaControllerTextBox).setText(cMainGame.get().leaderboardText[9]);
				(this.pMenuLeaderboards.getElement("tScoreHeading") as cGlaControllerTextBox).setText(cMainGame.get().leaderboardText[10]);
				break;
			}
			case eStateAction.ACTION_UPDATE:
			{
				if (this.bTransition)
				{
					this.fade -= 55;
					if (this.fade <= 0)
					{
						this.states.popState();
					}
					return 0;
				}
				this.fade += 55;
				this.fade = GardatraMath.Clamp<int>(this.fade, 0, 255);
				this.pMenuLeaderboards.update();
				if (this.pMenuLeaderboards.mh.hasMsg())
				{
					cGardatraMsg msg = this.pMenuLeaderboards.mh.popMsg();
					if (msg.getText() == "actBack")
					{
						this.states.pushState(new cStateManager<cFrontEnd>.StateFunc(this.StateMainMenu), 1);
						this.bTransition = true;
					}
					else if (msg.getText() == "Left")
					{
						this.leaderboardSubMenu = Math.Max(0, this.leaderboardSubMenu - 1);
					}
					else if (msg.getText() == "Right")
					{
						// Paging is clamped to the reader array; with 8 slots, Right stops at page
						// 7.
						this.leaderboardSubMenu = Math.Min(this.leaderboardReaders.Count<LeaderboardReader>() - 1, this.leaderboardSubMenu + 1);
					}
				}
				this.pMenuLeaderboards.getButton("Left").setActive(this.leaderboardSubMenu > 0);
				this.pMenuLeaderboards.getButton("Right").setActive(this.leaderboardSubMenu < this.leaderboardReaders.Count<LeaderboardReader>() - 1);
				// Rows are filled only when no read has failed and this page's reader has arrived.
				// Because the failed flag is shared, one failed read blanks every page.
				if (!this.bGetLeaderboardFailed && this.leaderboardReaders[this.leaderboardSubMenu] != null)
				{
					eLeaderboards leaderboard = (eLeaderboards)this.leaderboardSubMenu;
					for (int i = 0; i < 10; i++)
					{
						if (i < this.leaderboardReaders[this.leaderboardSubMenu].Entries.Count)
						{
							(this.pMenuLeaderboards.getElement("name" + (i + 1)) as cGlaControllerTextBox).setText(this.leaderboardReaders[this.leaderboardSubMenu].Entries[i].Gamer.Gamertag);
							// Three boards hold times, not scores, and are shown as a clock time.
							if (leaderboard == eLeaderboards.LEADERBOARD_BONUS_PERFECT || leaderboard == eLeaderboards.LEADERBOARD_CHALLENGE_PERFECT || leaderboard == eLeaderboards.LEADERBOARD_BONUS_SCORE)
							{
								// A non-zero rating r is turned into int.MaxValue - r
								// milliseconds. For example, 83450 ms gives the TimeSpan text
								// "00:01:23.4500000", which is trimmed to "00:01:23.45". A zero
								// rating gives "00:00:00", which gets ".00" appended.
								int time = (int)this.leaderboardReaders[this.leaderboardSubMenu].Entries[i].Rating;
								if (time != 0)
								{
									time = int.MaxValue - time;
								}
								TimeSpan timeSpan = new TimeSpan(0, 0, 0, 0, time);
								string timeText = timeSpan.ToString();
								if (!timeText.Contains('.'))
								{
									timeText += ".00";
								}
								// The text is then forced to exactly two digits after the dot:
								// short fractions are padded with zeros, and long ones are cut
								// from the end.
								if (timeText[timeText.Length - 1] == '.' || timeText[timeText.Length - 2] == '.')
								{
									while (timeText[timeText.Length - 3] != '.')
									{
										timeText += "0";
									}
								}
								else
								{
									while (timeText[timeText.Length - 3] != '.')
									{
										timeText = timeText.Substring(0, timeText.Length - 1);
									}
								}
								(this.pMenuLeaderboards.getElement("score" + (i + 1)) as cGlaControllerTextBox).setText(timeText);
							}
							else
							{
								(this.pMenuLeaderboards.getElement("score" + (i + 1)) as cGlaControllerTextBox).setText(this.leaderboardReaders[this.leaderboardSubMenu].Entries[i].Rating.ToString());
							}
						}
						else
						{
							(this.pMenuLeaderboards.getElement("name" + (i + 1)) as cGlaControllerTextBox).setText("");
							(this.pMenuLeaderboards.getElement("score" + (i + 1)) as cGlaControllerTextBox).setText("");
						}
					}
				}
				else
				{
					for (int i = 0; i < 10; i++)
					{
						(this.pMenuLeaderboards.getElement("name" + (i + 1)) as cGlaControllerTextBox).setText("");
						(this.pMenuLeaderboards.getElement("score" + (i + 1)) as cGlaControllerTextBox).setText("");
					}
				}
				string title = "";
				float scale = 0f;
				// The title and its scale use index page+1, so page 0 shows leaderboardText[1] and
				// page 7 shows leaderboardText[8].
				switch (this.leaderboardSubMenu)
				{
				case 0:
					title = cMainGame.get().leaderboardText[1];
					scale = cMainGame.get().leaderboardScale[1];
					break;
				case 1:
					title = cMainGame.get().leaderboardText[2];
					scale = cMainGame.get().leaderboardScale[2];
					break;
				case 2:
					title = cMainGame.get().leaderboardText[3];
					scale = cMainGame.get().leaderboardScale[3];
					break;
				case 3:
					title = cMainGame.get().leaderboardText[4];
					scale = cMainGame.get().leaderboardScale[4];
					break;
				case 4:
					title = cMainGame.get().leaderboardText[5];
					scale = cMainGame.get().leaderboardScale[5];
					break;
				case 5:
					title = cMainGame.get().leaderboardText[6];
					scale = cMainGame.get().leaderboardScale[6];
					break;
				case 6:
					title = cMainGame.get().leaderboardText[7];
					scale = cMainGame.get().leaderboardScale[7];
					break;
				case 7:
					title = cMainGame.get().leaderboardText[8];
					scale = cMainGame.get().leaderboardScale[8];
					break;
				}
				(this.pMenuLeaderboards.getElement("tLeaderboardTitle") as cGlaControllerTextBox).setTextScale(new cVec2f(scale, scale));
				(this.pMenuLeaderboards.getElement("tLeaderboardTitle") as cGlaControllerTextBox).setText(title);
				// The warning shows when any read failed or no gamer is signed in at slot one.
				if (this.bGetLeaderboardFailed || Gamer.SignedInGamers[PlayerIndex.One] == null)
				{
					(this.pMenuLeaderboards.getElement("tWarningText") as cGlaControllerTextBox).setText(cMainGame.get().xblText[4]);
				}
				else
				{
					(this.pMenuLeaderboards.getElement("tWarningText") as cGlaControllerTextBox).setText("");
				}
				break;
			}
			case eStateAction.ACTION_DRAW:
				this.pMenuBackground.draw(this.gfx2d);
				this.gfx2d.setColor(new Color(255, 255, 255, this.fade));
				this.pMenuLeaderboards.draw(this.gfx2d);
				this.gfx2d.setColor(Color.White);
				break;
			}
			return 0;
		}

		/// <summary>
		/// Marks every level below cGameData.REAL_NUM_LEVELS as complete with its sticker
		/// collected, writing each record back through setLevelData.
		/// </summary>
		private void DBGOpenLevels()
		{
			for (int i = 0; i < cGameData.REAL_NUM_LEVELS; i++)
			{
				cLevelData levelData = cMainGame.get().getData().getLevelData(i);
				levelData.bComplete = true;
				levelData.bSticker = true;
				cMainGame.get().getData().setLevelData(i, levelData);
			}
		}

		/// <summary>
		/// Element names, display text and scales from frontendText.cxt; the text also supplies
		/// captions for the stats and survival screens.
		/// </summary>
		private List<string> tallyScreenElements;

		private List<string> tallyScreenText;

		private List<float> tallyScreenScales;

		/// <summary>
		/// Index-aligned with achievementNameText and achievementDescriptionText, and matched
		/// against each achievement's Key.
		/// </summary>
		private List<string> achievementKeyText;

		private List<string> achievementNameText;

		private List<string> achievementDescriptionText;

		private cFont fontMain;

		private cFont chalkFont;

		private cFont menuFont;

		/// <summary>
		/// The two-colour gradient passed to most text boxes, supplied by setMainGradientColour.
		/// </summary>
		private Color[] pHudColour;

		private Color[] pWhiteColour;

		private cGlaControllerScene pMenuLeaderboards;

		/// <summary>
		/// One reader per leaderboard page, indexed by game mode 0 to 7. The array length sets the
		/// page count used by Left and Right.
		/// </summary>
		private LeaderboardReader[] leaderboardReaders = new LeaderboardReader[8];

		private AchievementCollection achievements;

		/// <summary>
		/// Shared by all leaderboard pages; set by gotLeaderboard on any failure and cleared on
		/// entering the screen.
		/// </summary>
		private bool bGetLeaderboardFailed;

		private int leaderboardSubMenu;

		private int achievementSubMenu;

		private bool bGotAchievements;

		/// <summary>
		/// One texture per entry in achievements, in the same order; StateAchievements disposes
		/// them when it is next entered.
		/// </summary>
		private Texture2D[] achievementIcons;

		/// <summary>
		/// Six achievement pages, sized to match the row layout built in initialise (3 rows each, 2
		/// on the last).
		/// </summary>
		private cGlaControllerScene[] pMenuAchievementSubMenu = new cGlaControllerScene[6];

		private cGlaControllerScene pMenuAchievements;

		private cStateManager<cFrontEnd> states;

		private cGfx2D gfx2d;

		/// <summary>
		/// Updates left until the next confetti blast on the end screen.
		/// </summary>
		private int confettiCount;

		private cGlaControllerScene pMenuBackground;

		/// <summary>
		/// Index of the page shown by level or survival select.
		/// </summary>
		private int levelSelectScreen;

		/// <summary>
		/// The page a slide is heading for; equal to levelSelectScreen when the offset should
		/// spring back to 0.
		/// </summary>
		private int levelSelectTrackTo;

		/// <summary>
		/// Horizontal page offset in pixels: 0 when settled, and a page change completes when it
		/// reaches plus or minus one screen width.
		/// </summary>
		private float levelSelectOffset;

		/// <summary>
		/// The last drag step, taken from the mouse delta; release uses it to decide whether to
		/// change page.
		/// </summary>
		private float levelSelectVelocity;

		private bool bLevelSelectSlide;

		/// <summary>
		/// Shared by heart, confetti and flower particles; update and draw run it every frame,
		/// whichever state is active.
		/// </summary>
		private cParticleManager2D particles = new cParticleManager2D(1024);

		private cParicleSprites particleIndiciesHearts = new cParicleSprites();

		private cParicleSprites particleIndiciesEnd = new cParicleSprites();

		private cParicleSprites particleIndiciesEndFlower = new cParicleSprites();

		private cSprite spriteBlast;

		private bool bDbgLevelsOpen;

		private cResourceSet pRes;

		private cGlaSet pSet;

		private cSprite stickerSugar;

		private cSprite stickerSticker;

		private cSprite stickerPerfect;

		private cSprite stickerTick;

		/// <summary>
		/// Digit sprites 0 to 9 for drawNumber; small_numbers is filled only at widths 1024 and
		/// 960.
		/// </summary>
		private cSprite[] small_numbers = new cSprite[10];

		private cSprite[] large_numbers = new cSprite[10];

		/// <summary>
		/// Up to four level pages, matching the most pages setupLevelSelect allows.
		/// </summary>
		private cGlaControllerScene[] pMenuLevelScreen = new cGlaControllerScene[4];

		private cGlaControllerScene pMenuLevelSelect;

		private cGlaControllerScene pMenuLevelSelectDots;

		/// <summary>
		/// One choice screen per customise tab, 0 to 4.
		/// </summary>
		private cGlaControllerScene[] pMenuCustomScreen = new cGlaControllerScene[5];

		/// <summary>
		/// Six part categories, each with 11 images: _orig at 0 and choices 1 to 10.
		/// </summary>
		private cSprite[][] stormImages = new cSprite[6][];

		/// <summary>
		/// Hair scenes by skin choice; loadResources fills slots 0 to 10.
		/// </summary>
		private cGlaControllerScene[] stormHair = new cGlaControllerScene[12];

		private cGlaControllerScene[] pMenuSurvivalScreen = new cGlaControllerScene[2];

		/// <summary>
		/// Set by chapter select; shifts survival-screen levels from the 200 range to the 250 range
		/// and switches the drawing helpers to challenge layout.
		/// </summary>
		private bool bChallengeMode;

		/// <summary>
		/// The level passed to StateStartGame, also used to decide which screen stays visible
		/// behind the fade.
		/// </summary>
		private int selectedLevel;

		/// <summary>
		/// Black-overlay alpha for StateStartGame, growing by 20 per update.
		/// </summary>
		private int fader;

		/// <summary>
		/// Splash alpha, rising by 25 per update up to 255.
		/// </summary>
		private int counter;

		/// <summary>
		/// Updates to wait before counter starts rising; set to 70 for the second splash stage.
		/// </summary>
		private int start;

		private cGlaControllerScene pMenuSplash;

		/// <summary>
		/// Splash stage: 0 for the splash, 1 for the cross-fade into the background.
		/// </summary>
		private uint stateSplash;

		/// <summary>
		/// Shared fade alpha from 0 to 255; each state raises it by 55 per update when entering and
		/// lowers it by 55 when leaving.
		/// </summary>
		private int fade;

		/// <summary>
		/// Set when a state has pushed its successor; the state then only fades out and calls
		/// popState once fade reaches 0.
		/// </summary>
		private bool bTransition;

		private cGlaControllerScene pMainMenu;

		private bool bAnimOnce;

		private cGlaControllerScene pMainMenuButtons;

		private cGlaControllerScene pMenuOptions;

		private cGlaControllerScene pMenuCredits;

		private cGlaControllerScene pMenuCreditsMain;

		private cGlaControllerScene pMenuHelp;

		private cGlaControllerScene pMenuCustom;

		private cGlaControllerScene pMenuSurvivalSelect;

		private cGlaControllerScene pMenuChallengeSelect;

		private cGlaControllerScene pMenuLevelStats;

		private cGlaControllerScene pMenuChapterSelect;

		private cGlaControllerScene pMenuEndScreen;

		/// <summary>
		/// Chapter number; each chapter adds 50 to level indexes.
		/// </summary>
		private int currentChapter;

		/// <summary>
		/// Set by setupLevelSelect: page count and buttons per page for the current chapter.
		/// </summary>
		private int totalLevelScreens;

		private int totalLevelAmount;

		/// <summary>
		/// The open customise tab, used to index pMenuCustomScreen and to choose which skin field a
		/// choice writes.
		/// </summary>
		private int screen;
	}
}
