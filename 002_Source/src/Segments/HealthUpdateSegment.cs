/*
 * Records a health change as a zero-length segment at the current frame. Its start and end frames
 * are equal and its elapsed frames are zero, so Contained matches only that frame. It never merges
 * with another segment and ignores truncation.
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
    class HealthUpdateSegment : Segment
    {
        public int myHealthChange;

        public HealthUpdateSegment(int aHealthChange)
        {
            myStartFrame = Common.Root.Instance.myCurrentFrame;
            myElapsedFrames = 0;
            myEndFrame = Common.Root.Instance.myCurrentFrame;

            myHealthChange = aHealthChange;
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
