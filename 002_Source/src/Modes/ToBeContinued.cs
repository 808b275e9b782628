/*
 * Closing screen mode. It fades the front-end backdrop and a cast image in from black, holds them
 * until 5 seconds have passed or select is pressed, fades them out, and then replaces itself on
 * the mode stack with CreditsMode. Update handles both the timing and the 2D drawing. Render draws
 * the menu frame with a fixed elapsed time of 0.05.
 */
using System;
using System.Linq;
using EuphoriaGame.Input;
using EuphoriaGame.Gui;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Common;

namespace EuphoriaGame.Modes
{
    class ToBeContinued : Mode
    {
        FrontEndBackDropRenderer myFrontEndRenderer;
        SpriteFont mySignInFont;

        float myElapsedTime;
        /// <summary>
        /// Seconds, used for both the fade in and the fade out.
        /// </summary>
        float myColorFadeInTime = 0.6f;

        
        float myClosingTime;
        bool myIsClosingFlag;

        Texture2D myLogo;
        Texture2D myCast;


        public ToBeContinued()
        {
            myFrontEndRenderer = new FrontEndBackDropRenderer(Vector2.Zero, LeftButtonType.NONE, RightButtonType.NONE, false);
            mySignInFont = Root.Instance.myContentManager.Load<SpriteFont>("gfx//fonts//endfont");
            myLogo = Nemesis3D.Core.Instance.myContent.Load<Texture2D>("gfx//logo_temporality_end"); 
            myCast = Nemesis3D.Core.Instance.myContent.Load<Texture2D>("gfx//CastOfTemporality"); 


            
            Common.Root.Instance.AddGuiTexture(myLogo);
        }

        /// <summary>
        /// Popping before pushing leaves CreditsMode in this mode's place on the stack.
        /// </summary>
        public void ModeFinished()
        {
            Root.Instance.myModeStack.Pop();
            Root.Instance.myModeStack.Push(new CreditsMode());
        }


        public void Update(GameTime gameTime)
        {
            InputState state = Root.Instance.myInputManager.GetState();
            myElapsedTime += (float)gameTime.ElapsedGameTime.TotalSeconds;

            float alpha;
            // Fade in is elapsed time over 0.6: at 0.3 s alpha is 0.5.
            if (myElapsedTime < myColorFadeInTime)
            {
                alpha = Math.Min(1, myElapsedTime/myColorFadeInTime );
            }
            else
            {
                if (myIsClosingFlag)
                {
                    // Closing time only advances after the fade in; select pressed at 0.2 s lets
                    // the fade in finish at 0.6 s before the fade out begins.
                    myClosingTime += (float)gameTime.ElapsedGameTime.TotalSeconds;
                    // Alpha falls from 1 towards 0 over the same 0.6 seconds.
                    alpha = 1 - Math.Max(0, myClosingTime / myColorFadeInTime);
                    if (myClosingTime > myColorFadeInTime)
                    {
                        ModeFinished();
                    }
                }
                else
                {
                    alpha = 1;
                    // The 5 seconds are counted from the mode's start, fade in included.
                    if (myElapsedTime > 5)
                    {
                        myIsClosingFlag = true;
                    }
                }
            }

            myFrontEndRenderer.Render(Color.Lerp(Color.Black, Color.White, alpha), Vector2.Zero);

            Nemesis3D.Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(new Vector2(0, 0), new Vector2(myCast.Width, myCast.Height), myCast, Color.Lerp(Color.Black, Color.White, alpha));
            
            // Select is ignored once closing has begun, so the input sound plays only once.
            if (!myIsClosingFlag && state.selectItemInMenu)
            {
                Root.Instance.myAudioManager.PlaySound("PlayerInputSound");
                myIsClosingFlag = true;
            }
        }
        
        public void Render(GameTime gameTime)
        {
            Nemesis3D.Core.Instance.myLogicRenderer.RenderFrame(null, null, 0.05f, Nemesis3D.RenderingType.MENU, Nemesis3D.CullingType.PORTALS);

            
        }
    }
}
