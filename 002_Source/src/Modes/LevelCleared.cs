/*
 * Shows the level-cleared screen as a mode on the root mode stack: the constructor loads textures
 * and a font and formats the finished level time, and Update draws the backdrop, stars, stats and
 * two buttons. Update acts on replay or continue input, from a key request or a select press over
 * a button rectangle, by shutting down level rendering and sound and popping two modes. Replay
 * then asks the mode left on top, a CampaignMode or, for a single run, a SelectLevelMode, to
 * replay the level; continue resets that SelectLevelMode only for a single run. A flag set in
 * Update and cleared in Render limits drawing and input handling to once per rendered frame.
 */
using System;
using Common;
using EuphoriaGame.Input;
using EuphoriaGame.Player;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Nemesis3D;

namespace EuphoriaGame.Modes
{
    internal class LevelCleared : Mode
    {
        /// <summary>
        /// Supplies myTimeScore for the star checks, the clone count, and the input whose sound is
        /// stopped on leaving.
        /// </summary>
        public InGamePlayer myCurrentPlayer;
        /// <summary>
        /// Holds the level name and the three star limits that myTimeScore is compared against.
        /// </summary>
        private LevelEndScreenData myLevelEndData;

        /// <summary>
        /// When true, the mode left on top after the two pops is cast to SelectLevelMode, otherwise
        /// to CampaignMode.
        /// </summary>
        private bool myIsSingleRunFlag;
        private Texture2D myBackground;
        private Texture2D myMiddleBackground;
        private Texture2D myContinueButton;
        private Texture2D myReplayButton;
        private Texture2D myFullStar;
        private Texture2D myEmptyStar;
        private Texture2D myHeadline;
        private SpriteFont myFont;

        /// <summary>
        /// Built once in the constructor as minutes:seconds:hundredths from the global current
        /// time.
        /// </summary>
        private string myTimeString;
        private int myCloneCount;

        /// <summary>
        /// Set by Update and cleared by Render, so repeated Updates between two Renders skip
        /// drawing and input handling.
        /// </summary>
        private bool myHasUpdatedFlag;

        public LevelCleared(InGamePlayer aPlayer, LevelEndScreenData someLevelEndData, bool aIsSingleRun)
        {
            myCurrentPlayer = aPlayer;
            myLevelEndData = someLevelEndData;
            myIsSingleRunFlag = aIsSingleRun;

            myFullStar = Core.Instance.myContent.Load<Texture2D>("GFX//Gui//LevelEnd//big_star_full");
            myEmptyStar = Core.Instance.myContent.Load<Texture2D>("GFX//Gui//LevelEnd//big_star");

            myBackground = Core.Instance.myContent.Load<Texture2D>("GFX//Gui//LevelEnd//level_cleared_shadow_bg");
            myMiddleBackground = Core.Instance.myContent.Load<Texture2D>("GFX//Gui//LevelEnd//level_cleared_bg");
            myContinueButton = Core.Instance.myContent.Load<Texture2D>("GFX//Gui//LevelEnd//continue_button");
            myReplayButton = Core.Instance.myContent.Load<Texture2D>("GFX//Gui//LevelEnd//replay_button");
            myHeadline = Core.Instance.myContent.Load<Texture2D>("GFX//Gui//LevelEnd//level_cleared");
            myFont = Core.Instance.myContent.Load<SpriteFont>("GFX//Fonts//OptionsFont");

            // Read once here, so later changes to the player's avatar count are not shown.
            myCloneCount = aPlayer.myMaxCurrentAvatar;

            // The third field is hundredths of a second; e.g. a time of 125.5 gives min 2, secs 5
            // and 12550 % 100 = 50, so "02:05:50", and "{0:00}" pads to at least two digits.
            int min = (int)(Common.Root.Instance.myCurrentTime / 60);
            int secs = (int)(Common.Root.Instance.myCurrentTime % 60);
            int mili = (int)((Common.Root.Instance.myCurrentTime * 100) % 100);

            myTimeString = string.Format("{0:00}:{1:00}:{2:00}",min, secs, mili);
        }

