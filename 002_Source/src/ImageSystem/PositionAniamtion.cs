/*
 * Moves a 2D position through timed keyframes by linear interpolation, using the same clock and
 * keyframe lookup as the color animation.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace EuphoriaGame.ImageSystem
{
    class PositionAniamtion
    {
        private Vector2 myPosition;
        private List<PositionKeyFrame> myKeyFrames;
        private float myElapsedTime;

        public PositionAniamtion(List<PositionKeyFrame> someKeyFrames)
        {
            myKeyFrames = someKeyFrames;
        }

        public void Play()
        {
            myElapsedTime = 0f;
            // Needs at least one keyframe.
            myPosition = myKeyFrames[0].Position;
        }
        public void Update(float aElapsedTime)
        {
            myElapsedTime += aElapsedTime;
            for (int i = 1; i < myKeyFrames.Count; i++)
            {
                // Keyframe times must ascend. With keys (0,0) at 0 and (100,0) at 1, and the clock
                // at 0.25, the factor is 0.25 and the position becomes (25,0). Once the clock
                // passes the last key nothing updates, so the position keeps its last interpolated
                // value.
                if (myElapsedTime < myKeyFrames[i].Time)
                {
                    myPosition = Vector2.Lerp(
                        myKeyFrames[i - 1].Position,
                        myKeyFrames[i].Position,
                        (myElapsedTime - myKeyFrames[i - 1].Time) / (myKeyFrames[i].Time - myKeyFrames[i - 1].Time));
                    break;
                }
            }
        }
        public Vector2 GetPosition()
        {
            return myPosition;
        }
    }
}
