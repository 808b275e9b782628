/*
 * Shows the results screen after a level ends, comparing the player's time with three stored
 * reference times (par, hard core and elite), and offers replay or leaving. The constructor clears
 * pending timed effects, loads textures and fonts, adds a tone-mapping fade, stops audio and
 * builds the backdrop, whose right button is CLOSE for a single run and NEXT otherwise. Update
 * handles input at most once between two Render calls, using myHasUpdatedFlag, which Render
 * clears. On a choice it pops two modes off the shared mode stack and may call into the mode then
 * on top. Drawing starts from Update through DrawEndScreen, which uses PrintLine for each table
 * row.
 */
using System;
using EuphoriaGame.Gui;
using EuphoriaGame.Input;
using EuphoriaGame.Modes;
using EuphoriaGame.Player;
using EuphoriaGame.Segments;
using EuphoriaGame.TimedEffects;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Common;
using Nemesis3D;

namespace EuphoriaGame.Modes
{
    class LevelFinished : Mode
    {
        /// <summary>
        /// Set by the first Update after a Render and cleared by Render, so later Update calls
        /// before the next Render return early: they skip input handling, timed-effect updates and
        /// drawing.
        /// </summary>
        bool myHasUpdatedFlag = false;
        public InGamePlayer myCurrentPlayer;
        SpriteFont myLevelFinishedFont;
        SpriteFont myLevelFinishedFontHeadLine;
        SpriteFont myLevelFinishedTimeFont;
        Texture2D myStar;
        Texture2D myGUILine;
        Texture2D myHighLightLine;
        LevelEndScreenData myLevelEndData;
        int myCloneCount;
        float myTimePoints;
        Color myHeadLineColor = new Color();
        Gui.FrontEndBackDropRenderer myFronEndBackDropRenderer;
        bool myIsSingleRun;

        public LevelFinished(InGamePlayer aPlayer, LevelEndScreenData someLevelEndData, bool aIsSingleRun)
        {
            Root.Instance.myTimedEffects.EventClear();
            System.GC.Collect();

            // The headline colour is built one channel at a time on a default Color and used for
            // both headlines in DrawEndScreen.
            myHeadLineColor.R = 77;
            myHeadLineColor.G = 211;
            myHeadLineColor.B = 255;
            myHeadLineColor.A = 255;


            // The clone count shown is myMaxCurrentAvatar minus one, so a value of 3 shows 2
            // clones.
            myCloneCount = aPlayer.myMaxCurrentAvatar - 1;
            // The time points are copied once here, while the player's time is read from Root
            // again each frame in DrawEndScreen.
            myTimePoints = aPlayer.myTimeScore;
            myLevelEndData = someLevelEndData;
            myCurrentPlayer = aPlayer;
            myStar = Nemesis3D.Core.Instance.myContent.Load<Texture2D>("GFX//gui//FrontEndScreens//GUI_Star");
            myHighLightLine = Nemesis3D.Core.Instance.myContent.Load<Texture2D>("GFX//gui//FrontEnd//HighlightLine");
            myGUILine = Nemesis3D.Core.Instance.myContent.Load<Texture2D>("GFX//gui//FrontEndScreens//GUI_Line");

            Common.Root.Instance.AddGuiTexture(myStar);
            Common.Root.Instance.AddGuiTexture(myHighLightLine);
            Common.Root.Instance.AddGuiTexture(myGUILine);

            myLevelFinishedFont = Nemesis3D.Core.Instance.myContent.Load<SpriteFont>("GFX//Fonts//LevelEnd");
            myLevelFinishedFontHeadLine = Nemesis3D.Core.Instance.myContent.Load<SpriteFont>("GFX//Fonts//HeadlineFont");
            myLevelFinishedTimeFont = Nemesis3D.Core.Instance.myContent.Load<SpriteFont>("GFX//Fonts//FinishedTimeFont");

            // The same filter and duration are added again with true on each exit path in Update.
            Root.Instance.myTimedEffects.Add(new ToneMappingFader(0.5f, @"gfx//ColorGradings//MessageBoxModeFilter", false));
            Root.Instance.myAudioManager.Stop();

            // This flag picks the right button below, and also which mode Update expects to find
            // on the stack after popping two modes.
            myIsSingleRun = aIsSingleRun;
            if (aIsSingleRun)
            {
                myFronEndBackDropRenderer = new FrontEndBackDropRenderer(new Vector2(136f, 46f), LeftButtonType.REPLAY, RightButtonType.CLOSE, true);
            }
            else
            {
                myFronEndBackDropRenderer = new FrontEndBackDropRenderer(new Vector2(136f, 46f), LeftButtonType.REPLAY, RightButtonType.NEXT, true);
            }
        }

