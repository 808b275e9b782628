/*
 * Shows a level's loading image fading in from black while the LevelMode beneath it is set up. The
 * constructor swaps the level content manager for a fresh one, then loads the loading image and
 * shared GUI assets. Once the fade is over, Update counts frames, and on the third frame briefly
 * pops itself to run InitLevel on the LevelMode below. Render draws only after an Update, and pops
 * this mode once more than three post-fade updates have passed.
 */
#region Using Statements
using System;
using EasyStorage;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Nemesis3D;
using Common;
#endregion

namespace EuphoriaGame.Modes
{
    class LoadingMode : Mode
    {
        Texture2D myLoadingScreen;
        bool myHasUpdatedFlag;
        float myElapsedTime;
        float myFadeInTime = 0.5f;
        Color myFadeInColor = Color.White;
        LevelWrapper myLevel;
        int myUpdate;

        bool myIsSpeedRunFlag;
        bool myIsSingleRun;

        /// <summary>
        /// Update expects a LevelMode directly beneath this mode on the stack, as CampaignMode
        /// arranges.
        /// </summary>
        public LoadingMode(LevelWrapper aLevel, bool aIsSpeedRunFlag, bool aIsSingleRun)
        {
            myLevel = aLevel;
            // Unloading and disposing the old manager drops the previous level's assets before the
            // new level's assets are loaded into a fresh manager rooted at "Content".
            Root.Instance.myLevelContentManager.Unload();
            Root.Instance.myLevelContentManager.Dispose();

            System.GC.Collect();
            Root.Instance.myLevelContentManager = new Microsoft.Xna.Framework.Content.ContentManager(Root.Instance.myServices);
            Root.Instance.myLevelContentManager.RootDirectory = "Content";

            // Loaded through the new level manager, so the image is released at the next level
            // switch.
            myLoadingScreen = Root.Instance.myLevelContentManager.Load<Texture2D>(aLevel.myLoadingImage);
            Common.Root.Instance.AddGuiTexture(myLoadingScreen);
            
            myIsSpeedRunFlag = aIsSpeedRunFlag;
            myIsSingleRun = aIsSingleRun;
            Root.Instance.mySongHandler.SetSong(aLevel.mySoundTrack);

            LoadGUIData();
        }

        /// <summary>
        /// Several results are discarded: these loads only fill the content managers' caches, so
        /// later loads of the same names return the cached assets without a disk read.
        /// </summary>
        public void LoadGUIData()
        {
            Common.Root.Instance.AddGuiTexture(Core.Instance.myContent.Load<Texture2D>("gfx\\gui\\MessageScreen\\OldGeneralTop"));
            Common.Root.Instance.AddGuiTexture(Core.Instance.myContent.Load<Texture2D>("gfx\\gui\\MessageScreen\\Top"));
            Common.Root.Instance.AddGuiTexture(Core.Instance.myContent.Load<Texture2D>("gfx\\gui\\MessageScreen\\Middle"));
            Common.Root.Instance.AddGuiTexture(Core.Instance.myContent.Load<Texture2D>("gfx\\gui\\MessageScreen\\Bottom"));
            Core.Instance.myContent.Load<SpriteFont>("GFX\\fonts\\MessageBoxFont");
            Core.Instance.myContent.Load<SpriteFont>("GFX\\fonts\\ProfilerFont");
            Common.Root.Instance.AddGuiTexture(Core.Instance.myContent.Load<Texture2D>("gfx\\gui\\ui\\Hints\\Icon_E"));
            Core.Instance.myContent.Load<SpriteFont>("GFX\\fonts\\TimeFont");

            Root.Instance.myContentManager.Load<Texture3D>("GFX\\ColorGradings\\DeathModeFilter");
            Root.Instance.myContentManager.Load<Texture3D>("GFX\\ColorGradings\\MessageBoxModeFilter");
            Root.Instance.myContentManager.Load<Texture3D>("GFX\\ColorGradings\\TimeScaleMode");

            Common.Root.Instance.AddGuiTexture(Core.Instance.myContent.Load<Texture2D>("gfx\\Gui\\ui\\Timer\\TimerBlock2"));
            Common.Root.Instance.AddGuiTexture(Core.Instance.myContent.Load<Texture2D>("gfx\\Gui\\ui\\Timer\\TimerBlock2_front"));
            Common.Root.Instance.AddGuiTexture(Core.Instance.myContent.Load<Texture2D>("gfx\\Gui\\ui\\PauseScreen\\ExitToMain"));
            Common.Root.Instance.AddGuiTexture(Core.Instance.myContent.Load<Texture2D>("gfx\\gui\\MessageScreen\\JournalTop"));
            Core.Instance.myContent.Load<SpriteFont>("GFX\\fonts\\LevelEnd");
            Core.Instance.myContent.Load<SpriteFont>("GFX\\fonts\\HeadlineFont");
            Core.Instance.myContent.Load<SpriteFont>("GFX\\fonts\\FinishedTimeFont");
            Root.Instance.myContentManager.Load<SpriteFont>("GFX\\fonts\\TimeFont");
            Common.Root.Instance.AddGuiTexture(Core.Instance.myContent.Load<Texture2D>("Gfx\\Gui\\Ui\\TimeBar\\TimeBarGlass"));
            Common.Root.Instance.AddGuiTexture(Core.Instance.myContent.Load<Texture2D>("Gfx\\Gui\\Ui\\TimeBar\\TimeBarGlassFail"));
            Common.Root.Instance.AddGuiTexture(Core.Instance.myContent.Load<Texture2D>("Gfx\\Gui\\Ui\\TimeBar\\TimeLineBarBase"));
        }

