using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;

namespace Gardatra
{
    // <summary>
    // cMainGame - the game itself: holds the save data and the shared fonts, and runs one screen at a time,
    // splash -> front end -> comic -> levels -> front end. A screen asks for the next one; the switch
    // happens at the start of the next update, so no screen is unloaded while it runs.
    // </summary>
    class cMainGame : Game
    {
        private static cMainGame pMainGame;

        public static cMainGame get() { return pMainGame; }

        private const string SAVE_FILE = "gardatra.sav";

        private cGameData data = new cGameData();
        private cSplash pSplash;
        private cFrontEnd pFrontEnd;
        private cComic pComic;
        private cGame pGame;
        private Action pNextScreen;

        public cFont pMenuFont;
        public cFont pChalkFont;
        public cFont pFuturaStdCondensed16;
        public cSound pButtonUp;
        public List<string> xblText = new List<string>();
        public List<string> leaderboardText = new List<string>();
        public List<float> leaderboardScale = new List<float>();
        public bool bDrawnLoading;

        public cMainGame()
        {
            pMainGame = this;
            Content.RootDirectory = "Content";
            IsMouseVisible = true;
            GardatraSystem.Init();
        }

        public cGameData getData() { return data; }

        public bool isTrial() { return Guide.IsTrialMode; }

        public bool wantXBL() { return Gamer.SignedInGamers[PlayerIndex.One] != null; }

        public cFont getFont() { return pFuturaStdCondensed16; }

        public void SaveState() { data.save(SAVE_FILE); }

        // achievements are kept in the save data; the gamer services that show them take none here, as nobody signs in
        public void sendAchievements() { }

        public void GameUpdateExceptionHappened()
        {
            Exit();
        }

        // while a level loads, the screen is cleared once, so the last screen doesn't stay frozen
        public void loadCallback(int currentFile, int filesToLoad)
        {
            if (bDrawnLoading)
                return;
            GraphicsDevice.Clear(Color.Black);
            GraphicsDevice.Present();
            bDrawnLoading = true;
        }

        public void playMusic(int track)
        {
            GardatraAudio.PlayMusic(GardatraAudio.LoadMusic("Content/res/audio/music_" + track + ".ogg"));
        }

        protected override void LoadContent()
        {
            data.load(SAVE_FILE);
            pSplash = new cSplash(0);
            pSplash.loadResources();
        }

        #region SCREENS

        private void unloadScreens()
        {
            if (pSplash != null) pSplash.unLoadResources();
            if (pFrontEnd != null) pFrontEnd.unLoadResources();
            if (pComic != null) pComic.unLoadResources();
            if (pGame != null) pGame.unload();
            pSplash = null;
            pFrontEnd = null;
            pComic = null;
            pGame = null;
        }

        public void splashEnd() { startFrontend(0); }

        public void startFrontend(int state)
        {
            pNextScreen = () =>
            {
                pFrontEnd = new cFrontEnd(state);
                pFrontEnd.loadResources();
                pFrontEnd.initialise();
            };
        }

        public void startComic(int level)
        {
            pNextScreen = () =>
            {
                pComic = new cComic(level);
                pComic.loadResources();
                pComic.initialise();
            };
        }

        public void startGame(int level)
        {
            pNextScreen = () =>
            {
                pGame = new cGame(level);
                pGame.loadResources();
                pGame.initPlay();
            };
        }

        public void startNextLevel(int level) { startGame(level); }

        #endregion

        protected override void Update(GameTime gameTime)
        {
            if (pNextScreen != null)
            {
                Action next = pNextScreen;
                pNextScreen = null;
                unloadScreens();
                next();
            }

            GardatraSystem.PreGameUpdate();
            if (pSplash != null) pSplash.update();
            else if (pFrontEnd != null) pFrontEnd.update();
            else if (pComic != null) pComic.update();
            else if (pGame != null) pGame.update();
            GardatraSystem.PostGameUpdate();

            base.Update(gameTime);
        }

        protected override void Draw(GameTime gameTime)
        {
            GraphicsDevice.Clear(Color.Black);
            if (pSplash != null) pSplash.draw();
            else if (pFrontEnd != null) pFrontEnd.draw();
            else if (pComic != null) pComic.draw();
            else if (pGame != null) pGame.draw();

            base.Draw(gameTime);
        }
    }
}
