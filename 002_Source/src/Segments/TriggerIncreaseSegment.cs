/*
 * Marks a trigger increase as a zero-length segment at the current frame and carries no other
 * data. It never merges with another segment and ignores truncation.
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
    class IncreaseTriggerSegment : Segment
    {
        public IncreaseTriggerSegment()
        {
            myStartFrame = Common.Root.Instance.myCurrentFrame;
            myElapsedFrames = 0;
            // Start equals end, so Contained is true only for this frame.
            myEndFrame = Common.Root.Instance.myCurrentFrame;
        }

        public override bool Merge(Segment aSegment)
        {
            return false;
        }

        public override void Truncate(int aTime)
        {
        }
    }
}
