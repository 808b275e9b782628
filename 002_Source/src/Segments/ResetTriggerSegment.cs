/*
 * Records a zero-length segment at the current frame. The segment refuses every merge and ignores
 * truncation.
 */
using System;

namespace EuphoriaGame.Segments
{
    [Serializable()]
    class ResetTriggerSegment : Segment
    {
        public ResetTriggerSegment()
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
