/*
 * Interpolates a color between timed keyframes. Play resets the clock to the first keyframe's
 * color, Update advances the clock and blends, and GetColor reads the result.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace EuphoriaGame.ImageSystem
{
    class ColorAniamtion
    {
        private List<ColorKeyFrame> myKeyFrames = new List<ColorKeyFrame>();
        private Color myColor;
        private float myElapsedTime;

        public void Play()
        {
            myElapsedTime = 0f;
            // Needs at least one keyframe.
            myColor = myKeyFrames[0].Color;
        }
        public void Update(float aElapsedTime)
        {
            myElapsedTime += aElapsedTime;
            for (int i = 1; i < myKeyFrames.Count; i++)
            {
                // Keyframe times must ascend. The first keyframe later than the clock is blended
                // with the one before it: keys at 0 and 2 with the clock at 0.5 give a factor of
                // 0.25. Past the last key the color holds its last value.
                if (myElapsedTime < myKeyFrames[i].Time)
                {
                    myColor = Color.Lerp(
                        myKeyFrames[i-1].Color,
                        myKeyFrames[i].Color,
                        (myElapsedTime - myKeyFrames[i - 1].Time) / (myKeyFrames[i].Time - myKeyFrames[i - 1].Time));
                    break;
                }
            }
        }
        public Color GetColor()
        {
            return myColor;
        }
    }
}
