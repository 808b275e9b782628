/*
 * Draws an image that slides from a start position to an end position. After the delay it moves
 * linearly over the animation time and then stays at the end position. It draws on every Update
 * until Terminate is called. After that, the next Update still draws once and then returns true to
 * signal completion.
 */
using EuphoriaGame;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;


namespace EuphoriaGame.TimedEffects
{
    public class AnimatedImageEffect : TimedEffect
    {
        private Texture2D myImage;
        private Vector2 myStartPosition;
        private Vector2 myEndPosition;
        private Vector2 myCurrentPosition;
        private float myAniamtionTime;
        private float myElapsedTime;
        private bool myIsFinished;
        private float myDelayTime;
        private Color myColor;

        public AnimatedImageEffect(Texture2D aImage, float aTime, Vector2 aStartPosition, Vector2 aEndPosition, float aDelay, Color aColor)
        {
            myImage = aImage;
            myAniamtionTime = aTime;
            myStartPosition = aStartPosition;
            myEndPosition = aEndPosition;
            myElapsedTime = 0;
            myDelayTime = aDelay;
            myColor = aColor;
        }

        public void Terminate()
        {
            myIsFinished = true;
        }

        public bool Update(float aElapsedTime)
        {
            myElapsedTime += aElapsedTime;
            // Progress is clamped to 0..1. With a delay of 0.5 and a time of 2, at 1.5 s elapsed
            // the factor is (1.5 - 0.5) / 2 = 0.5, which is halfway; before the delay ends it
            // stays 0.
            myCurrentPosition = Vector2.Lerp(myStartPosition, myEndPosition, (float)Math.Max(0, Math.Min(1.0, (myElapsedTime - myDelayTime) / myAniamtionTime)));
            Nemesis3D.Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(myCurrentPosition, new Vector2(myImage.Width, myImage.Height), myImage, myColor);

            // The effect ends only through Terminate; reaching the end position alone does not
            // finish it.
            if (myIsFinished)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true unconditionally, while ShouldClear returns false and Clear does nothing.
        /// </summary>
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