        public void Update(GameTime gameTime)
        {
            Core.Instance.myLogicRenderer.myDebugRenderer.CalculateResolutionScaleFrontEnd();
            myElapsedTime += (float)gameTime.ElapsedGameTime.TotalMilliseconds / 1000.0f;

            // Blend goes from black to white over myFadeInTime; at 0.25 s the factor is 0.5, and
            // it stays at 1 after 0.5 s.
            myFadeInColor = Color.Lerp(Color.Black, Color.White, Math.Min(1.0f, myElapsedTime/myFadeInTime));

            if (myElapsedTime > myFadeInTime)
            {
                // InitLevel runs on the third post-fade Update, so at least one fully faded frame
                // is drawn before the blocking level setup.
                if (myUpdate == 2)
                {
                    // Pops itself to reach the LevelMode below, then pushes itself back; if the
                    // entry below is not a LevelMode, the cast gives null and the call throws.
                    Mode mode = Root.Instance.myModeStack.Pop();
                    (Root.Instance.myModeStack.Peek() as LevelMode).InitLevel(Root.Instance.myLevelContentManager, myLevel, myIsSpeedRunFlag, myIsSingleRun);
                    Root.Instance.myModeStack.Push(mode);
                }
                myUpdate++;
            }
            myHasUpdatedFlag = true;
        }

        public void ModeFinished()
        {
            Root.Instance.myModeStack.Pop();
        }

        public void Render (GameTime gameTime)
        {
            Core.Instance.myLogicRenderer.myDebugRenderer.CalculateResolutionScaleFrontEnd();
            float elapsedTime = (float)gameTime.ElapsedGameTime.TotalMilliseconds / 1000.0f;

            // Skips drawing when no Update ran since the last Render, so frame counting and
            // drawing stay paired.
            if (myHasUpdatedFlag == false)
                return;

            Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(Vector2.Zero, new Vector2((float)myLoadingScreen.Width, (float)(myLoadingScreen.Height + 2)), myLoadingScreen, myFadeInColor);
            Core.Instance.myLogicRenderer.RenderFrame(null, null, elapsedTime, RenderingType.MENU, CullingType.PORTALS);
            Core.Instance.myLogicRenderer.myDebugRenderer.CalculateResolutionScale();
            // After InitLevel leaves myUpdate at 3, one more Update must run (making it 4) before
            // this pop, so one more frame is drawn after the level is ready.
            if (myElapsedTime > myFadeInTime && myUpdate > 3)
            {
                Root.Instance.myModeStack.Pop();
            }

            myHasUpdatedFlag = false;
        }
    }
}
