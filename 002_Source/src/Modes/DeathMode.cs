/*
 * Shows a death screen over the scene. The constructor clears timed effects, pauses audio and
 * loads the font and button texture. Each Update polls input, fades in a colour grading and plays
 * a sound once, and on a time-warp request fades the grading out and replaces this mode with a
 * TimeScaleMode on the mode stack. Render draws the centred cause-of-death text and the button
 * image, then renders the scene frame. Update and Render share myHasUpdatedFlag, so input handling
 * and effects advance at most once per rendered frame.
 */
using EuphoriaGame.Input;
using EuphoriaGame.Player;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Nemesis3D;
using System;

namespace EuphoriaGame.Modes
{
    public class DeathMode : Mode
    {
        /// <summary>
        /// Update sets this and Render clears it; while it is set, further Update calls return
        /// before handling input or ticking effects.
        /// </summary>
        private bool myHasUpdatedFlag;
        public InGamePlayer myCurrentPlayer;
        private SpriteFont myEndFont;
        private Texture2D myYButton;
        private string myDeathString;
        /// <summary>
        /// Cleared after the first full Update, so the fade-in filter and the entry sound start
        /// only once.
        /// </summary>
        public bool myFirst = true;

        public DeathMode(InGamePlayer aPlayer, string aCauseOfDeath)
        {
            // Earlier timed effects are cleared before Update adds this mode's own fade.
            Root.Instance.myTimedEffects.EventClear();
            GC.Collect();
            myCurrentPlayer = aPlayer;
            myYButton = Nemesis3D.Core.Instance.myContent.Load<Texture2D>("GFX//Gui//Ui//Hints//Leftbutton_clicked");
            myEndFont = Nemesis3D.Core.Instance.myContent.Load<SpriteFont>("Gfx//Fonts//TimeFont");
            myDeathString = aCauseOfDeath;


            Common.Root.Instance.AddGuiTexture(myYButton);



            // Audio stays paused until Exit resumes it.
            Root.Instance.myAudioManager.Pause();

       
        }

        public void ModeFinished()
        {
            Root.Instance.myModeStack.Pop();
        }

        public void Exit()
        {
            // This mode is popped before TimeScaleMode is pushed, so the new mode replaces it
            // instead of sitting above it.
            Root.Instance.myModeStack.Pop();
         
            Root.Instance.myAudioManager.Resume();

            Root.Instance.myModeStack.Push(new TimeScaleMode(myCurrentPlayer,true));


            GC.Collect();
        }

        public void Update(GameTime gameTime)
        {
            // Input is polled before the early-return check, so the input manager advances on
            // every call even when the rest of Update is skipped.
            Root.Instance.myInputManager.Update( (float)gameTime.ElapsedGameTime.TotalSeconds, true);
            InputState input = Root.Instance.myInputManager.GetState();

            if (myHasUpdatedFlag)
            {
                return;
            }

      

            if (myFirst)
            {
                Root.Instance.myTimedEffects.Add(new EuphoriaGame.TimedEffects.ToneMappingFader(0.5f, "Gfx\\ColorGradings\\DeathModeFilter", false));
                Root.Instance.myAudioManager.PlaySound("Enter Death Mode");
                myFirst = false;
            }

            myHasUpdatedFlag = true;
            
            // The fade-out is queued before Exit pops this mode, and the effects update below
            // still runs in this same call.
            if (input.toggleTimeWarpRequested)
            {
                Root.Instance.myTimedEffects.Add(new EuphoriaGame.TimedEffects.ToneMappingFader(0.5f, "Gfx\\ColorGradings\\DeathModeFilter", true));
                Exit();
            }

            // Converts milliseconds to seconds, e.g. a 16 ms frame gives 0.016.
            Root.Instance.myTimedEffects.Update((float)gameTime.ElapsedGameTime.TotalMilliseconds / 1000.0f);
        }

        public void Render(GameTime gameTime)
        {
            // Centres the text horizontally: with a 1280-pixel back buffer and 400-pixel-wide
            // text, X = 640 - 200 = 440, at a fixed Y of 300. The button below uses the same
            // centring at Y 350.
            Vector2 endStringSize = myEndFont.MeasureString(myDeathString);

            Nemesis3D.Core.Instance.myLogicRenderer.myDebugRenderer.DrawText(new Vector2(
           Nemesis3D.Core.Instance.myDevice.PresentationParameters.BackBufferWidth / 2 - endStringSize.X / 2, 300), myDeathString, myEndFont, Color.WhiteSmoke);

            Nemesis3D.Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlpha(new Vector2(
           Nemesis3D.Core.Instance.myDevice.PresentationParameters.BackBufferWidth / 2 - myYButton.Bounds.Width / 2, 350),
           new Vector2(myYButton.Bounds.Width, myYButton.Bounds.Height), myYButton, Color.White);

            float elapsedTime = (float)gameTime.ElapsedGameTime.TotalMilliseconds / 1000.0f;

            Nemesis3D.Core.Instance.myLogicRenderer.RenderFrame(null, null, elapsedTime
                   , RenderingType.NORMAL,
                                   CullingType.PORTALS);


            // Re-arms Update for the next frame.
            myHasUpdatedFlag = false;
        }

    }
}
