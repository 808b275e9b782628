/*
 * Frame-stamped segment records. EnableTriggerSegment marks a single frame and never merges.
 * ControllerSegment stores a velocity and an in-air flag, and it can absorb a following segment
 * with equal values, so one growing span replaces many.
 */
using System;
using Microsoft.Xna.Framework;

namespace EuphoriaGame.Segments
{
    [Serializable]
    public class EnableTriggerSegment : Segment
    {
        public EnableTriggerSegment()
            : base()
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

    [Serializable]
    class ControllerSegment : Segment
    {
        public Vector3 myVelocity;
        public bool mysIsInAirFlag;

        public ControllerSegment() : base()
        {
        }

        public void Setup(Vector3 aVelocity, bool asIsInAirFlag)
        {
            myVelocity = aVelocity;
            mysIsInAirFlag = asIsInAirFlag;
            myStartFrame = Common.Root.Instance.myCurrentFrame;
            myEndFrame = myStartFrame;
            myElapsedFrames = 0;
        }

        public ControllerSegment(Vector3 aVelocity, bool asIsInAirFlag)
            : base()
        {
            myVelocity = aVelocity;
            mysIsInAirFlag = asIsInAirFlag;
            myStartFrame = Common.Root.Instance.myCurrentFrame;
            myEndFrame = Common.Root.Instance.myCurrentFrame;
            myElapsedFrames = 0;
        }

        public override bool Merge(Segment aSegment)
        {
            ControllerSegment tSegment = aSegment as ControllerSegment;
            if (tSegment == null)
            {
                return false;
            }

            // Merging requires adjacency: the next segment must start on this one's end frame or
            // on the frame after it, otherwise it is kept separate.
            if (myEndFrame != tSegment.myStartFrame &&
                myEndFrame != tSegment.myStartFrame - 1)
            {
                return false;
            }

            if (myVelocity != tSegment.myVelocity ||
                mysIsInAirFlag != tSegment.mysIsInAirFlag)
            {
                return false;
            }

            // Example: this spans frames 10 to 12, and the other starts and ends at 13 with equal
            // values, giving end 13 and elapsed 3.
            myEndFrame = tSegment.myEndFrame;
            myElapsedFrames = myEndFrame - myStartFrame;
            return true;
        }

        public override void Truncate(int aFrame)
        {
            // The span ends just before aFrame: start 10 truncated at 15 gives end 14 and elapsed
            // 4, and an aFrame at or before the start gives a negative elapsed count.
            myEndFrame = aFrame - 1;
            myElapsedFrames = myEndFrame - myStartFrame;
        }
    }
}
