/*
 * Pause-style menu shown over a running level. The constructor pauses audio, starts a tone-mapping
 * fade and loads the menu art; after that, Update and Render alternate each frame. Update moves a
 * highlight among four options using the d-pad or the mouse height. On the select input it runs
 * Exit, Restart, Options or Return, and each of these reshapes the shared mode stack on
 * Root.Instance. Render draws the backdrop, the four labels with the chosen one highlighted and an
 * overlay, then renders the frame and re-arms Update.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using EuphoriaGame.Input;

namespace EuphoriaGame.Modes
{
    public class ExitMenuMode : Mode
    {

        /// <summary>
        /// Set by Update and cleared at the end of Render, so the menu logic runs at most once per
        /// rendered frame however often Update is called in between.
        /// </summary>
        bool myHasUpdatedFlag = false;
        public Player.InGamePlayer myCurrentPlayer;
        SpriteFont myEndFont = null;
        Texture2D myBackDrop = null;
        Texture2D myFront = null;
        /// <summary>
        /// Index of the highlighted option: 0 Exit To Menu, 1 Restart, 2 Options, 3 Return. The
        /// dispatch in Update and the label order in Render both follow this numbering.
        /// </summary>
        int mySelectedOption = 0;
        /// <summary>
        /// Mouse state from the last processed Update; the mouse only changes the selection when
        /// its position differs from this.
        /// </summary>
        MouseState myLastMouseState;
        /// <summary>
        /// Textures go to AddGuiTexture right after loading. The mouse state is captured last, so
        /// the first Update sees no movement and keeps option 0.
        /// </summary>
        public ExitMenuMode(Player.InGamePlayer aPlayer)
        {
            System.GC.Collect();
            myCurrentPlayer = aPlayer;
            myEndFont = Nemesis3D.Core.Instance.myContent.Load<SpriteFont>("GFX//Fonts//TimeFont");
            myBackDrop = Nemesis3D.Core.Instance.myContent.Load<Texture2D>("GFX/gui//ui//PauseScreen//ExitToMain");
            myFront = Nemesis3D.Core.Instance.myContent.Load<Texture2D>("GFX/gui//ui//PauseScreen//ExitToMain_over");
            Common.Root.Instance.AddGuiTexture(myBackDrop);
            Common.Root.Instance.AddGuiTexture(myFront);

            // Starts a 0.5 second fade to the listed colour grading; Update adds the same fader
            // with the last argument true when an option is chosen.
            Root.Instance.myTimedEffects.Add(new TimedEffects.ToneMappingFader(0.5f, "GFX\\ColorGradings\\DeathModeFilter", false));

            // Audio stays paused while the menu is shown; only Return resumes it, while Exit and
            // Restart stop it.
            Root.Instance.myAudioManager.Pause();
            Root.Instance.myDPADHandler.Update(0.05f);
            myLastMouseState = Mouse.GetState();
        }
        /// <summary>
        /// Removes only the top mode, without resuming audio.
        /// </summary>
        public void ModeFinished()
        {
            Root.Instance.myModeStack.Pop();
        }

        /// <summary>
        /// Pops this menu to go back to the mode underneath and resumes the audio paused in the
        /// constructor.
        /// </summary>
        public void Return()
        {
            Root.Instance.myModeStack.Pop();

            Root.Instance.myAudioManager.Resume();
            System.GC.Collect();
        }
        /// <summary>
        /// Pushes the options screen on top of this menu, so this menu stays on the stack beneath
        /// it.
        /// </summary>
        public void Options()
        {
            Root.Instance.myModeStack.Push(new OptionsMode(Root.Instance.myContentManager, true));
            System.GC.Collect();
        }
        /// <summary>
        /// Pops every mode above the nearest LevelMode, then the level itself, and stops audio and
        /// the logic renderer. The mode now on top is read as a CampaignMode when the level was not
        /// a single run, or as a SelectLevelMode otherwise, and is told to replay the level.
        /// </summary>
        void Restart()
        {
            while (!(Root.Instance.myModeStack.Peek() is LevelMode))
            {
                Root.Instance.myModeStack.Pop();
            }

            LevelMode lvlmode = Root.Instance.myModeStack.Pop() as LevelMode;
            Root.Instance.myAudioManager.Stop();
            Nemesis3D.Core.Instance.myLogicRenderer.ShutDown();
            if(!lvlmode.myIsSingleRun)
            {
                CampaignMode campaign = Root.Instance.myModeStack.Peek() as CampaignMode;
                campaign.ReplayCurrentLevel();
            }
            else
            {
                SelectLevelMode select = Root.Instance.myModeStack.Peek() as SelectLevelMode;
                select.ReplayCurrentLevel();
            }
                System.GC.Collect();
        }
        /// <summary>
        /// Pops modes until a MainMenuMode or SelectLevelMode is on top and resets whichever one it
        /// reached. It then stops audio and shuts down the logic renderer.
        /// </summary>
        public void Exit()
        {
            while (!(Root.Instance.myModeStack.Peek() is MainMenuMode)&&!(Root.Instance.myModeStack.Peek() is SelectLevelMode))
            {
                Root.Instance.myModeStack.Pop();
            }
            if ((Root.Instance.myModeStack.Peek() is SelectLevelMode))
                (Root.Instance.myModeStack.Peek() as SelectLevelMode).Reset();
            if (Root.Instance.myModeStack.Peek() is MainMenuMode)
                (Root.Instance.myModeStack.Peek() as MainMenuMode).Reset();

            Root.Instance.myAudioManager.Stop();
            Nemesis3D.Core.Instance.myLogicRenderer.ShutDown();
            System.GC.Collect();
        }
        public void Update(GameTime gameTime)
        {


            // The input manager is updated before the once-per-frame guard, so input state keeps
            // advancing even on skipped calls.
            Root.Instance.myInputManager.Update((float) gameTime.ElapsedGameTime.TotalSeconds, false);
            InputState currentinputstate = Root.Instance.myInputManager.GetState();
            MouseState newMousState = Mouse.GetState();
            // A skipped call does not refresh myLastMouseState, so mouse movement is compared
            // against the last processed frame.
            if (myHasUpdatedFlag)
                return;

            myHasUpdatedFlag = true;
            float elapstedScalar = (float)gameTime.ElapsedGameTime.TotalMilliseconds / 1000.0f;


            Root.Instance.myDPADHandler.Update(elapstedScalar);


            if (Root.Instance.myDPADHandler.DownPressed())
            {
                // Adds 1 plus 4 so the modulo below wraps: from 3, 3 + 5 = 8 and 8 % 4 = 0, moving
                // from Return back to Exit To Menu.
                mySelectedOption += 1 +4;
                mySelectedOption = mySelectedOption % 4;

            }


            //Up
            if (Root.Instance.myDPADHandler.UpPressed())
            {
                // Adding 4 keeps the value non-negative before the modulo: from 0, 0 - 1 + 4 = 3,
                // which wraps to Return.
                mySelectedOption = mySelectedOption - 1 + 4;
                mySelectedOption = mySelectedOption % 4;

            }
            // Clamps the index to the 0 to 3 range.
            mySelectedOption = System.Math.Max(0, System.Math.Min(3, mySelectedOption));


            // Only a moved mouse changes the selection, so a still mouse does not override a
            // choice made with the d-pad.
            if (newMousState.X != myLastMouseState.X || newMousState.Y != myLastMouseState.Y)
            {
                // Converts the screen position into the native space used for drawing, where the
                // labels sit at Y 325, 375, 425 and 475.
                Vector2 clickPosition = Nemesis3D.Core.Instance.myLogicRenderer.myDebugRenderer.ConvertToNative(new Vector2(newMousState.X, newMousState.Y));
                // Below 365 picks option 0, above 465 option 3, above 415 option 2, and 365 to 415
                // option 1; for example Y 440 gives option 2.
                if (clickPosition.Y < 365.0f)
                {
                    mySelectedOption = 0;
                }
                else if (clickPosition.Y > 465.0f)
                {
                    mySelectedOption = 3;
                }
                else if (clickPosition.Y > 415.0f)
                {
                    mySelectedOption = 2;
                }
                else
                {
                    mySelectedOption = 1;
                }

            }
            myLastMouseState = newMousState;

            // On the select input the closing fader is queued before the chosen action runs.
            if (currentinputstate.selectItemInMenu)
            {

                Root.Instance.myTimedEffects.Add(new TimedEffects.ToneMappingFader(0.5f, "GFX\\ColorGradings\\DeathModeFilter", true));
                if (mySelectedOption == 0)
                {
                    Exit();
                }
                else  if (mySelectedOption == 1)
                {
                    Restart();
                }
                else if (mySelectedOption == 2)
                {
                    Options();
                }
                else
                {
                    Return();
                }
            }
            // Timed effects, including the faders added above, advance by the frame's elapsed
            // seconds.
            Root.Instance.myTimedEffects.Update((float)gameTime.ElapsedGameTime.TotalMilliseconds / 1000.0f);
            Root.Instance.myDPADHandler.Update(0.05f);
        }
        /// <summary>
        /// Draws the backdrop with last argument 0, then the labels, then the overlay with 2. Every
        /// element is centred on X 960 by subtracting half its width.
        /// </summary>
        public void Render(GameTime gameTime)
        {
            Nemesis3D.Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(new Vector2(960 - myBackDrop.Bounds.Width/2, 250), new Vector2(myBackDrop.Bounds.Width, myBackDrop.Bounds.Height), myBackDrop, Color.White, 0.0f, 0);

            // Label widths are measured each frame to centre them horizontally.
            Vector2 exitDem = myEndFont.MeasureString("Exit To Menu");
            Vector2 resDem = myEndFont.MeasureString("Restart");
            Vector2 optDem = myEndFont.MeasureString("Options");
            Vector2 retDem = myEndFont.MeasureString("Return");

            // Each branch draws the same four labels, colouring the selected one light blue and
            // the rest gray; the final else covers option 3.
            if (mySelectedOption == 0)
            {
                Nemesis3D.Core.Instance.myLogicRenderer.myDebugRenderer.DrawTextScale(new Vector2(960.0f - exitDem.X / 2, 325), "Exit To Menu", myEndFont, Color.LightBlue);

                Nemesis3D.Core.Instance.myLogicRenderer.myDebugRenderer.DrawTextScale(new Vector2(960.0f - resDem.X / 2, 375), "Restart", myEndFont, Color.Gray);


                Nemesis3D.Core.Instance.myLogicRenderer.myDebugRenderer.DrawTextScale(new Vector2(960.0f - optDem.X / 2, 425), "Options", myEndFont, Color.Gray);
                
                
                Nemesis3D.Core.Instance.myLogicRenderer.myDebugRenderer.DrawTextScale(new Vector2(960.0f - retDem.X / 2, 475), "Return", myEndFont, Color.Gray);

            }
            else if (mySelectedOption == 1)
            {
                Nemesis3D.Core.Instance.myLogicRenderer.myDebugRenderer.DrawTextScale(new Vector2(960.0f - exitDem.X / 2, 325), "Exit To Menu", myEndFont, Color.Gray);

                Nemesis3D.Core.Instance.myLogicRenderer.myDebugRenderer.DrawTextScale(new Vector2(960.0f - resDem.X / 2, 375), "Restart", myEndFont, Color.LightBlue);


                Nemesis3D.Core.Instance.myLogicRenderer.myDebugRenderer.DrawTextScale(new Vector2(960.0f - optDem.X / 2, 425), "Options", myEndFont, Color.Gray);
                
                Nemesis3D.Core.Instance.myLogicRenderer.myDebugRenderer.DrawTextScale(new Vector2(960.0f - retDem.X / 2, 475), "Return", myEndFont, Color.Gray);
            }
            else if (mySelectedOption == 2)
            {
                Nemesis3D.Core.Instance.myLogicRenderer.myDebugRenderer.DrawTextScale(new Vector2(960.0f - exitDem.X / 2, 325), "Exit To Menu", myEndFont, Color.Gray);

                Nemesis3D.Core.Instance.myLogicRenderer.myDebugRenderer.DrawTextScale(new Vector2(960.0f - resDem.X / 2, 375), "Restart", myEndFont, Color.Gray);


                Nemesis3D.Core.Instance.myLogicRenderer.myDebugRenderer.DrawTextScale(new Vector2(960.0f - optDem.X / 2, 425), "Options", myEndFont, Color.LightBlue);
                
                Nemesis3D.Core.Instance.myLogicRenderer.myDebugRenderer.DrawTextScale(new Vector2(960.0f - retDem.X / 2, 475), "Return", myEndFont, Color.Gray);

            }
            else 
            {
                Nemesis3D.Core.Instance.myLogicRenderer.myDebugRenderer.DrawTextScale(new Vector2(960.0f - exitDem.X / 2, 325), "Exit To Menu", myEndFont, Color.Gray);

                Nemesis3D.Core.Instance.myLogicRenderer.myDebugRenderer.DrawTextScale(new Vector2(960.0f - resDem.X / 2, 375), "Restart", myEndFont, Color.Gray);


                Nemesis3D.Core.Instance.myLogicRenderer.myDebugRenderer.DrawTextScale(new Vector2(960.0f - optDem.X / 2, 425), "Options", myEndFont, Color.Gray);
                
                
                Nemesis3D.Core.Instance.myLogicRenderer.myDebugRenderer.DrawTextScale(new Vector2(960.0f - retDem.X / 2, 475), "Return", myEndFont, Color.LightBlue);

            }

            Nemesis3D.Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(new Vector2(960 - myFront.Bounds.Width / 2, 250), new Vector2(myFront.Bounds.Width, myFront.Bounds.Height), myFront, Color.White, 0.0f, 2);

            Nemesis3D.Core.Instance.myLogicRenderer.RenderFrame(null, null, (float)gameTime.ElapsedGameTime.TotalMilliseconds / 1000.0f, Nemesis3D.RenderingType.NORMAL, Nemesis3D.CullingType.PORTALS);

            // Clears the guard so the next Update call processes input again.
            myHasUpdatedFlag = false;
        }
    }
}
