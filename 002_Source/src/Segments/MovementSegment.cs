/*
 * Records a straight movement between two positions over a span of frames, along with a direction
 * and an in-air flag. A new segment starts and ends on the current frame. Merge extends it with a
 * following segment that matches it, and Truncate cuts it back, interpolating the end position to
 * fit.
 */
using Microsoft.Xna.Framework;
using System;

namespace EuphoriaGame.Segments
{
    [Serializable]
    public class MovementSegment : Segment
    {
        public Vector3 myDirection;
        public Vector3 myStartPosition;
        public Vector3 myEndPosition;
        public bool mysIsInAirFlag;

        /// <summary>
        /// Does the same as the full constructor, so an existing instance can be reused.
        /// </summary>
        public void Setup(Vector3 aDirection, bool asIsInAirFlag, Vector3 aStartPosition, Vector3 aEndPosition)
        {
            myStartPosition = aStartPosition;
            myEndPosition = aEndPosition;
            myDirection = aDirection;
            mysIsInAirFlag = asIsInAirFlag;
            myStartFrame = Common.Root.Instance.myCurrentFrame;
            myEndFrame = Common.Root.Instance.myCurrentFrame;
            myElapsedFrames = 0;
        }

        public MovementSegment() {}

        public MovementSegment(Vector3 aDirection, bool asIsInAirFlag, Vector3 aStartPosition, Vector3 aEndPosition)
        {
            myStartPosition = aStartPosition;
            myEndPosition = aEndPosition;
            myDirection = aDirection;
            mysIsInAirFlag = asIsInAirFlag;
            myStartFrame = Common.Root.Instance.myCurrentFrame;
            myEndFrame = Common.Root.Instance.myCurrentFrame;
            myElapsedFrames = 0;
        }

        /// <summary>
        /// Merges only another MovementSegment with the same direction and air flag that starts on
        /// this segment's end frame or the frame after. For example, 10–20 merged with 21–30
        /// becomes 10–30, with 20 elapsed frames and the other segment's end position.
        /// </summary>
        public override bool Merge(Segment aSegment)
        {
            var tMovementSegment = aSegment as MovementSegment;
            if (tMovementSegment == null)
            {
                return false;
            }

            if (myEndFrame != tMovementSegment.myStartFrame && myEndFrame != tMovementSegment.myStartFrame - 1)
            {
                return false;
            }

            if (myDirection != tMovementSegment.myDirection)
            {
                return false;
            }

            if (mysIsInAirFlag != tMovementSegment.mysIsInAirFlag)
            {
                return false;
            }

            myEndPosition = tMovementSegment.myEndPosition;
            myEndFrame = tMovementSegment.myEndFrame;
            myElapsedFrames = myEndFrame - myStartFrame;
            return true;
        }

        /// <summary>
        /// Ends the segment on the frame before aTime and moves the end position along the line in
        /// proportion. For example, frames 10–20 from (0,0,0) to (10,0,0) truncated at 16 become
        /// 10–15 with end (5,0,0), since alpha = (15−10)/(20−10) = 0.5.
        /// </summary>
        public override void Truncate(int aTime)
        {
            aTime--;
            float tAlpha = (float)(aTime - myStartFrame) / (float)((myEndFrame) - myStartFrame);
            myEndPosition = Vector3.Lerp(myStartPosition, myEndPosition, tAlpha);
            myEndFrame = aTime;
            myElapsedFrames = myEndFrame - myStartFrame;
        }
    }
}
