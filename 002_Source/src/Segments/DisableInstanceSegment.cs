/*
 * Marks a single frame, the current one, as a segment with zero length. It never merges with
 * another segment, and truncating it has no effect.
 */
using System;
using Nemesis3D;

namespace EuphoriaGame.Segments
{
    [Serializable()]
    class DisableInstanceSegment : Segment
    {
        public DisableInstanceSegment()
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