        public void ModeFinished()
        {
            // Pops only this mode, while every exit path in Update pops two.
            Root.Instance.myModeStack.Pop();
        }

        public void Update(GameTime gameTime)
        {
            // Resolution scaling and the input refresh run on every call, before the early return.
            Nemesis3D.Core.Instance.myLogicRenderer.myDebugRenderer.CalculateResolutionScaleFrontEnd();
            Root.Instance.myInputManager.Update((float)gameTime.ElapsedGameTime.TotalSeconds, false);

            InputState inputState = Root.Instance.myInputManager.GetState();
            MouseState mouseState = Mouse.GetState();

            // Only the first Update after a Render gets past this point.
            if (myHasUpdatedFlag == true)
            {
                return;
            }

            myHasUpdatedFlag = true;

            // Replay is checked before the other inputs, so it wins when several requests arrive
            // in the same frame.
            if (inputState.requestReplay == true)
            {
                Root.Instance.myAudioManager.PlaySound("PlayerInputSound");
                Root.Instance.myTimedEffects.Add(new ToneMappingFader(0.5f, @"gfx//ColorGradings//MessageBoxModeFilter", true));
                if (!myIsSingleRun)
                {
                    // After two pops in campaign play, the mode on top is expected to be a
                    // CampaignMode, which replays its current level.
                    Root.Instance.myModeStack.Pop();
                    Root.Instance.myModeStack.Pop();
                    CampaignMode campaignMode = Root.Instance.myModeStack.Peek() as CampaignMode;
                    campaignMode.ReplayCurrentLevel();
                }
                else
                {
                    // In a single run, the mode below the two popped ones is expected to be a
                    // SelectLevelMode.
                    Root.Instance.myModeStack.Pop();
                    Root.Instance.myModeStack.Pop();
                    SelectLevelMode selectLevelMode = Root.Instance.myModeStack.Peek() as SelectLevelMode;
                    selectLevelMode.ReplayCurrentLevel();
                }
            }
            else if (!myIsSingleRun)
            {
                // In campaign play, selecting anywhere continues without a button hit test: two
                // modes are popped and nothing is called on the mode left on top.
                if (inputState.selectItemInMenu == true)
                {
                        Root.Instance.myAudioManager.PlaySound("PlayerInputSound");
                        Root.Instance.myTimedEffects.Add(new ToneMappingFader(0.5f, @"gfx//ColorGradings//MessageBoxModeFilter", true));
                        Root.Instance.myModeStack.Pop();
                        Root.Instance.myModeStack.Pop();
                }
            }
            else if (inputState.goBackInMenu || inputState.selectItemInMenu && myFronEndBackDropRenderer.IsOverRightButton(new Vector2(mouseState.X, mouseState.Y)))
            {
                Root.Instance.myAudioManager.PlaySound("PlayerInputSound");
                Root.Instance.myTimedEffects.Add(new ToneMappingFader(0.5f, @"gfx//ColorGradings//MessageBoxModeFilter", true));
                Root.Instance.myModeStack.Pop();
                Root.Instance.myModeStack.Pop();
                SelectLevelMode selectLevelMode = Root.Instance.myModeStack.Peek() as SelectLevelMode;
                // Reset is called on the level selection mode instead of ReplayCurrentLevel.
                selectLevelMode.Reset();
            }
            // Timed effects advance by the elapsed time in seconds, and the screen is drawn even
            // in a call that has just popped modes.
            Root.Instance.myTimedEffects.Update((float)gameTime.ElapsedGameTime.TotalMilliseconds / 1000f);
            DrawEndScreen();
        }