        /// <summary>
        /// Pops only the top mode, unlike the two pops done when a button is chosen in Update.
        /// </summary>
        public void ModeFinished()
        {
            Root.Instance.myModeStack.Pop();
        }

        /// <summary>
        /// The buttons are drawn at the same fixed positions that IsOverReplayButton and
        /// IsOverContinueButton test, so these coordinates must change together.
        /// </summary>
        public void RenderBackDrop()
        {
            Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(new Vector2(0, 0), new Vector2(myBackground.Width, myBackground.Height), myBackground, Color.White);
            Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(new Vector2(960 - myMiddleBackground.Width / 2, 0), new Vector2(myMiddleBackground.Width, myMiddleBackground.Height), myMiddleBackground, Color.White);
            Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(new Vector2(960 - myHeadline.Width / 2, 140), new Vector2(myHeadline.Width, myHeadline.Height), myHeadline, Color.White);
            Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(new Vector2(590, 938), new Vector2(myReplayButton.Width, myReplayButton.Height), myReplayButton, Color.White);
            Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(new Vector2(1093, 938), new Vector2(myContinueButton.Width, myContinueButton.Height), myContinueButton, Color.White);

            // The whole measured width is subtracted, so the level name ends at x = 960 rather
            // than being centred on it.
            Core.Instance.myLogicRenderer.myDebugRenderer.DrawTextScale(new Vector2(960 - myFont.MeasureString(myLevelEndData.myLevelName).X, 414), myLevelEndData.myLevelName, myFont, Color.White);
            Core.Instance.myLogicRenderer.myDebugRenderer.DrawTextScale(new Vector2(610, 525), "Level Time", myFont, Color.White);
            Core.Instance.myLogicRenderer.myDebugRenderer.DrawTextScale(new Vector2(1045, 525), myTimeString, myFont, Color.White);

            Core.Instance.myLogicRenderer.myDebugRenderer.DrawTextScale(new Vector2(610, 628), "Time Clones", myFont, Color.White);
            Core.Instance.myLogicRenderer.myDebugRenderer.DrawTextScale(new Vector2(1101, 628), myCloneCount.ToString(), myFont, Color.White);

            // Each star is full only when myTimeScore is strictly greater than its limit; e.g.
            // with limits 10, 20, 30 and a score of 20, only the first star is full.
            if (myCurrentPlayer.myTimeScore > myLevelEndData.my1StarLimit)
                Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(new Vector2(710, 220), new Vector2(myFullStar.Width, myFullStar.Height), myFullStar, Color.White);
            else
                Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(new Vector2(710, 220), new Vector2(myEmptyStar.Width, myEmptyStar.Height), myEmptyStar, Color.White);

            if (myCurrentPlayer.myTimeScore > myLevelEndData.my2StarLimit)
                Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(new Vector2(880, 220), new Vector2(myFullStar.Width, myFullStar.Height), myFullStar, Color.White);
            else
                Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(new Vector2(880, 220), new Vector2(myEmptyStar.Width, myEmptyStar.Height), myEmptyStar, Color.White);

            if (myCurrentPlayer.myTimeScore > myLevelEndData.my3StarLimit)
                Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(new Vector2(1050, 220), new Vector2(myFullStar.Width, myFullStar.Height), myFullStar, Color.White);
            else
                Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(new Vector2(1050, 220), new Vector2(myEmptyStar.Width, myEmptyStar.Height), myEmptyStar, Color.White);
        }

        /// <summary>
        /// Rebuilds the button rectangle at its draw position (590, 938) with the texture's size
        /// and tests the cursor, already in native coordinates; Rectangle.Contains includes the
        /// left and top edges but excludes the right and bottom.
        /// </summary>
        public bool IsOverReplayButton(Vector2 cursorPosition)
        {
            // A missing texture counts as not hovered.
            if (myReplayButton == null)
                return false;

            Rectangle rect = myReplayButton.Bounds;
            Vector2 location = new Vector2(590, 938),
            size = new Vector2(rect.Width, rect.Height);

            rect.X = (int)location.X;
            rect.Y = (int)location.Y;
            rect.Width = (int)size.X;
            rect.Height = (int)size.Y;
            return rect.Contains((int)cursorPosition.X, (int)cursorPosition.Y);
        }

