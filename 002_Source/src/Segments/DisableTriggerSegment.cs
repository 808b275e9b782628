/*
 * A zero-length segment stamped at the current frame with no data of its own. It never merges, and
 * truncation leaves it unchanged.
 */
using System;
using Common;
using Microsoft.Xna.Framework;

namespace EuphoriaGame.Segments
{
    [Serializable]
    public class DisableTriggerSegment : Segment
    {
      
        public DisableTriggerSegment()
        {
            // Start and end are the same frame, so the segment covers a single instant.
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
