/*
 * Creates a segment that starts and ends on the current frame. The segment declines to merge and
 * does nothing when truncated.
 */
using System;

namespace EuphoriaGame.Segments
{
    [Serializable()]
    class StopPlatformSegment : Segment
    {
        public StopPlatformSegment()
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