        /// <summary>
        /// Same test as IsOverReplayButton, at the continue button's draw position (1093, 938).
        /// </summary>
        public bool IsOverContinueButton(Vector2 cursorPosition)
        {
            if (myContinueButton == null)
                return false;

            Rectangle rect = myContinueButton.Bounds;
            Vector2 location = new Vector2(1093, 938),
            size = new Vector2(rect.Width, rect.Height);

            rect.X = (int)location.X;
            rect.Y = (int)location.Y;
            rect.Width = (int)size.X;
            rect.Height = (int)size.Y;
            return rect.Contains((int)cursorPosition.X, (int)cursorPosition.Y);
        }

        /// <summary>
        /// Stops the player's input sound, shuts down the logic renderer and clears audio and
        /// music; both button paths call it before popping modes.
        /// </summary>
        public void ClearLevel()
        {
            myCurrentPlayer.myPlayerInput.StopSound();
            Core.Instance.myLogicRenderer.ShutDown();
            Root.Instance.myAudioManager.Clear();
            Root.Instance.mySongHandler.StopSong();
        }

        public void Update(GameTime gameTime)
        {
            // Scaling, input and the cursor are updated before the once-per-frame check, so the
            // input manager still advances on every call.
            Core.Instance.myLogicRenderer.myDebugRenderer.CalculateResolutionScaleFrontEnd();
            Root.Instance.myInputManager.Update((float)gameTime.ElapsedGameTime.TotalSeconds, false);
            InputState state = Root.Instance.myInputManager.GetState();
            MouseState mousestate = Mouse.GetState();
            Vector2 cursorPosition = Core.Instance.myLogicRenderer.myDebugRenderer.ConvertToNative(new Vector2(mousestate.X, mousestate.Y));

            if (myHasUpdatedFlag)
                return;
            myHasUpdatedFlag = true;

            RenderBackDrop();

            // Replay fires on a replay request or a select press while the cursor is over the
            // replay button.
            if (state.requestReplay || (IsOverReplayButton(cursorPosition) && state.selectItemInMenu))
            {
                Root.Instance.myAudioManager.PlaySound("PlayerInputSound");
                if (!myIsSingleRunFlag)
                {
                    ClearLevel();

                    // Pops this mode and the one beneath; the mode then on top must be a
                    // CampaignMode, since the cast result is used without a null check.
                    Root.Instance.myModeStack.Pop();
                    Root.Instance.myModeStack.Pop();

                    CampaignMode mode = Root.Instance.myModeStack.Peek() as CampaignMode;
                    mode.ReplayCurrentLevel();
                }
                else
                {
                    ClearLevel();

                    Root.Instance.myModeStack.Pop();
                    Root.Instance.myModeStack.Pop();

                    // The mode then on top must be a SelectLevelMode, since the cast result is
                    // used without a null check.
                    SelectLevelMode mode = Root.Instance.myModeStack.Peek() as SelectLevelMode;
                    mode.ReplayCurrentLevel();
                }
            }

            // Continue fires on goBackInMenu or a select press while the cursor is over the
            // continue button.
            if (state.goBackInMenu || (state.selectItemInMenu && IsOverContinueButton(cursorPosition)))
            {
                Root.Instance.myAudioManager.PlaySound("PlayerInputSound");
                ClearLevel();

                Root.Instance.myModeStack.Pop();
                Root.Instance.myModeStack.Pop();
                // Only the single-run path resets the level select mode; otherwise the mode left
                // on top is not called.
                if (myIsSingleRunFlag)
                {
                    SelectLevelMode mode = Root.Instance.myModeStack.Peek() as SelectLevelMode;
                    mode.Reset();
                }
            }
        }

        public void Render(GameTime gameTime)
        {
            // Milliseconds divided by 1000 give the elapsed seconds that RenderFrame takes.
            float lElapsedSeconds = (float)gameTime.ElapsedGameTime.TotalMilliseconds / 1000;
            Core.Instance.myLogicRenderer.RenderFrame(null, null, lElapsedSeconds, RenderingType.MENU, CullingType.PORTALS);

            // Re-arms Update so its next call draws and handles input again.
            myHasUpdatedFlag = false;
        }

    }
}