        /// <summary>
        /// Draws one table row at fixed x offsets from aPosition: name at 10, time at 140, clone
        /// count at 330, stars from 465 and time left at 675.
        /// </summary>
        private void PrintLine(Vector2 aPosition, string aName, float aTime, int aCloneCount, float aTimePointLeft)
        {
            // Minutes and seconds come from the whole seconds and the third field is hundredths,
            // so 125.5 gives 2, 5 and 50, shown as "02:05:50".
            int minutes = ((int)aTime) / 60;
            int seconds = ((int)aTime) % 60;
            int milseconds = ((int)(aTime * 100)) % 100;

            string text = string.Format("{0:00}:{1:00}:{2:00}", minutes, seconds, milseconds);

            Nemesis3D.Core.Instance.myLogicRenderer.myDebugRenderer.DrawText(aPosition + new Vector2(10, 0), aName, myLevelFinishedTimeFont, Color.AntiqueWhite);
            Nemesis3D.Core.Instance.myLogicRenderer.myDebugRenderer.DrawText(aPosition + new Vector2(140, 0), text, myLevelFinishedTimeFont, Color.AntiqueWhite);
            Nemesis3D.Core.Instance.myLogicRenderer.myDebugRenderer.DrawText(aPosition + new Vector2(330, 0), aCloneCount.ToString(), myLevelFinishedTimeFont, Color.AntiqueWhite);
            // Time left is truncated to a whole number, not rounded.
            Nemesis3D.Core.Instance.myLogicRenderer.myDebugRenderer.DrawText(aPosition + new Vector2(675, 0), ((int)aTimePointLeft).ToString(), myLevelFinishedTimeFont, Color.AntiqueWhite);

            // The limits are tested from five stars down and the first one the time is strictly
            // below wins. With limits 30, 40, 50, 60 and 70, a time of 35 gives 4 stars, and 70 or
            // more gives none.
            int starsToRender = 0;
            if (aTime < myLevelEndData.my5StarLimit)
                starsToRender = 5;
            else if (aTime < myLevelEndData.my4StarLimit)
                starsToRender = 4;
            else if (aTime < myLevelEndData.my3StarLimit)
                starsToRender = 3;
            else if (aTime < myLevelEndData.my2StarLimit)
                starsToRender = 2;
            else if (aTime < myLevelEndData.my1StarLimit)
                starsToRender = 1;

            // Stars are placed side by side, each one star width plus 3 pixels to the right of the
            // one before.
            for (int i = 0; i < starsToRender; i++)
            {
                Nemesis3D.Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlpha(aPosition + new Vector2(465 + i * (myStar.Width + 3), 0), new Vector2(myStar.Width, myStar.Height), myStar, Color.White);
            }
        }

