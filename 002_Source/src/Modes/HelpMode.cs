/*
 * Shows a help screen in which a backdrop and a gamepad image fade in from black. It waits for a
 * select or back press, plays a sound and fades out, then pops itself off the mode stack. Update
 * does the drawing and the input handling, while Render only draws the menu frame.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using EuphoriaGame.Input;
using EuphoriaGame.Gui;

namespace EuphoriaGame.Modes
{
    class HelpMode : Mode
    {
        FrontEndBackDropRenderer myFrontEndRenderer;
        private float myElapsedTime;
        private float myClosingTime;
        private float myColorFadeInTime = 0.6f;
        bool myIsClosingFlag;
        Texture2D buttonImage;
        PlayerIndex myPlayerIndex;

        public void ModeFinished()
        {
            Root.Instance.myModeStack.Pop();
        }

        public HelpMode(PlayerIndex aPlayerIndex)
        {
            myFrontEndRenderer = new FrontEndBackDropRenderer(Vector2.Zero, LeftButtonType.NONE, RightButtonType.NONE, false);

            buttonImage = Root.Instance.myContentManager.Load<Texture2D>("gfx/gui//Frontend//Help//gamepad2");
            Common.Root.Instance.AddGuiTexture(buttonImage);
            myPlayerIndex = aPlayerIndex;
        }

        public void Update(GameTime gameTime)
        {
            myElapsedTime += (float)gameTime.ElapsedGameTime.TotalSeconds;

            float colorFadeValue;
            
            // The fade value rises from 0 to 1 over the first 0.6 s; at 0.3 s it is 0.5. The
            // closing branch is reached only after fade-in has finished, so the fade-out always
            // starts from full brightness.
            if (myElapsedTime < myColorFadeInTime)
                colorFadeValue = Math.Min(1, myElapsedTime / myColorFadeInTime);
            else if (myIsClosingFlag)
            {
                // The closing time is kept apart from the total elapsed time, so the fade-out is
                // measured from the moment of the key press and not from when the mode opened.
                myClosingTime += (float)gameTime.ElapsedGameTime.TotalSeconds;
                colorFadeValue = 1 - Math.Max(0, myClosingTime / myColorFadeInTime);

                // Once the fade-out has run past 0.6 s, the mode removes itself from the mode
                // stack.
                if (myClosingTime > myColorFadeInTime)
                    ModeFinished();
            }
            else
                colorFadeValue = 1f;

            // The backdrop and the gamepad image get the same tint, so they fade together.
            myFrontEndRenderer.Render(Color.Lerp(Color.Black, Color.White, colorFadeValue), Vector2.Zero);

            Nemesis3D.Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(Vector2.Zero, new Vector2(buttonImage.Width, buttonImage.Height), buttonImage, Color.Lerp(Color.Black, Color.White, colorFadeValue), 0f);
           
            // Input is polled only while the screen is not closing, so presses during the fade-out
            // are ignored and the sound plays once.
            if (!myIsClosingFlag)
            {
                Root.Instance.myInputManager.Update(0, true);
                InputState input = Root.Instance.myInputManager.GetState();

                if (input.selectItemInMenu || input.goBackInMenu)
                {
                    Root.Instance.myAudioManager.PlaySound("PlayerInputSound");
                    myIsClosingFlag = true;
                }
            }
            
        }

        public void Render(GameTime gameTime)
        {
            Nemesis3D.Core.Instance.myLogicRenderer.RenderFrame(null, null, 0.05f, Nemesis3D.RenderingType.MENU, Nemesis3D.CullingType.PORTALS);
        }
    }
}
