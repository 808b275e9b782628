/*
 * Records an entity's animation playback as a frame range that starts at the current frame.
 * Forward playback runs from zero to the animation length. Reversed playback runs from the current
 * timestamp back to zero.
 */
using Common;
using EuphoriaGame;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using System;

namespace EuphoriaGame.Segments
{
    [System.Serializable]
    class PlayAnimationSegment : Segment
    {
        public bool myIsReversedFlag;
        public float myAnimationStartTime;
        public float myAnimationElapsedTime;
        public float myAnimationEndTime;

        public PlayAnimationSegment(GameObject_Entity aEntity, bool aIsReversedFlag)
        {
            myIsReversedFlag = aIsReversedFlag;
            myStartFrame = Common.Root.Instance.myCurrentFrame;

            if (!aIsReversedFlag)
            {
                // The length in seconds divided by seconds per frame gives a truncated frame
                // count, e.g. 2.0 s at 1/60 s per frame gives 120 frames. The start and end values
                // then hold frame counts, while myAnimationElapsedTime keeps seconds.
                myElapsedFrames = (int)(aEntity.GetAnimationLength() / Common.Root.Instance.myFrameTime);
                myAnimationElapsedTime = aEntity.GetAnimationLength();
                myAnimationStartTime = 0;
                myAnimationEndTime = myElapsedFrames;
            }
            else
            {
                myAnimationElapsedTime = aEntity.GetAnimationTimeStamp();
                myElapsedFrames = (int)(aEntity.GetAnimationTimeStamp() / Common.Root.Instance.myFrameTime);
                myAnimationStartTime = myElapsedFrames;
                myAnimationEndTime = 0;
            }
            myEndFrame = Common.Root.Instance.myCurrentFrame + myElapsedFrames;

        }

        public override bool Merge(Segment aSegment)
        {
            PlayAnimationSegment playAnim = aSegment as PlayAnimationSegment;
            if (playAnim == null)
            {
                return false;
            }

            // An incoming segment that started earlier returns true and leaves this one unchanged.
            if (playAnim.myStartFrame < myStartFrame)
            {
                return true;
            }

            // A later segment that starts before this one ends cuts it short by interpolating the
            // end at the fraction already played. For example, with start 0, end 120 and 120
            // frames elapsed, a new segment 30 frames in gives an end of 30 and a 30-frame range.
            // The zero check avoids dividing by zero.
            if (myEndFrame > playAnim.myStartFrame && myElapsedFrames != 0)
            {
                myAnimationEndTime = MathHelper.Lerp(myAnimationStartTime, myAnimationEndTime, (float)(playAnim.myStartFrame - myStartFrame) / myElapsedFrames);

                myEndFrame = playAnim.myStartFrame;
                myElapsedFrames = myEndFrame - myStartFrame;
            }
            return false;
        }

        public override void Truncate(int aTime)
        {
        }
    }
}
