/*
 * Builds what one play session needs in a single pass. Menu fonts go into a "Global" resource set,
 * but only while the cMainGame font fields are unset. HUD text, fonts and digit sprites go into a
 * "Hud" set. Then the chosen map, storm skin, HUD screens, sounds and particle sprites go into a
 * "Game" set. Each set is opened with cResourceSet.StartLoading and closed with EndLoading, and
 * the loads between a pair belong to that set. Localized strings and scales come from numbered
 * sections of frontendText.cxt and are handed to setupTextBoxes. The map scene is read before the
 * HUD scenes are picked, because its Survival property decides which HUD and level-complete
 * variants load.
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
    partial class cGame
    {
        /// <summary>
        /// Reads currentLevel, currentChapter, bChallengeMode and bSurvivalMode as they stand on
        /// entry, and fills the cGame fields for scenes, fonts, sounds and particle sprites. It
        /// returns nothing. A bad list index or an unparsable scale string surfaces as an exception
        /// that ends the load part-way.
        /// </summary>
        public void loadResources()
        {
            #region Fonts
            // The font block runs only when all three font fields on the cMainGame singleton are
            // still null. If any one of them is set, the whole block is skipped, including the
            // copies into fontMain and fontChalk at its end.
            if (cMainGame.get().pMenuFont == null && cMainGame.get().pChalkFont == null && cMainGame.get().pFuturaStdCondensed16 == null)
            {
                // The font pass runs with no loading callback. The cMainGame callback is attached
                // later, just before the HUD set opens.
                cResourceSet.SetLoadingCallback(null);
                // Opens the "Global" set, which is closed by the EndLoading after the language
                // branches. The three fonts loaded in between belong to it.
                cResourceSet.StartLoading("Global", false);
                // The condensed font is loaded for every language, from the folder getLanguageDir
                // returns, before the language-specific menu and chalk pair.
                cMainGame.get().pFuturaStdCondensed16 = cResourceSet.LoadFont("Content/res/fonts/" + GardatraSystem.getLanguageDir() + "/" + "FuturaStdCondensed16.bin");
                // Languages whose enum value is at or below LNG_CH share one menu and chalk pair,
                // and so does LNG_PL. The comparison casts to int, so it depends on the declared
                // order of eLanguage.
                if ((int)GardatraSystem.getLanguage() <= (int)eLanguage.LNG_CH || GardatraSystem.getLanguage() == eLanguage.LNG_PL)
                {
                    cMainGame.get().pMenuFont = cResourceSet.LoadFont("Content/res/fonts/" + GardatraSystem.getLanguageDir() + "/" + "KGDancingOnTheRooftop.bin");
                    cMainGame.get().pChalkFont = cResourceSet.LoadFont("Content/res/fonts/" + GardatraSystem.getLanguageDir() + "/" + "manno.bin");
                }
                else if (GardatraSystem.getLanguage() == eLanguage.LNG_RU)
                {
                    // Russian gets its own pair of menu and chalk fonts from its language folder.
                    cMainGame.get().pMenuFont = cResourceSet.LoadFont("Content/res/fonts/" + GardatraSystem.getLanguageDir() + "/" + "ObelixProB-cyr.bin");
                    cMainGame.get().pChalkFont = cResourceSet.LoadFont("Content/res/fonts/" + GardatraSystem.getLanguageDir() + "/" + "UKIJDiY.bin");
                }
                else if ((int)GardatraSystem.getLanguage() >= (int)eLanguage.LNG_ID)
                {
                    // Languages at or after LNG_ID load the same Courier file twice, so the menu
                    // and chalk fonts look alike. A language matching none of the three branches
                    // gets only the condensed font in this block.
                    cMainGame.get().pMenuFont = cResourceSet.LoadFont("Content/res/fonts/" + GardatraSystem.getLanguageDir() + "/" + "CourierNewBold11.bin");
                    cMainGame.get().pChalkFont = cResourceSet.LoadFont("Content/res/fonts/" + GardatraSystem.getLanguageDir() + "/" + "CourierNewBold11.bin");
                }
                cResourceSet.EndLoading();

                // Copies the singleton's fonts into this object's own fields. The text setup
                // further down passes fontMain and fontChalk, not the singleton fields.
                fontMain = cMainGame.get().pMenuFont;
                fontChalk = cMainGame.get().pChalkFont;
            }
            #endregion

            // Runs between the font pass and the HUD pass whether or not the font block ran.
            cResourceSet.ResetFileCount();

            // Sets capacities for the two particle systems: 1024 for the game layer and 64 * 4 =
            // 256 for the HUD layer.
            gameParticles.reserve((uint)1024);
            hudParticles.reserve(64 * 4);

            // Set to true further down when the level-complete screen uses its end-of-run button
            // layout. It then decides whether entry 0 of the level-complete text is styled again
            // with the chalk font.
            bool bLevelCompleteEnd = false;

            // bNoVib records whether float.Parse, which follows the current culture, reads "." as
            // the decimal point. It is passed to cFrontEnd.changeForCommas with every numeric list
            // from the text file, before that list is parsed.
            bool bNoVib = false;
            try
            {
                // Only the third entry, "0.5", is checked. The first two are parsed too, so they
                // would also throw under a culture that rejects them.
                List<String> dataListIPhone5 = new List<String>(new List<string> { "1", "1", "0.5" });
                List<float> fDataListIPhone5 = dataListIPhone5.Select(x => float.Parse(x)).ToList();
                // Under a culture whose decimal separator is "." the probe gives 0.5f and the flag
                // stays false. A culture that reads the string as a different number sets the flag
                // through this branch.
                if (fDataListIPhone5[2] != 0.5f)
                {
                    bNoVib = true;
                }
            }
            catch (Exception)
            {
                // A culture in which the probe strings cannot be parsed at all throws
                // FormatException inside the try, and that also sets the flag.
                bNoVib = true;
            }

            // From here on, loads report through cMainGame.loadCallback. The font pass above ran
            // with the callback cleared.
            cResourceSet.SetLoadingCallback(new cResourceSet.LoadCallback(cMainGame.get().loadCallback));

            // Opens the "Hud" set and keeps it in pResHud. It is closed after the digit sprites,
            // so the HUD gla set, the two fonts and the ten digits belong to it.
            pResHud = cResourceSet.StartLoading("Hud", false);

            // Each menu reads three consecutive sections of frontendText.cxt. The first holds
            // element names, read with language 0 instead of the current language. The second
            // holds the strings for the current language, and the third holds per-element scales
            // as text. The pause menu uses sections 0, 1 and 2.
            List<String> dataListPause = GardatraText.LoadPartStringArray("Content/res/text/frontendText.cxt", 0, 0);
            List<String> dataListIndexStringsPause = GardatraText.LoadPartStringArray("Content/res/text/frontendText.cxt", (byte)GardatraSystem.getLanguage(), 1);
            List<String> dataListPause_Temp = GardatraText.LoadPartStringArray("Content/res/text/frontendText.cxt", (byte)GardatraSystem.getLanguage(), 2);
            // changeForCommas rewrites the scale strings in place by reference, using bNoVib,
            // before float.Parse turns them into floats. A string that still fails to parse throws
            // FormatException and stops the rest of the load.
            cFrontEnd.changeForCommas(ref dataListPause_Temp, bNoVib);
            List<float> dataListPause_3rd = dataListPause_Temp.Select(x => float.Parse(x)).ToList();

            // Sections 3 and 4 go straight into the onOffElements and onOffText fields. Section 5
            // supplies their scales in dataListPause_4th.
            onOffElements = GardatraText.LoadPartStringArray("Content/res/text/frontendText.cxt", 0, 3);
            onOffText = GardatraText.LoadPartStringArray("Content/res/text/frontendText.cxt", (byte)GardatraSystem.getLanguage(), 4);
            dataListPause_Temp = GardatraText.LoadPartStringArray("Content/res/text/frontendText.cxt", (byte)GardatraSystem.getLanguage(), 5);
            cFrontEnd.changeForCommas(ref dataListPause_Temp, bNoVib);
            List<float> dataListPause_4th = dataListPause_Temp.Select(x => float.Parse(x)).ToList();

            // Section 7 holds the two captions reused for several buttons further down. Entry 0
            // labels resume and yes, and entry 1 labels exit and no. Section 8 holds scales for
            // them.
            List<String> dataListPause_Index = GardatraText.LoadPartStringArray("Content/res/text/frontendText.cxt", (byte)GardatraSystem.getLanguage(), 7);
            dataListPause_Temp = GardatraText.LoadPartStringArray("Content/res/text/frontendText.cxt", (byte)GardatraSystem.getLanguage(), 8);
            cFrontEnd.changeForCommas(ref dataListPause_Temp, bNoVib);
            List<float> dataListPause_5th = dataListPause_Temp.Select(x => float.Parse(x)).ToList();

            // The exit confirmation reads sections 9, 10 and 11 in the same names, strings and
            // scales layout. Entries 1 and 2 are passed again later with the fade colours, so each
            // of these lists needs at least three entries.
            List<String> dataListExit = GardatraText.LoadPartStringArray("Content/res/text/frontendText.cxt", 0, 9);
            List<String> dataListIndexStringsExit = GardatraText.LoadPartStringArray("Content/res/text/frontendText.cxt", (byte)GardatraSystem.getLanguage(), 10);
            List<String> dataListExit_Temp = GardatraText.LoadPartStringArray("Content/res/text/frontendText.cxt", (byte)GardatraSystem.getLanguage(), 11);
            cFrontEnd.changeForCommas(ref dataListExit_Temp, bNoVib);
            List<float> dataListExit_3rd = dataListExit_Temp.Select(x => float.Parse(x)).ToList();

            // The level-complete text comes from sections 42, 43 and 44. Entry 0 is styled again
            // with the chalk font when bLevelCompleteEnd is set.
            List<String> dataListLevelComplete = GardatraText.LoadPartStringArray("Content/res/text/frontendText.cxt", 0, 42);
            List<String> dataListIndexStringsLevelComplete = GardatraText.LoadPartStringArray("Content/res/text/frontendText.cxt", (byte)GardatraSystem.getLanguage(), 43);
            List<String> dataListLevelComplete_Temp = GardatraText.LoadPartStringArray("Content/res/text/frontendText.cxt", (byte)GardatraSystem.getLanguage(), 44);
            cFrontEnd.changeForCommas(ref dataListLevelComplete_Temp, bNoVib);
            List<float> dataListLevelComplete_3rd = dataListLevelComplete_Temp.Select(x => float.Parse(x)).ToList();
            // Sections 45, 46 and 47 hold the yes/no text used on both level-complete scenes.
            List<String> dataListLevelCompleteYN = GardatraText.LoadPartStringArray("Content/res/text/frontendText.cxt", 0, 45);
            List<String> dataListIndexStringsLevelCompleteYN = GardatraText.LoadPartStringArray("Content/res/text/frontendText.cxt", (byte)GardatraSystem.getLanguage(), 46);
            List<String> dataListLevelCompleteYN_Temp = GardatraText.LoadPartStringArray("Content/res/text/frontendText.cxt", (byte)GardatraSystem.getLanguage(), 47);
            cFrontEnd.changeForCommas(ref dataListLevelCompleteYN_Temp, bNoVib);
            List<float> dataListLevelCompleteYN_2nd = dataListLevelCompleteYN_Temp.Select(x => float.Parse(x)).ToList();

            // The help blackboards use sections 54, 55 and 56. The blackboard code indexes string
            // and scale entries 0 to 3, 5, 6 and 8 to 10 directly, so these lists need at least
            // eleven entries when those boards exist.
            List<String> dataListHelp = GardatraText.LoadPartStringArray("Content/res/text/frontendText.cxt", 0, 54);
            List<String> dataListIndexStringsHelp = GardatraText.LoadPartStringArray("Content/res/text/frontendText.cxt", (byte)GardatraSystem.getLanguage(), 55);
            List<String> dataListHelp_Temp = GardatraText.LoadPartStringArray("Content/res/text/frontendText.cxt", (byte)GardatraSystem.getLanguage(), 56);
            cFrontEnd.changeForCommas(ref dataListHelp_Temp, bNoVib);
            List<float> dataListHelp_3rd = dataListHelp_Temp.Select(x => float.Parse(x)).ToList();

            // The retry prompt reads sections 76, 77 and 78. Like exit, its entries 1 and 2 are
            // later passed again with the fade colours.
            List<String> dataListRetry = GardatraText.LoadPartStringArray("Content/res/text/frontendText.cxt", 0, 76);
            List<String> dataListIndexStringsRetry = GardatraText.LoadPartStringArray("Content/res/text/frontendText.cxt", (byte)GardatraSystem.getLanguage(), 77);
            List<String> dataListRetry_Temp = GardatraText.LoadPartStringArray("Content/res/text/frontendText.cxt", (byte)GardatraSystem.getLanguage(), 78);
            cFrontEnd.changeForCommas(ref dataListRetry_Temp, bNoVib);
            List<float> dataListRetry_3rd = dataListRetry_Temp.Select(x => float.Parse(x)).ToList();

            // The HUD gla set holds the pause, exit, retry, controls, button-swap and
            // level-complete scenes, which are looked up later through pGlaHudSet.
            pGlaHudSet = cResourceSet.LoadGlaSet("Content/res/hud_iphone.cgla");
            fontChalkLarge = cResourceSet.LoadFont("Content/res/fonts/font_6.bin");

            // fontTime and fontChalkLarge are loaded into the Hud set along with the gla file,
            // independently of the language chosen above.
            fontTime = cResourceSet.LoadFont("Content/res/fonts/font_32.bin");

            //
            //Load hud sprites
            //
            for (uint i = (uint)0; i < 10; ++i)//lives hud
            {
                // Loads the ten digit sprites No_0.png to No_9.png into numbers[0] to numbers[9],
                // so numbers needs at least ten slots.
                String numberFile = "";
                // The loop index is appended directly, so for i = 7 the path ends in
                // "Hud_Numbers/iphone/No_7.png".
                numberFile += "Content/res/hud/Hud_Numbers/iphone/No_" + i + ".png";
                numbers[i] = cResourceSet.LoadSprite(numberFile);
            }
            // Closes the Hud set opened before the text sections.
            cResourceSet.EndLoading();

            // aLevels has 7 + 35 = 42 slots and is indexed by currentLevel. Slots 0 to 40 are
            // filled below, and slot 41 keeps default field values. Fields are assigned straight
            // onto array elements, which works without constructing each entry only when LevelInfo
            // is a value type.
            aLevels = new LevelInfo[7 + 35];
            // Slot order, not file number, is what currentLevel selects: slot 0 loads level_038
            // and slot 1 loads level_000. Across the table trackNumberUnder is 0 and bFadeMusicIn
            // is false in every slot.
            aLevels[0].map = "level_038";
            aLevels[0].mapName = "Bloodsport";
            aLevels[0].trackNumber1 = 1;
            aLevels[0].trackNumberUnder = 0;
            aLevels[0].bFadeMusicIn = false;
            aLevels[1].map = "level_000";
            aLevels[1].mapName = "Bloodsport";
            aLevels[1].trackNumber1 = 1;
            aLevels[1].trackNumberUnder = 0;
            aLevels[1].bFadeMusicIn = false;
            aLevels[2].map = "level_001";
            aLevels[2].mapName = "Achilles";
            aLevels[2].trackNumber1 = 1;
            aLevels[2].trackNumberUnder = 0;
            aLevels[2].bFadeMusicIn = false;
            aLevels[3].map = "level_012";
            aLevels[3].mapName = "Achilles";
            aLevels[3].trackNumber1 = 1;
            aLevels[3].trackNumberUnder = 0;
            aLevels[3].bFadeMusicIn = false;
            aLevels[4].map = "level_019";
            aLevels[4].mapName = "Hannibal";
            aLevels[4].trackNumber1 = 1;
            aLevels[4].trackNumberUnder = 0;
            aLevels[4].bFadeMusicIn = false;
            aLevels[5].map = "level_011";
            aLevels[5].mapName = "Broadsword";
            aLevels[5].trackNumber1 = 1;
            aLevels[5].trackNumberUnder = 0;
            aLevels[5].bFadeMusicIn = false;
            aLevels[6].map = "level_007";
            aLevels[6].mapName = "Orca";
            aLevels[6].trackNumber1 = 1;
            aLevels[6].trackNumberUnder = 0;
            aLevels[6].bFadeMusicIn = false;
            // Slots 0 to 10 all use trackNumber1 1. The names from Bloodsport to Revelation appear
            // in this run and repeat in slots 11 to 20 with different files.
            aLevels[7].map = "level_005";
            aLevels[7].mapName = "Jackal";
            aLevels[7].trackNumber1 = 1;
            aLevels[7].trackNumberUnder = 0;
            aLevels[7].bFadeMusicIn = false;
            aLevels[8].map = "level_008";
            aLevels[8].mapName = "Crossbow";
            aLevels[8].trackNumber1 = 1;
            aLevels[8].trackNumberUnder = 0;
            aLevels[8].bFadeMusicIn = false;
            aLevels[9].map = "level_016";
            aLevels[9].mapName = "Seahorse";
            aLevels[9].trackNumber1 = 1;
            aLevels[9].trackNumberUnder = 0;
            aLevels[9].bFadeMusicIn = false;
            aLevels[10].map = "level_009";
            aLevels[10].mapName = "Revelation";
            aLevels[10].trackNumber1 = 1;
            aLevels[10].trackNumberUnder = 0;
            aLevels[10].bFadeMusicIn = false;
            aLevels[11].map = "level_021";
            aLevels[11].mapName = "Lumberjack";
            // Slots 11 to 14 switch trackNumber1 to 2. Slot 15 goes back to 1.
            aLevels[11].trackNumber1 = 2;
            aLevels[11].trackNumberUnder = 0;
            aLevels[11].bFadeMusicIn = false;
            aLevels[12].map = "level_022";
            aLevels[12].mapName = "Achilles";
            aLevels[12].trackNumber1 = 2;
            aLevels[12].trackNumberUnder = 0;
            aLevels[12].bFadeMusicIn = false;
            aLevels[13].map = "level_023";
            aLevels[13].mapName = "Achilles";
            aLevels[13].trackNumber1 = 2;
            aLevels[13].trackNumberUnder = 0;
            aLevels[13].bFadeMusicIn = false;
            aLevels[14].map = "level_024";
            aLevels[14].mapName = "Hannibal";
            aLevels[14].trackNumber1 = 2;
            aLevels[14].trackNumberUnder = 0;
            aLevels[14].bFadeMusicIn = false;
            aLevels[15].map = "level_017";
            aLevels[15].mapName = "Broadsword";
            aLevels[15].trackNumber1 = 1;
            aLevels[15].trackNumberUnder = 0;
            aLevels[15].bFadeMusicIn = false;
            aLevels[16].map = "level_030";
            aLevels[16].mapName = "Orca";
            aLevels[16].trackNumber1 = 1;
            aLevels[16].trackNumberUnder = 0;
            aLevels[16].bFadeMusicIn = false;
            aLevels[17].map = "level_034";
            aLevels[17].mapName = "Jackal";
            aLevels[17].trackNumber1 = 1;
            aLevels[17].trackNumberUnder = 0;
            aLevels[17].bFadeMusicIn = false;
            aLevels[18].map = "level_020";
            aLevels[18].mapName = "Crossbow";
            aLevels[18].trackNumber1 = 1;
            aLevels[18].trackNumberUnder = 0;
            aLevels[18].bFadeMusicIn = false;
            aLevels[19].map = "level_014";
            aLevels[19].mapName = "Seahorse";
            aLevels[19].trackNumber1 = 1;
            aLevels[19].trackNumberUnder = 0;
            aLevels[19].bFadeMusicIn = false;
            aLevels[20].map = "level_003";
            aLevels[20].mapName = "Revelation";
            aLevels[20].trackNumber1 = 1;
            aLevels[20].trackNumberUnder = 0;
            aLevels[20].bFadeMusicIn = false;
            aLevels[21].map = "level_004";
            aLevels[21].mapName = "Lumberjack";
            // Slots 21 to 27 all use trackNumber1 3. mapName is "Lumberjack" for every slot from
            // 21 to 39.
            aLevels[21].trackNumber1 = 3;
            aLevels[21].trackNumberUnder = 0;
            aLevels[21].bFadeMusicIn = false;
            aLevels[22].map = "level_006";
            aLevels[22].mapName = "Lumberjack";
            aLevels[22].trackNumber1 = 3;
            aLevels[22].trackNumberUnder = 0;
            aLevels[22].bFadeMusicIn = false;
            aLevels[23].map = "level_002";
            aLevels[23].mapName = "Lumberjack";
            aLevels[23].trackNumber1 = 3;
            aLevels[23].trackNumberUnder = 0;
            aLevels[23].bFadeMusicIn = false;
            aLevels[24].map = "level_010";
            aLevels[24].mapName = "Lumberjack";
            aLevels[24].trackNumber1 = 3;
            aLevels[24].trackNumberUnder = 0;
            aLevels[24].bFadeMusicIn = false;
            aLevels[25].map = "level_031";
            aLevels[25].mapName = "Lumberjack";
            aLevels[25].trackNumber1 = 3;
            aLevels[25].trackNumberUnder = 0;
            aLevels[25].bFadeMusicIn = false;
            aLevels[26].map = "level_013";
            aLevels[26].mapName = "Lumberjack";
            aLevels[26].trackNumber1 = 3;
            aLevels[26].trackNumberUnder = 0;
            aLevels[26].bFadeMusicIn = false;
            aLevels[27].map = "level_015";
            aLevels[27].mapName = "Lumberjack";
            aLevels[27].trackNumber1 = 3;
            aLevels[27].trackNumberUnder = 0;
            aLevels[27].bFadeMusicIn = false;
            aLevels[28].map = "level_018";
            aLevels[28].mapName = "Lumberjack";
            // Slot 28 returns to track 1. From here to slot 40, trackNumber1 changes from level to
            // level between 1, 2 and 3.
            aLevels[28].trackNumber1 = 1;
            aLevels[28].trackNumberUnder = 0;
            aLevels[28].bFadeMusicIn = false;
            aLevels[29].map = "level_036";
            aLevels[29].mapName = "Lumberjack";
            aLevels[29].trackNumber1 = 2;
            aLevels[29].trackNumberUnder = 0;
            aLevels[29].bFadeMusicIn = false;
            aLevels[30].map = "level_029";
            aLevels[30].mapName = "Lumberjack";
            aLevels[30].trackNumber1 = 3;
            aLevels[30].trackNumberUnder = 0;
            aLevels[30].bFadeMusicIn = false;
            aLevels[31].map = "level_035";
            aLevels[31].mapName = "Lumberjack";
            aLevels[31].trackNumber1 = 3;
            aLevels[31].trackNumberUnder = 0;
            aLevels[31].bFadeMusicIn = false;
            aLevels[32].map = "level_037";
            aLevels[32].mapName = "Lumberjack";
            aLevels[32].trackNumber1 = 1;
            aLevels[32].trackNumberUnder = 0;
            aLevels[32].bFadeMusicIn = false;
            aLevels[33].map = "level_033";
            aLevels[33].mapName = "Lumberjack";
            aLevels[33].trackNumber1 = 1;
            aLevels[33].trackNumberUnder = 0;
            aLevels[33].bFadeMusicIn = false;
            aLevels[34].map = "level_032";
            aLevels[34].mapName = "Lumberjack";
            aLevels[34].trackNumber1 = 2;
            aLevels[34].trackNumberUnder = 0;
            aLevels[34].bFadeMusicIn = false;
            aLevels[35].map = "level_026";
            aLevels[35].mapName = "Lumberjack";
            aLevels[35].trackNumber1 = 2;
            aLevels[35].trackNumberUnder = 0;
            aLevels[35].bFadeMusicIn = false;
            aLevels[36].map = "level_025";
            aLevels[36].mapName = "Lumberjack";
            aLevels[36].trackNumber1 = 2;
            aLevels[36].trackNumberUnder = 0;
            aLevels[36].bFadeMusicIn = false;
            aLevels[37].map = "level_027";
            aLevels[37].mapName = "Lumberjack";
            aLevels[37].trackNumber1 = 2;
            aLevels[37].trackNumberUnder = 0;
            aLevels[37].bFadeMusicIn = false;
            aLevels[38].map = "level_028";
            aLevels[38].mapName = "Lumberjack";
            aLevels[38].trackNumber1 = 3;
            aLevels[38].trackNumberUnder = 0;
            aLevels[38].bFadeMusicIn = false;
            aLevels[39].map = "level_039";
            aLevels[39].mapName = "Lumberjack";
            aLevels[39].trackNumber1 = 1;
            aLevels[39].trackNumberUnder = 0;
            aLevels[39].bFadeMusicIn = false;
            aLevels[40].map = "level_040";
            // Slot 40 is the last filled entry and, like slots 0 and 1, is named Bloodsport.
            aLevels[40].mapName = "Bloodsport";
            aLevels[40].trackNumber1 = 1;
            aLevels[40].trackNumberUnder = 0;
            aLevels[40].bFadeMusicIn = false;

            // The table lookup runs before the challenge and chapter rules replace the name.
            // currentLevel must therefore be a valid aLevels index (0 to 41) in every mode, or the
            // lookup throws IndexOutOfRangeException.
            string mapFile = aLevels[currentLevel].map;
            if (bSurvivalMode)
            {
                // Survival keeps the table name and adds a suffix, so slot 5 gives "level_011_S".
                // This reads bSurvivalMode as it stood on entry; the field is reset and re-read
                // from the map scene further down.
                mapFile += "_S";
            }
            if (bChallengeMode)
            {
                // Challenge maps replace the table name, dropping any survival suffix.
                mapFile = "level_C_";
                if (currentLevel < 10)
                {
                    mapFile += "0";
                }
                if (currentLevel < 100)
                {
                    mapFile += "0";
                }
                // The two tests pad currentLevel to three digits. A value of 7 passes both and
                // gives "level_C_007", 42 passes only the second and gives "level_C_042", and 123
                // gives "level_C_123".
                mapFile += currentLevel;
            }
            #region New Levels
            if (currentChapter > 0)
            {
                // This block runs last, so chapters above 0 override both earlier names. The name
                // uses currentChapter + 1: chapter 1, level 5 gives "level_2_005".
                mapFile = "level_";
                mapFile += currentChapter + 1;
                mapFile += "_";
                if (currentLevel < 10)
                {
                    mapFile += "0";
                }
                if (currentLevel < 100)
                {
                    mapFile += "0";
                }
                // The same three-digit padding as challenge mode applies. Chapter 0 keeps
                // whichever name the table or the challenge rule produced.
                mapFile += currentLevel;
            }
            #endregion

            //Loading
            pRes = cResourceSet.StartLoading("Game", false);
            // Everything from here to the final EndLoading loads into the "Game" set kept in pRes,
            // including the map, skin sprites, sounds and particle sprites. Both branches load
            // maps.cgla with mapFile and the argument 2. The resulting set is searched below for
            // the map scene, the help boards and the storm scenes.
            if (cMainGame.get().isTrial())
            {
                pGlaSet = cResourceSet.LoadGlaSet("Content/res/maps/maps.cgla", mapFile, 2);
            }
            else
            {
                pGlaSet = cResourceSet.LoadGlaSet("Content/res/maps/maps.cgla", mapFile, 2);
            }
            //
            //Attach all the text
            //text
            cGlaScene pScene = pGlaSet.findScene("Blackboard_Help_000");
            // The help boards are optional per map. When Blackboard_Help_000 exists, boards 001 to
            // 004 and each named element are looked up without further checks, so a map with the
            // first board must carry the rest as text boxes. An as cast that yields null makes the
            // next call throw.
            if (pScene != null)
            {
                cGlaElementTextBox pElement = pGlaSet.findScene("Blackboard_Help_000").findElement("tJump") as cGlaElementTextBox;
                pElement.setFont(fontChalk);
                pElement.setText(dataListIndexStringsHelp[0]);
                // Each help text box gets the chalk font, the localized string at the matching
                // index, and a uniform scale. The same scale entry is used for x and y, so 0.8
                // becomes (0.8, 0.8).
                pElement.setScale(new cVec2f(dataListHelp_3rd[0], dataListHelp_3rd[0]));

                cGlaScene pScene2 = pGlaSet.findScene("Blackboard_Help_001");
                cGlaElementTextBox pElement2 = pScene2.findElement("tCollect") as cGlaElementTextBox;
                pElement2.setFont(fontChalk);
                pElement2.setText(dataListIndexStringsHelp[1]);
                // Board 001 carries three boxes, tCollect, tSugar and tStickers, using help
                // entries 1, 2 and 3.
                pElement2.setScale(new cVec2f(dataListHelp_3rd[1], dataListHelp_3rd[1]));
                cGlaElementTextBox pElement3 = pScene2.findElement("tSugar") as cGlaElementTextBox;
                pElement3.setFont(fontChalk);
                pElement3.setText(dataListIndexStringsHelp[2]);
                pElement3.setScale(new cVec2f(dataListHelp_3rd[2], dataListHelp_3rd[2]));
                cGlaElementTextBox pElement4 = pScene2.findElement("tStickers") as cGlaElementTextBox;
                pElement4.setFont(fontChalk);
                pElement4.setText(dataListIndexStringsHelp[3]);
                pElement4.setScale(new cVec2f(dataListHelp_3rd[3], dataListHelp_3rd[3]));

                cGlaScene pScene3 = pGlaSet.findScene("Blackboard_Help_002");
                cGlaElementTextBox pElement6 = pScene3.findElement("tAvoid") as cGlaElementTextBox;
                pElement6.setFont(fontChalk);
                // Help entry 4 is skipped; tAvoid takes entry 5 and tFind on the next board takes
                // entry 6.
                pElement6.setText(dataListIndexStringsHelp[5]);
                pElement6.setScale(new cVec2f(dataListHelp_3rd[5], dataListHelp_3rd[5]));

                cGlaScene pScene7 = pGlaSet.findScene("Blackboard_Help_003");
                cGlaElementTextBox pElement8 = pScene7.findElement("tFind") as cGlaElementTextBox;
                pElement8.setFont(fontChalk);
                pElement8.setText(dataListIndexStringsHelp[6]);
                pElement8.setScale(new cVec2f(dataListHelp_3rd[6], dataListHelp_3rd[6]));

                cGlaScene pScene9 = pGlaSet.findScene("Blackboard_Help_004");
                cGlaElementTextBox pElement9 = pScene9.findElement("tJumpTap") as cGlaElementTextBox;
                pElement9.setFont(fontChalk);
                pElement9.setText(dataListIndexStringsHelp[8]);
                // tJumpTap takes help entry 8, so entry 7 is not placed on any board here either.
                pElement9.setScale(new cVec2f(dataListHelp_3rd[8], dataListHelp_3rd[8]));
            }

            //text
            cGlaScene pScene4 = pGlaSet.findScene("Blackboard_Help_005");
            // Blackboard_Help_005 is checked on its own, so a map can carry it with or without
            // boards 000 to 004. It uses help entries 9 and 10.
            if (pScene4 != null)
            {
                cGlaElementTextBox pElement10 = pScene4.findElement("tBump") as cGlaElementTextBox;
                pElement10.setFont(fontChalk);
                pElement10.setText(dataListIndexStringsHelp[9]);
                // tBump and tWorldRotates follow the same font, text and uniform-scale pattern as
                // the boards above.
                pElement10.setScale(new cVec2f(dataListHelp_3rd[9], dataListHelp_3rd[9]));
                cGlaElementTextBox pElement11 = pScene4.findElement("tWorldRotates") as cGlaElementTextBox;
                pElement11.setFont(fontChalk);
                pElement11.setText(dataListIndexStringsHelp[10]);
                pElement11.setScale(new cVec2f(dataListHelp_3rd[10], dataListHelp_3rd[10]));
            }
            // The map scene is the one named exactly like mapFile. A built name with no matching
            // scene leaves pMapSceneSrc null.
            pMapSceneSrc = pGlaSet.findScene(mapFile);
            pMapScene = new cGlaControllerScene(null, pMapSceneSrc);

            startFrames = 0;
            bRestartLevelOnDeath = false;
            bSurvivalMode = false;

            startFrames = 0;
            bRestartLevelOnDeath = false;
            bSurvivalMode = false;
            // Survival, start frames and restart-on-death come from properties of the map scene,
            // replacing the survival flag the caller set. When the scene is missing they keep the
            // defaults just assigned: false, 0 and false. From here on bSurvivalMode reflects the
            // map.
            if (pMapSceneSrc != null)
            {
                bSurvivalMode = pMapSceneSrc.getPropBool("Survival");
                startFrames = pMapSceneSrc.getPropInt("StartFrames");
                bRestartLevelOnDeath = pMapSceneSrc.getPropBool("RestartLevelOnDeath");
            }

            #region storm glaset
            // The storm idle scenes for both facings come from the map's gla set. The skin parts
            // below are written into the idle-right scene through the local stormWalk controller.
            stormSceneIdleRight = pGlaSet.findScene("stormIdleRight");
            stormSceneIdleLeft = pGlaSet.findScene("stormIdleLeft");
            cGlaControllerScene stormWalk = new cGlaControllerScene(null, stormSceneIdleRight);

            // Skin numbers come from cMainGame's data. For each part, a value of 0 keeps what the
            // scene already draws and a value above 0 swaps in the loaded replacement.
            cStormSkinData skin = cMainGame.get().getData().getStormSkin();
            String skinDir = "Content/res/storm/";
            if (skin.hair > 0)
            {
                String skinFile = "Hair_";
                if (skin.hair < 10)
                {
                    // Hair names are zero-padded to three digits: hair 3 gives "Hair_003" and hair
                    // 12 gives "Hair_012". Values of 100 or more still get one zero, so 100 gives
                    // "Hair_0100".
                    skinFile += "00";
                }
                else
                {
                    skinFile += "0";
                }
                skinFile += skin.hair;
                // Hair is a separate gla set loaded from maps.cgla under the hair scene's name,
                // not a png like the other parts. Its scene is wrapped in a controller so the
                // source scene can be taken from it.
                pGlaSetHair = cResourceSet.LoadGlaSet("Content/res/maps/maps.cgla", skinFile, 2);
                cGlaControllerScene Hair = new cGlaControllerScene(null, pGlaSetHair.findScene(skinFile));

                // Walks storm, then body, then hair inside the idle-right scene. setValueAll then
                // points the hair scene-reference track at the loaded hair scene.
                stormWalk.getScene("storm").getScene().getScene("body").getScene().getScene("hair").getSrcSceneObj().trkSceneRef.setValueAll(Hair.getSrcScene());
            }
            // Part sprites are padded to two digits: core 4 gives "bases/base_04.png" and core 12
            // gives "bases/base_12.png".
            String skinFile_ = skinDir;
            skinFile_ += "bases/base_";
            if (skin.core < 10)
            {
                skinFile_ += "0";
            }
            skinFile_ += skin.core;
            skinFile_ += ".png";
            // The base sprite is loaded even when core is 0, but it is attached to the cup's
            // "base" sprite only for values above 0.
            stormBase = cResourceSet.LoadSprite(skinFile_);
            if (skin.core > 0)
            {
                // The chain goes storm, cup, then the "base" sprite; setValueAll sets that sprite
                // track to stormBase.
                stormWalk.getScene("storm").getScene().getScene("cup").getScene().getSprite("base").getSrcSprite().trkSprite.setValueAll(stormBase);
            }

            skinFile_ = skinDir;
            skinFile_ += "jumpers/jumper_";
            if (skin.body < 10)
            {
                skinFile_ += "0";
            }
            skinFile_ += skin.body;
            skinFile_ += ".png";
            // skin.body picks a jumper sprite, which replaces the "body" sprite inside storm/body
            // when the value is above 0.
            stormBody = cResourceSet.LoadSprite(skinFile_);
            if (skin.body > 0)
            {
                // As with the base, the jumper sprite is loaded for every value and attached only
                // for values above 0.
                stormWalk.getScene("storm").getScene().getScene("body").getScene().getSprite("body").getSrcSprite().trkSprite.setValueAll(stormBody);
            }

            skinFile_ = skinDir;
            skinFile_ += "cups/cup_";
            if (skin.cup < 10)
            {
                skinFile_ += "0";
            }
            skinFile_ += skin.cup;
            skinFile_ += ".png";
            // skin.cup picks cups/cup_NN.png, which replaces the "cup" sprite inside storm/cup
            // when the value is above 0.
            stormCup = cResourceSet.LoadSprite(skinFile_);
            if (skin.cup > 0)
            {
                stormWalk.getScene("storm").getScene().getScene("cup").getScene().getSprite("cup").getSrcSprite().trkSprite.setValueAll(stormCup);
            }

            skinFile_ = skinDir;
            // The handle file is numbered by skin.core, the same value the base uses, so base_NN
            // and handle_NN always load with matching numbers.
            skinFile_ += "handles/handle_";
            if (skin.core < 10)
            {
                skinFile_ += "0";
            }
            skinFile_ += skin.core;
            skinFile_ += ".png";
            stormHandle = cResourceSet.LoadSprite(skinFile_);
            if (skin.core > 0)
            {
                // The handle goes into the same storm/cup scene as the base and cup sprites, under
                // the name "handle".
                stormWalk.getScene("storm").getScene().getScene("cup").getScene().getSprite("handle").getSrcSprite().trkSprite.setValueAll(stormHandle);
            }
            // Both start scenes are looked up in the map's set and stored in fields. findScene
            // gives null for a scene the set lacks, as the board checks above rely on.
            stormSceneStartFirst = pGlaSet.findScene("stormStart");
            stormSceneStartEnd = pGlaSet.findScene("stormStart_001");
            #endregion

            // The pause, exit and retry screens are built from the HUD set loaded earlier, not
            // from the map set.
            pPauseSceneSrc = pGlaHudSet.findScene("scrPause");

            pPauseScreen = new cGlaControllerScene(null, pPauseSceneSrc);


            pExitScreen = new cGlaControllerScene(null, pGlaHudSet.findScene("scrExit"));


            pRetryScreen = new cGlaControllerScene(null, pGlaHudSet.findScene("scrRetry"));

            // This uses bSurvivalMode as read from the map scene. Survival maps get the
            // "ControlsS" layout and others get "Controls01".
            if (bSurvivalMode)
            {
                pHudSceneSrc = pGlaHudSet.findScene("ControlsS");
            }
            else
            {
                pHudSceneSrc = pGlaHudSet.findScene("Controls01");
            }
            pHudScene = new cGlaControllerScene(null, pHudSceneSrc);

            // The static jump sprite is hidden and its position stored in controlTypePos. Both
            // button-swap animations are placed at that point, so they take its place on screen.
            pHudScene.getSprite("jump").setActive(false);
            controlTypePos = pHudScene.getSprite("jump").getPosition();
            // hudControlType is reset to 0 on every load.
            hudControlType = 0;
            pHudJumpToFire = new cGlaControllerScene(null, pGlaHudSet.findScene("scrFireButton"));
            pHudJumpToFire.setPosition(controlTypePos);
            pHudFireToJump = new cGlaControllerScene(null, pGlaHudSet.findScene("scrJumpButton"));
            pHudFireToJump.setPosition(controlTypePos);
            // The fire-to-jump animation is set to a frame equal to its frame count, so it rests
            // at the end of its animation.
            pHudFireToJump.setFrame(pHudFireToJump.getSrcScene().getNumFrames());



            // The button layout chosen here decides bLevelCompleteEnd. Survival maps use the "S"
            // scenes and never set the flag.
            if (bSurvivalMode)
            {
                pLevelCompleteScreen = new cGlaControllerScene(null, pGlaHudSet.findScene("LevelCompleteS"));
                pLevelCompleteScreenButtons = new cGlaControllerScene(null, pGlaHudSet.findScene("LevelComplete_ButtonsS"));
            }
            else
            {
                pLevelCompleteScreen = new cGlaControllerScene(null, pGlaHudSet.findScene("LevelComplete"));
                if (cMainGame.get().isTrial())
                {
                    // In trial mode only the level number counts: from currentLevel 3 on, the end
                    // layout is used. The chapter and challenge tests below are not applied.
                    if (currentLevel >= 3)
                    {
                        pLevelCompleteScreenButtons = new cGlaControllerScene(null, pGlaHudSet.findScene("LevelComplete_Buttons_End"));
                        bLevelCompleteEnd = true;
                    }
                    else
                    {
                        pLevelCompleteScreenButtons = new cGlaControllerScene(null, pGlaHudSet.findScene("LevelComplete_Buttons"));
                    }
                }
                else if ((currentChapter == 0 && currentLevel >= 39) || (currentChapter == 1 && currentLevel >= 9) || (bChallengeMode && currentLevel >= 4))
                {
                    // Outside trial mode the end layout covers three cases: chapter 0 from level
                    // 39 (slots 39 and 40), chapter 1 from level 9, and challenge mode from level
                    // 4.
                    pLevelCompleteScreenButtons = new cGlaControllerScene(null, pGlaHudSet.findScene("LevelComplete_Buttons_End"));
                    bLevelCompleteEnd = true;
                }
                else
                {
                    // Every other non-survival level gets the normal button scene and leaves
                    // bLevelCompleteEnd false.
                    pLevelCompleteScreenButtons = new cGlaControllerScene(null, pGlaHudSet.findScene("LevelComplete_Buttons"));
                }
            }
            // The level-complete screen sits at the origin.
            pLevelCompleteScreen.setPosition(new cVec2f(0, 0));
            // The buttons are centred at half the screen width and height, for example (512, 384)
            // on a 1024 by 768 screen.
            pLevelCompleteScreenButtons.setPosition(new cVec2f(
            (GardatraSystem.GetScreenWidth() ) * 0.5f,
            (GardatraSystem.GetScreenHeight()) * 0.5f));

            // The level-exit screen uses the same centring as the level-complete buttons.
            pLevelTransScreen = new cGlaControllerScene(null, pGlaHudSet.findScene("LevelExit"));
            pLevelTransScreen.setPosition(new cVec2f(
            (GardatraSystem.GetScreenWidth() ) * 0.5f,
            (GardatraSystem.GetScreenHeight()) * 0.5f));

            // New controllers over the butYes and butNo scenes get their "name" text from section
            // 7 entries 0 and 1. The controllers themselves are locals and are not kept.
            cGlaControllerScene addWidth = new cGlaControllerScene(null, pGlaHudSet.findScene("butYes"));
            cGlaControllerScene addWidth2 = new cGlaControllerScene(null, pGlaHudSet.findScene("butNo"));
            (addWidth.getElement("name") as cGlaControllerTextBox).setText(dataListPause_Index[0]);
            (addWidth2.getElement("name") as cGlaControllerTextBox).setText(dataListPause_Index[1]);

            // Two colour pairs are built here. pHudColourSwapped is white for both entries, and
            // pHudColourFade is green and light grey (205, 205, 205). The plain pair pHudColour is
            // a class field.
            Color[] pHudColourSwapped = new Color[2];
            pHudColourSwapped[0] = new Color(255, 255, 255, 255);
            pHudColourSwapped[1] = new Color(255, 255, 255, 255);
            Color[] pHudColourFade = new Color[2];
            pHudColourFade[0] = new Color(0, 255, 0, 255);
            pHudColourFade[1] = new Color(205, 205, 205, 255);

            // Exit and retry share the same two captions: resume and yes take entry 0, and exit
            // and no take entry 1.
            pExitScreen.getButton("butResume").setTextBoxText("name", dataListPause_Index[0]);
            pExitScreen.getButton("butExit").setTextBoxText("name", dataListPause_Index[1]);

            pRetryScreen.getButton("yes").setTextBoxText("name", dataListPause_Index[0]);
            pRetryScreen.getButton("no").setTextBoxText("name", dataListPause_Index[1]);

            // Each setupTextBoxes call gets one section's element names, localized strings and
            // scales, plus a font and a colour pair, for the given screen. Help text goes onto the
            // map scene with the chalk font and white colours. Pause, exit and retry use the menu
            // font and pHudColour.
            setupTextBoxes(pMapScene, dataListHelp, dataListIndexStringsHelp, fontChalk, dataListHelp_3rd, pHudColourSwapped);
            setupTextBoxes(pPauseScreen, dataListPause, dataListIndexStringsPause, fontMain, dataListPause_3rd, pHudColour);
            setupTextBoxes(pExitScreen, dataListExit, dataListIndexStringsExit, fontMain, dataListExit_3rd, pHudColour);
            setupTextBoxes(pRetryScreen, dataListRetry, dataListIndexStringsRetry, fontMain, dataListRetry_3rd, pHudColour);
            // After the full exit pass, entries 1 and 2 of the exit section are passed again in a
            // second call with the fade colours.
            List<String> tempListText2 = new List<string>();
            tempListText2.Add(dataListExit[1]);
            tempListText2.Add(dataListExit[2]);
            List<String> tempListIndex2 = new List<string>();
            tempListIndex2.Add(dataListIndexStringsExit[1]);
            tempListIndex2.Add(dataListIndexStringsExit[2]);
            List<float> tempListFloat2 = new List<float>();
            tempListFloat2.Add(dataListExit_3rd[1]);
            tempListFloat2.Add(dataListExit_3rd[2]);
            setupTextBoxes(pExitScreen, tempListText2, tempListIndex2, fontMain, tempListFloat2, pHudColourFade);
            // The same three temporary lists are reused for retry by overwriting positions 0 and 1
            // with retry entries 1 and 2.
            tempListText2[0] = dataListRetry[1];
            tempListText2[1] = dataListRetry[2];
            tempListIndex2[0] = dataListIndexStringsRetry[1];
            tempListIndex2[1] = dataListIndexStringsRetry[2];
            tempListFloat2[0] = dataListRetry_3rd[1];
            tempListFloat2[1] = dataListRetry_3rd[2];
            setupTextBoxes(pRetryScreen, tempListText2, tempListIndex2, fontMain, tempListFloat2, pHudColourFade);

            // The level-complete buttons get the whole level-complete section first, with the menu
            // font.
            setupTextBoxes(pLevelCompleteScreenButtons, dataListLevelComplete, dataListIndexStringsLevelComplete, fontMain, dataListLevelComplete_3rd, pHudColour);
            tempListText2 = new List<string>();
            tempListText2.Add(dataListLevelComplete[0]);
            List<String> tempListIndex = new List<string>();
            tempListIndex.Add(dataListIndexStringsLevelComplete[0]);
            if (bLevelCompleteEnd)
            {
                // Only with the end layout is entry 0 passed again on its own, with the chalk font
                // and white colours. The full scale list is passed with it.
                setupTextBoxes(pLevelCompleteScreenButtons, tempListText2, tempListIndex, fontChalk, dataListLevelComplete_3rd, pHudColourSwapped);
            }

            // Survival screens keep the menu font and pHudColour for the level-complete and yes/no
            // text alike.
            if (bSurvivalMode)
            {
                setupTextBoxes(pLevelCompleteScreen, dataListLevelComplete, dataListIndexStringsLevelComplete, fontMain, dataListLevelComplete_3rd, pHudColour);
                setupTextBoxes(pLevelCompleteScreenButtons, dataListLevelCompleteYN, dataListIndexStringsLevelCompleteYN, fontMain, dataListLevelCompleteYN_2nd, pHudColour);
                // The yes/no section is applied to both the buttons scene and the main
                // level-complete scene.
                setupTextBoxes(pLevelCompleteScreen, dataListLevelCompleteYN, dataListIndexStringsLevelCompleteYN, fontMain, dataListLevelCompleteYN_2nd, pHudColour);
            }
            else
            {
                // On other maps the yes/no text on both scenes uses the chalk font with the white
                // pair.
                setupTextBoxes(pLevelCompleteScreen, dataListLevelComplete, dataListIndexStringsLevelComplete, fontMain, dataListLevelComplete_3rd, pHudColour);
                setupTextBoxes(pLevelCompleteScreenButtons, dataListLevelCompleteYN, dataListIndexStringsLevelCompleteYN, fontChalk, dataListLevelCompleteYN_2nd, pHudColourSwapped);
                setupTextBoxes(pLevelCompleteScreen, dataListLevelCompleteYN, dataListIndexStringsLevelCompleteYN, fontChalk, dataListLevelCompleteYN_2nd, pHudColourSwapped);
            }


            //
            // Load audio resources
            //
            soundAirCannon.Add(cResourceSet.LoadSound("Content/res/audio/air_gun_fire_1.ogg"));
            // Sound variants are appended with Add to list fields, and a sound's position in its
            // list is its variant index. Here air_gun_fire_1 sits at index 0 and air_gun_fire_4 at
            // index 3.
            soundAirCannon.Add(cResourceSet.LoadSound("Content/res/audio/air_gun_fire_2.ogg"));
            soundAirCannon.Add(cResourceSet.LoadSound("Content/res/audio/air_gun_fire_3.ogg"));
            soundAirCannon.Add(cResourceSet.LoadSound("Content/res/audio/air_gun_fire_4.ogg"));

            // Four wood-hit variants for the beanbag, at indices 0 to 3.
            soundBeanbagHit_wood.Add(cResourceSet.LoadSound("Content/res/audio/beanbag_hit_wood_1.ogg"));
            soundBeanbagHit_wood.Add(cResourceSet.LoadSound("Content/res/audio/beanbag_hit_wood_2.ogg"));
            soundBeanbagHit_wood.Add(cResourceSet.LoadSound("Content/res/audio/beanbag_hit_wood_3.ogg"));
            soundBeanbagHit_wood.Add(cResourceSet.LoadSound("Content/res/audio/beanbag_hit_wood_4.ogg"));

            // Key pickup and door unlock are separate one-entry lists.
            soundKeyPickup.Add(cResourceSet.LoadSound("Content/res/audio/key_pickup_1.ogg"));
            soundKeyUnlock.Add(cResourceSet.LoadSound("Content/res/audio/key_unlock_door_1.ogg"));

            soundCheckpoint.Add(cResourceSet.LoadSound("Content/res/audio/get_checkpoint.ogg"));

            // Four sugar-cube pickup variants, loaded in file order.
            soundSugar.Add(cResourceSet.LoadSound("Content/res/audio/sugarcube_pickup_v2_1.ogg"));
            soundSugar.Add(cResourceSet.LoadSound("Content/res/audio/sugarcube_pickup_v2_2.ogg"));
            soundSugar.Add(cResourceSet.LoadSound("Content/res/audio/sugarcube_pickup_v2_3.ogg"));
            soundSugar.Add(cResourceSet.LoadSound("Content/res/audio/sugarcube_pickup_v2_4.ogg"));

            soundPlayerBoost.Add(cResourceSet.LoadSound("Content/res/audio/player_boost_1.ogg"));

            soundPlayerDeath.Add(cResourceSet.LoadSound("Content/res/audio/player_death_v2.ogg"));

            // Sticker pickup has two variants; the HUD sticker sounds are a separate three-entry
            // list further down.
            soundSticker.Add(cResourceSet.LoadSound("Content/res/audio/sticker_pickup_1.ogg"));
            soundSticker.Add(cResourceSet.LoadSound("Content/res/audio/sticker_pickup_2.ogg"));
            
            soundLevelComplete.Add(cResourceSet.LoadSound("Content/res/audio/level_end_confetti_1.ogg"));

            // Three bounce variants, at indices 0 to 2.
            soundBounce.Add(cResourceSet.LoadSound("Content/res/audio/bouncy_surface_1.ogg"));
            soundBounce.Add(cResourceSet.LoadSound("Content/res/audio/bouncy_surface_2.ogg"));
            soundBounce.Add(cResourceSet.LoadSound("Content/res/audio/bouncy_surface_3.ogg"));

            soundWoodExplode.Add(cResourceSet.LoadSound("Content/res/audio/wooden_barrel_exploding_1.ogg"));
            soundWoodExplode.Add(cResourceSet.LoadSound("Content/res/audio/wooden_barrel_exploding_2.ogg"));

            // Lava has three lists: four air-gun shots here, then three drop shots and three drop
            // explosions.
            soundLavaShootAir.Add(cResourceSet.LoadSound("Content/res/audio/lava_air_gun_shoot_1.ogg"));
            soundLavaShootAir.Add(cResourceSet.LoadSound("Content/res/audio/lava_air_gun_shoot_2.ogg"));
            soundLavaShootAir.Add(cResourceSet.LoadSound("Content/res/audio/lava_air_gun_shoot_3.ogg"));
            soundLavaShootAir.Add(cResourceSet.LoadSound("Content/res/audio/lava_air_gun_shoot_4.ogg"));

            soundLavaShoot.Add(cResourceSet.LoadSound("Content/res/audio/lava_drop_shoot_1.ogg"));
            soundLavaShoot.Add(cResourceSet.LoadSound("Content/res/audio/lava_drop_shoot_2.ogg"));
            soundLavaShoot.Add(cResourceSet.LoadSound("Content/res/audio/lava_drop_shoot_3.ogg"));
            
            soundLavaExplode.Add(cResourceSet.LoadSound("Content/res/audio/lava_drop_explode_1.ogg"));
            soundLavaExplode.Add(cResourceSet.LoadSound("Content/res/audio/lava_drop_explode_2.ogg"));
            soundLavaExplode.Add(cResourceSet.LoadSound("Content/res/audio/lava_drop_explode_3.ogg"));
            
            // cloud rain
            soundRainSpit.Add(cResourceSet.LoadSound("Content/res/audio/cloud_spitting_v2_1.ogg"));
            // Cloud spitting has three variants in total; the first was added on the line above.
            soundRainSpit.Add(cResourceSet.LoadSound("Content/res/audio/cloud_spitting_v2_2.ogg"));
            soundRainSpit.Add(cResourceSet.LoadSound("Content/res/audio/cloud_spitting_v2_3.ogg"));

            // The short and long rope creaks are kept in separate lists, with three and two
            // entries.
            soundRope.Add(cResourceSet.LoadSound("Content/res/audio/rope_creak_short_1.ogg"));
            soundRope.Add(cResourceSet.LoadSound("Content/res/audio/rope_creak_short_2.ogg"));
            soundRope.Add(cResourceSet.LoadSound("Content/res/audio/rope_creak_short_3.ogg"));

            soundRopeLong.Add(cResourceSet.LoadSound("Content/res/audio/rope_creak_long_1.ogg"));
            soundRopeLong.Add(cResourceSet.LoadSound("Content/res/audio/rope_creak_long_2.ogg"));
            // dino
            soundDinoClose.Add(cResourceSet.LoadSound("Content/res/audio/dinosaurus_mouth_close.ogg"));
            // Dinosaur mouth close and open are one-entry lists, each loaded from its own file.
            soundDinoOpen.Add(cResourceSet.LoadSound("Content/res/audio/dinosaurus_mouth_open.ogg"));
            // player hit
            soundPlayerHit.Add(cResourceSet.LoadSound("Content/res/audio/player_hit_surface_v1_1.ogg"));
            // Player surface hits have four variants; the first was added on the line above.
            soundPlayerHit.Add(cResourceSet.LoadSound("Content/res/audio/player_hit_surface_v1_2.ogg"));
            soundPlayerHit.Add(cResourceSet.LoadSound("Content/res/audio/player_hit_surface_v1_3.ogg"));
            soundPlayerHit.Add(cResourceSet.LoadSound("Content/res/audio/player_hit_surface_v1_4.ogg"));

            // Rock and water-cloud explosions each have two variants.
            soundRockExplode.Add(cResourceSet.LoadSound("Content/res/audio/rock_explode_1.ogg"));
            soundRockExplode.Add(cResourceSet.LoadSound("Content/res/audio/rock_explode_2.ogg"));

            soundWaterCloudExplode.Add(cResourceSet.LoadSound("Content/res/audio/water_cloud_explode_1.ogg"));
            soundWaterCloudExplode.Add(cResourceSet.LoadSound("Content/res/audio/water_cloud_explode_2.ogg"));

            // The start sound is a one-entry list.
            soundPlayerStart.Add(cResourceSet.LoadSound("Content/res/audio/rainbow_start.ogg"));

            // Four spinning-metal variants, followed by two grinding-metal variants in their own
            // list.
            soundMetalSpin.Add(cResourceSet.LoadSound("Content/res/audio/spinning_metal_1.ogg"));
            soundMetalSpin.Add(cResourceSet.LoadSound("Content/res/audio/spinning_metal_2.ogg"));
            soundMetalSpin.Add(cResourceSet.LoadSound("Content/res/audio/spinning_metal_3.ogg"));
            soundMetalSpin.Add(cResourceSet.LoadSound("Content/res/audio/spinning_metal_4.ogg"));
            
            soundMetalGrind.Add(cResourceSet.LoadSound("Content/res/audio/grinding_metal_1.ogg"));
            soundMetalGrind.Add(cResourceSet.LoadSound("Content/res/audio/grinding_metal_2.ogg"));
            
            // soundWoodWood, soundWoodMetal and soundWoodCard load the files named in each call,
            // in the order given.
            soundWoodWood.Add(cResourceSet.LoadSound("Content/res/audio/wood_hit_wood_1.ogg"));
            soundWoodWood.Add(cResourceSet.LoadSound("Content/res/audio/wood_hit_wood_2.ogg"));
            soundWoodWood.Add(cResourceSet.LoadSound("Content/res/audio/wood_hit_wood_3.ogg"));

            soundWoodMetal.Add(cResourceSet.LoadSound("Content/res/audio/metal_hit_metal_heavy_1.ogg"));
            soundWoodMetal.Add(cResourceSet.LoadSound("Content/res/audio/metal_hit_metal_heavy_2.ogg"));

            soundWoodCard.Add(cResourceSet.LoadSound("Content/res/audio/large_bean_bag_1.ogg"));

            // The two key sounds and the die sound go into three separate one-entry lists.
            soundKeyArcade.Add(cResourceSet.LoadSound("Content/res/audio/arcade_shooting_get_key.ogg"));
            soundKeySpace.Add(cResourceSet.LoadSound("Content/res/audio/space_invander_get_key_1.ogg"));
            soundSpaceDie.Add(cResourceSet.LoadSound("Content/res/audio/space_invander_die_1.ogg"));

            soundLargeRainDrop.Add(cResourceSet.LoadSound("Content/res/audio/large_rain_drop_1.ogg"));
            
            // Two water-cloud splash variants; the large rain drop above is a single entry.
            soundWaterCloud.Add(cResourceSet.LoadSound("Content/res/audio/water_cloud_splash_1.ogg"));
            soundWaterCloud.Add(cResourceSet.LoadSound("Content/res/audio/water_cloud_splash_2.ogg"));

            // Three shark-bite variants, followed by three HUD sticker variants.
            soundSharkBite.Add(cResourceSet.LoadSound("Content/res/audio/small_shark_bite_1.ogg"));
            soundSharkBite.Add(cResourceSet.LoadSound("Content/res/audio/small_shark_bite_2.ogg"));
            soundSharkBite.Add(cResourceSet.LoadSound("Content/res/audio/small_shark_bite_3.ogg"));

            soundStickerHud.Add(cResourceSet.LoadSound("Content/res/audio/sticker_v1_1.ogg"));
            soundStickerHud.Add(cResourceSet.LoadSound("Content/res/audio/sticker_v1_2.ogg"));
            soundStickerHud.Add(cResourceSet.LoadSound("Content/res/audio/sticker_v1_3.ogg"));


            // The dynamite list mixes three different sounds: index 0 is the explosion, 1 the fuse
            // loop and 2 the fuse start. The order of these Add calls fixes which sound each index
            // plays.
            soundDynamite.Add(cResourceSet.LoadSound("Content/res/audio/dynamite_explose.ogg"));
            soundDynamite.Add(cResourceSet.LoadSound("Content/res/audio/dynamite_fuse_loop.ogg"));
            soundDynamite.Add(cResourceSet.LoadSound("Content/res/audio/dynamite_fuse_start.ogg"));

            //
            // List out the sound loops we need to using named instances
            //
            soundLavaLoop = cResourceSet.LoadSound("Content/res/audio/amb_lava_v2.ogg");
            // Looping sounds are stored one per field rather than in lists; the lava loop was
            // loaded into its field on the line above.
            soundSawLoop = cResourceSet.LoadSound("Content/res/audio/circular_saw.ogg");
            soundRainLoop = cResourceSet.LoadSound("Content/res/audio/amb_light_rain.ogg");
            soundEngineLoop = cResourceSet.LoadSound("Content/res/audio/boat_engine_v2.ogg");
            soundWindLoop = cResourceSet.LoadSound("Content/res/audio/strong_wind.ogg");
            soundFanLoop = cResourceSet.LoadSound("Content/res/audio/large_fan.ogg");
            soundLargeEngineLoop = cResourceSet.LoadSound("Content/res/audio/large_mechanical_engine_short.ogg");
            // Drill, the two mechanical-air loops and fire cloud follow the same
            // one-field-per-loop pattern.
            soundDrillLoop = cResourceSet.LoadSound("Content/res/audio/large_metal_drills_v2.ogg");
            soundWindUpLoop = cResourceSet.LoadSound("Content/res/audio/slow_mechanical_air_v2.ogg");
            soundWindDynamicLoop = cResourceSet.LoadSound("Content/res/audio/fast_mechanical_air_v2.ogg");
            soundFireCloudLoop = cResourceSet.LoadSound("Content/res/audio/cloud_fire_angry.ogg");
            // The rolling barrel and oil drum each have their own loop field.
            soundBarrelLoop = cResourceSet.LoadSound("Content/res/audio/wooden_barrel_rolling.ogg");
            soundOilLoop = cResourceSet.LoadSound("Content/res/audio/metal_oil_drum_rolling_heavier.ogg");
            soundPlatformLoop = cResourceSet.LoadSound("Content/res/audio/mechanical_platform.ogg");
            soundWheelLoop = cResourceSet.LoadSound("Content/res/audio/metal_engine.ogg");
            soundRockMoveLoop = cResourceSet.LoadSound("Content/res/audio/large_moving_rock.ogg");

            // The world-rotation sound is a single field, not a loop list.
            soundRotate = cResourceSet.LoadSound("Content/res/audio/rotate_world_v3.ogg");

            // Particle sprite lists take LoadSprite results in order. The updraft list holds the
            // draft image at index 0 and the arrow at index 1.
            particleIndiciesUpdraft.Add(cResourceSet.LoadSprite("Content/res/fx/UpDraft_2.png"));
            particleIndiciesUpdraft.Add(cResourceSet.LoadSprite("Content/res/fx/UpDraft_Arrow.png"));

            // The trail list starts with the cup image at index 0, then three page frames, 000 to
            // 002, at indices 1 to 3.
            particleIndiciesTrail.Add(cResourceSet.LoadSprite("Content/res/fx/TeaCup_1.png"));
            particleIndiciesTrail.Add(cResourceSet.LoadSprite("Content/res/fx/page_000_frame_000.png"));
            particleIndiciesTrail.Add(cResourceSet.LoadSprite("Content/res/fx/page_000_frame_001.png"));
            particleIndiciesTrail.Add(cResourceSet.LoadSprite("Content/res/fx/page_000_frame_002.png"));

            // Two fire sprites, then the death and hit sprites in their own list.
            particleIndiciesFire.Add(cResourceSet.LoadSprite("Content/res/fx/Fire.png"));
            particleIndiciesFire.Add(cResourceSet.LoadSprite("Content/res/fx/Fire_1.png"));

            particleIndiciesDeath.Add(cResourceSet.LoadSprite("Content/res/fx/Storm_death.png"));
            particleIndiciesDeath.Add(cResourceSet.LoadSprite("Content/res/fx/Storm_Hit.png"));

            // Radar and sugar particles are one-image lists.
            particleIndiciesRadar.Add(cResourceSet.LoadSprite("Content/res/fx/Radar.png"));
            particleIndiciesSuger.Add(cResourceSet.LoadSprite("Content/res/fx/Suger_particle.png"));

            particleIndiciesConfetti.Add(cResourceSet.LoadSprite("Content/res/fx/Con_1.png"));
            particleIndiciesConfetti.Add(cResourceSet.LoadSprite("Content/res/fx/Con_2.png"));
            particleIndiciesConfetti.Add(cResourceSet.LoadSprite("Content/res/fx/Con_3.png"));
            particleIndiciesConfetti.Add(cResourceSet.LoadSprite("Content/res/fx/Con_4.png"));

            // Flash.png is added to the confetti list as its fifth entry, index 4, after the four
            // confetti pieces.
            particleIndiciesConfetti.Add(cResourceSet.LoadSprite("Content/res/fx/Flash.png"));

            // The death confetti list holds four BCon images, separate from the level confetti.
            particleIndiciesDeathConfetti.Add(cResourceSet.LoadSprite("Content/res/fx/BCon_1.png"));
            particleIndiciesDeathConfetti.Add(cResourceSet.LoadSprite("Content/res/fx/BCon_2.png"));
            particleIndiciesDeathConfetti.Add(cResourceSet.LoadSprite("Content/res/fx/BCon_3.png"));
            particleIndiciesDeathConfetti.Add(cResourceSet.LoadSprite("Content/res/fx/BCon_4.png"));

            particleIndiciesShootingStar.Add(cResourceSet.LoadSprite("Content/res/fx/Star_Shooting.png"));

            particleIndiciesRespawn.Add(cResourceSet.LoadSprite("Content/res/fx/Respawn.png"));

            // Eight leaf images, Leaf_1 to Leaf_8, at indices 0 to 7.
            particleIndiciesLeafs.Add(cResourceSet.LoadSprite("Content/res/fx/Leaf_1.png"));
            particleIndiciesLeafs.Add(cResourceSet.LoadSprite("Content/res/fx/Leaf_2.png"));
            particleIndiciesLeafs.Add(cResourceSet.LoadSprite("Content/res/fx/Leaf_3.png"));
            particleIndiciesLeafs.Add(cResourceSet.LoadSprite("Content/res/fx/Leaf_4.png"));
            particleIndiciesLeafs.Add(cResourceSet.LoadSprite("Content/res/fx/Leaf_5.png"));
            particleIndiciesLeafs.Add(cResourceSet.LoadSprite("Content/res/fx/Leaf_6.png"));
            particleIndiciesLeafs.Add(cResourceSet.LoadSprite("Content/res/fx/Leaf_7.png"));
            particleIndiciesLeafs.Add(cResourceSet.LoadSprite("Content/res/fx/Leaf_8.png"));

            // Five barrel pieces, Bar_1 to Bar_5, at indices 0 to 4.
            particleIndiciesBarrel.Add(cResourceSet.LoadSprite("Content/res/fx/Bar_1.png"));
            particleIndiciesBarrel.Add(cResourceSet.LoadSprite("Content/res/fx/Bar_2.png"));
            particleIndiciesBarrel.Add(cResourceSet.LoadSprite("Content/res/fx/Bar_3.png"));
            particleIndiciesBarrel.Add(cResourceSet.LoadSprite("Content/res/fx/Bar_4.png"));
            particleIndiciesBarrel.Add(cResourceSet.LoadSprite("Content/res/fx/Bar_5.png"));

            particleIndiciesRainDrop.Add(cResourceSet.LoadSprite("Content/res/fx/RainDrop_Part.png"));

            particleIndiciesDust.Add(cResourceSet.LoadSprite("Content/res/fx/Dust.png"));

            // Four rope pieces, followed by four bean pieces in their own list.
            particleIndiciesRope.Add(cResourceSet.LoadSprite("Content/res/fx/Rope_1.png"));
            particleIndiciesRope.Add(cResourceSet.LoadSprite("Content/res/fx/Rope_2.png"));
            particleIndiciesRope.Add(cResourceSet.LoadSprite("Content/res/fx/Rope_3.png"));
            particleIndiciesRope.Add(cResourceSet.LoadSprite("Content/res/fx/Rope_4.png"));

            particleIndiciesBeanBag.Add(cResourceSet.LoadSprite("Content/res/fx/Bean_1.png"));
            particleIndiciesBeanBag.Add(cResourceSet.LoadSprite("Content/res/fx/Bean_2.png"));
            particleIndiciesBeanBag.Add(cResourceSet.LoadSprite("Content/res/fx/Bean_3.png"));
            particleIndiciesBeanBag.Add(cResourceSet.LoadSprite("Content/res/fx/Bean_4.png"));

            particleIndiciesSpark.Add(cResourceSet.LoadSprite("Content/res/fx/Spark_1.png"));

            // The lava list is spelled particleInciciesLava and holds one image.
            particleInciciesLava.Add(cResourceSet.LoadSprite("Content/res/fx/Lava_1.png"));


            // Four coloured images from the SpaceInvaders folder, in the order green, blue, red,
            // purple.
            particleIndiciesSpace.Add(cResourceSet.LoadSprite("Content/res/fx/SpaceInvaders/Green.png"));
            particleIndiciesSpace.Add(cResourceSet.LoadSprite("Content/res/fx/SpaceInvaders/Blue.png"));
            particleIndiciesSpace.Add(cResourceSet.LoadSprite("Content/res/fx/SpaceInvaders/Red.png"));
            particleIndiciesSpace.Add(cResourceSet.LoadSprite("Content/res/fx/SpaceInvaders/Purple.png"));

            particleIndiciesRain.Add(cResourceSet.LoadSprite("Content/res/fx/level2/Rain.png"));

            // The flash and the four water-cloud parts come from the WaterCloud folder into
            // separate lists.
            particleIndiciesFlash.Add(cResourceSet.LoadSprite("Content/res/fx/WaterCloud/Flash_1.png"));

            particleIndiciesWaterCloud.Add(cResourceSet.LoadSprite("Content/res/fx/WaterCloud/Part_1.png"));
            particleIndiciesWaterCloud.Add(cResourceSet.LoadSprite("Content/res/fx/WaterCloud/Part_2.png"));
            particleIndiciesWaterCloud.Add(cResourceSet.LoadSprite("Content/res/fx/WaterCloud/Part_3.png"));
            particleIndiciesWaterCloud.Add(cResourceSet.LoadSprite("Content/res/fx/WaterCloud/Part_4.png"));

            // Heart and sticker particles reuse images from the frontend 1024_768 folder rather
            // than fx. The sticker list holds sticker, cube and star at indices 0 to 2.
            particleIndiciesHeart.Add(cResourceSet.LoadSprite("Content/res/frontend/1024_768/LoveHeart.png"));

            particleIndiciesSticker.Add(cResourceSet.LoadSprite("Content/res/frontend/1024_768/LevelSelect/Small_Icons/Sticker.png"));
            particleIndiciesSticker.Add(cResourceSet.LoadSprite("Content/res/frontend/1024_768/LevelSelect/Small_Icons/Cube.png"));
            particleIndiciesSticker.Add(cResourceSet.LoadSprite("Content/res/frontend/1024_768/LevelSelect/Small_Icons/Star.png"));

            // Four rock pieces, then four saw pieces in the metal list.
            particleIndiciesRock.Add(cResourceSet.LoadSprite("Content/res/fx/Rocks/Rock_1.png"));
            particleIndiciesRock.Add(cResourceSet.LoadSprite("Content/res/fx/Rocks/Rock_2.png"));
            particleIndiciesRock.Add(cResourceSet.LoadSprite("Content/res/fx/Rocks/Rock_3.png"));
            particleIndiciesRock.Add(cResourceSet.LoadSprite("Content/res/fx/Rocks/Rock_4.png"));

            particleIndiciesMetal.Add(cResourceSet.LoadSprite("Content/res/fx/Saw/Saw_1.png"));
            particleIndiciesMetal.Add(cResourceSet.LoadSprite("Content/res/fx/Saw/Saw_2.png"));
            particleIndiciesMetal.Add(cResourceSet.LoadSprite("Content/res/fx/Saw/Saw_3.png"));
            particleIndiciesMetal.Add(cResourceSet.LoadSprite("Content/res/fx/Saw/Saw_4.png"));

            // The dynamite list holds spark, flame, explosion and pulse at indices 0 to 3.
            particleIndiciesDynamiteSpark.Add(cResourceSet.LoadSprite("Content/res/fx/dynamiteSpark.png"));
            particleIndiciesDynamiteSpark.Add(cResourceSet.LoadSprite("Content/res/fx/dynamiteFlame.png"));
            particleIndiciesDynamiteSpark.Add(cResourceSet.LoadSprite("Content/res/fx/explosion.png"));
            particleIndiciesDynamiteSpark.Add(cResourceSet.LoadSprite("Content/res/fx/pulse.png"));

            // Closes the "Game" set opened before the map load. Everything loaded since then,
            // sounds and particle sprites included, belongs to it.
            cResourceSet.EndLoading();
        }
    }
}
