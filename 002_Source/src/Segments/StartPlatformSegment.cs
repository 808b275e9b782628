/*
 * Stamps a zero-length segment with the current frame and no other data; Merge always declines and
 * Truncate leaves it as recorded.
 */
using System;
using Microsoft.Xna.Framework;
using Common;
using Common.Triggers;
using EuphoriaGame;
using Nemesis3D;

namespace EuphoriaGame.Segments
{
    [Serializable]
    class StartPlatformSegment : Segment
    {

        public StartPlatformSegment()
        {
            myStartFrame = Common.Root.Instance.myCurrentFrame;
            myElapsedFrames = 0;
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
