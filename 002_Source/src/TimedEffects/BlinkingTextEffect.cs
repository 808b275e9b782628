/*
 * Draws a line of outlined text that toggles on and off at a fixed rate until its lifetime runs
 * out. Each Update advances both timers, draws when visible, and returns true once the lifetime is
 * exceeded to signal that the effect is finished. It reports itself as parallel and never asks to
 * be cleared.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Nemesis3D;

namespace EuphoriaGame.TimedEffects
{
    class BlinkingTextEffect : TimedEffect
    {
        private float myElapsedTime;
        private SpriteFont myFont;
        private float myLifeLength;
        private Vector2 myPosition;
        private float myBlinkFrequency;
        private string myText;
        private float myBlinkTime;

        private bool myIsVisibleFlag;
        private float myBlinkElapsedTime;  

        public BlinkingTextEffect(float aLifeLength, Vector2 aPosition, SpriteFont aFont, string aText,float aBlinkFrequency)
        {
            myLifeLength = aLifeLength;
            myPosition = aPosition;
            myFont = aFont;
            myText = aText;
            myBlinkFrequency = aBlinkFrequency;
            // Time between toggles: a frequency of 2 toggles every 0.5 seconds. A frequency of 0
            // makes this infinite in float division, so the text never toggles and stays visible.
            myBlinkTime = 1.0f / myBlinkFrequency;
            myIsVisibleFlag = true;
            myBlinkElapsedTime = 0.0f;
        }

        public bool Update(float aElapsedTime)
        {
            myElapsedTime += aElapsedTime;

            // The finishing call returns before drawing, so nothing is shown on that last frame.
            if (myElapsedTime > myLifeLength)
            {
                return true;
            }

            myBlinkElapsedTime += aElapsedTime;

            if (myBlinkElapsedTime > myBlinkTime)
            {
                // Subtracting the period instead of zeroing the timer keeps the overshoot, so the
                // toggles do not drift later over time.
                myBlinkElapsedTime -= myBlinkTime;
                myIsVisibleFlag = !myIsVisibleFlag; 
            }
            
            //Om BlinkingTextEffect behöver synas
            if (myIsVisibleFlag)
            {
                //Draw the outline text
                Core.Instance.myLogicRenderer.myDebugRenderer.DrawText(myPosition + new Vector2(1, 0),
                    myText, myFont, Color.Black);

                //Draw the outline text
                Core.Instance.myLogicRenderer.myDebugRenderer.DrawText(myPosition + new Vector2(0, 1),
                    myText, myFont, Color.Black);

                //Draw the outline text
                Core.Instance.myLogicRenderer.myDebugRenderer.DrawText(myPosition + new Vector2(-1, 0),
                    myText, myFont, Color.Black);

                //Draw the outline text
                Core.Instance.myLogicRenderer.myDebugRenderer.DrawText(myPosition + new Vector2(0, -1),
                    myText, myFont, Color.Black);

                //Draw the foreground text
                Core.Instance.myLogicRenderer.myDebugRenderer.DrawText(myPosition, myText, myFont, Color.White);
            }


            return false;
        }

        public bool IsParalell()
        {
            return true;
        }
        public bool ShouldClear()
        {
            return false;
        }
        public void Clear()
        {
            
        }
    }
}