        /// <summary>
        /// All content is drawn between the backdrop's Render and PostRender calls, at fixed screen
        /// coordinates.
        /// </summary>
        private void DrawEndScreen()
        {
            myFronEndBackDropRenderer.Render(Color.White, Vector2.Zero);

            Nemesis3D.Core.Instance.myLogicRenderer.myDebugRenderer.DrawText(new Vector2(200, 104), myLevelEndData.myLevelName + " Cleared", myLevelFinishedFontHeadLine, myHeadLineColor);
            Nemesis3D.Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlpha(new Vector2(298, 134), new Vector2(myGUILine.Width, myGUILine.Height), myGUILine, Color.White);
            // The same column header is drawn twice: once above the player's row and once above
            // the reference rows.
            Nemesis3D.Core.Instance.myLogicRenderer.myDebugRenderer.DrawText(new Vector2(200, 162), "Name         Time        # of clones         Rating         Time Left", myLevelFinishedFont, Color.AntiqueWhite);
            Nemesis3D.Core.Instance.myLogicRenderer.myDebugRenderer.DrawText(new Vector2(200, 360), "Name         Time        # of clones         Rating         Time Left", myLevelFinishedFont, Color.AntiqueWhite);
            // The player's row uses the live current time from Root and the fixed name "#87".
            PrintLine(new Vector2(202, 194), @"#87", Common.Root.Instance.myCurrentTime, myCloneCount, myTimePoints);
            Nemesis3D.Core.Instance.myLogicRenderer.myDebugRenderer.DrawText(new Vector2(200, 296), "Level Scores", myLevelFinishedFontHeadLine, myHeadLineColor);
            Nemesis3D.Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlpha(new Vector2(298, 326), new Vector2(myGUILine.Width, myGUILine.Height), myGUILine, Color.White);

            // The player's row is tinted by the best reference it beats: white for elite, gray for
            // hard core, dark gray for par, and no highlight when all three are missed. Each test
            // is strict, so equalling a time does not count.
            if (Common.Root.Instance.myCurrentTime < myLevelEndData.myEliteTime.aTime)
            {
                Nemesis3D.Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlpha(new Vector2(167, 194), new Vector2(myHighLightLine.Width, myHighLightLine.Height), myHighLightLine, Color.White);
            }
            else if (Common.Root.Instance.myCurrentTime < myLevelEndData.myHardCoreTime.aTime)
            {
                Nemesis3D.Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlpha(new Vector2(167, 194), new Vector2(myHighLightLine.Width, myHighLightLine.Height), myHighLightLine, Color.Gray);
            }
            else if (Common.Root.Instance.myCurrentTime < myLevelEndData.myParTime.aTime)
            {
                Nemesis3D.Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlpha(new Vector2(167, 194), new Vector2(myHighLightLine.Width, myHighLightLine.Height), myHighLightLine, Color.DarkGray);
            }

            // Each reference row is highlighted white when the player's time is strictly below it
            // and red otherwise. The y positions 389, 441 and 492 sit just above the rows printed
            // at 393, 445 and 496.
            if (Common.Root.Instance.myCurrentTime < myLevelEndData.myParTime.aTime)
            {
                Nemesis3D.Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlpha(new Vector2(167, 389), new Vector2(myHighLightLine.Width, myHighLightLine.Height), myHighLightLine, Color.White);
            }
            else
            {
                Nemesis3D.Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlpha(new Vector2(167, 389), new Vector2(myHighLightLine.Width, myHighLightLine.Height), myHighLightLine, Color.Red);
            }

            if (Common.Root.Instance.myCurrentTime < myLevelEndData.myHardCoreTime.aTime)
            {
                Nemesis3D.Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlpha(new Vector2(167, 441), new Vector2(myHighLightLine.Width, myHighLightLine.Height), myHighLightLine, Color.White);
            }
            else
            {
                Nemesis3D.Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlpha(new Vector2(167, 441), new Vector2(myHighLightLine.Width, myHighLightLine.Height), myHighLightLine, Color.Red);
            }

            if (Common.Root.Instance.myCurrentTime < myLevelEndData.myEliteTime.aTime)
            {
                Nemesis3D.Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlpha(new Vector2(167, 492), new Vector2(myHighLightLine.Width, myHighLightLine.Height), myHighLightLine, Color.White);
            }
            else
            {
                Nemesis3D.Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlpha(new Vector2(167, 492), new Vector2(myHighLightLine.Width, myHighLightLine.Height), myHighLightLine, Color.Red);
            }


            // The reference rows use the same star limits as the player's row, so their ratings
            // follow their stored times.
            PrintLine(new Vector2(202, 393), myLevelEndData.myParTime.aName, myLevelEndData.myParTime.aTime, myLevelEndData.myParTime.aCloneCount, myLevelEndData.myParTime.aTimePointLeft);
            PrintLine(new Vector2(202, 445), myLevelEndData.myHardCoreTime.aName, myLevelEndData.myHardCoreTime.aTime, myLevelEndData.myHardCoreTime.aCloneCount, myLevelEndData.myHardCoreTime.aTimePointLeft);
            PrintLine(new Vector2(202, 496), myLevelEndData.myEliteTime.aName, myLevelEndData.myEliteTime.aTime, myLevelEndData.myEliteTime.aCloneCount, myLevelEndData.myEliteTime.aTimePointLeft);

            myFronEndBackDropRenderer.PostRender(Color.White);
        }



        /// <summary>
        /// Draws the frame in menu mode and clears myHasUpdatedFlag, which lets the next Update
        /// handle input and draw again.
        /// </summary>
        public void Render(GameTime gameTime)
        {
            float aDeltaTime = (float)gameTime.ElapsedGameTime.TotalMilliseconds / 1000f;
            Core.Instance.myLogicRenderer.RenderFrame(null, null, aDeltaTime, RenderingType.MENU, 0);
            myHasUpdatedFlag = false;
        }
    }
}
