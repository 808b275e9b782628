/*
 * Records a rotation applied to a named part of an instance, starting at the current frame. Merge
 * lengthens it with a matching later segment, and Truncate moves its end frame, keeping the
 * rotation values as they are.
 */
using Microsoft.Xna.Framework;
using System;

namespace EuphoriaGame.Segments
{
    [Serializable]
    class RotateInstancePartSegment : Segment
    {
        public Vector3 myRelativeRotation;
        public Vector3 myRotation;
        public string myPart;
        public RotTarget myRotTarget;

        /// <summary>
        /// Same assignments as the full constructor, for reuse of an existing instance.
        /// </summary>
        public void Setup(Vector3 aRelativeRotation, string aPart, RotTarget aRotTarget, Vector3 aRotation)
        {
            myRelativeRotation = aRelativeRotation;
            myRotation = aRotation;
            myStartFrame = Common.Root.Instance.myCurrentFrame;
            myEndFrame = Common.Root.Instance.myCurrentFrame;
            myElapsedFrames = 0;
            myPart = aPart;
            myRotTarget = aRotTarget;
        }

        public RotateInstancePartSegment() { }

        public RotateInstancePartSegment(Vector3 aRelativeRotation, string aPart, RotTarget aRotTarget, Vector3 aRotation)
        {
            myRelativeRotation = aRelativeRotation;
            myStartFrame = Common.Root.Instance.myCurrentFrame;
            myEndFrame = Common.Root.Instance.myCurrentFrame;
            myElapsedFrames = 0;
            myPart = aPart;
            myRotation = aRotation;
            myRotTarget = aRotTarget;
        }

        /// <summary>
        /// Merging needs equal relative rotation, rotation, part name (compared by string value)
        /// and rotation target. The other segment may start at most one frame after this one ends.
        /// Only the end frame is taken over. For example, 5–9 merged with 10–14 becomes 5–14.
        /// </summary>
        public override bool Merge(Segment aSegment)
        {
            var tMovementSegment = aSegment as RotateInstancePartSegment;
            if (tMovementSegment == null)
            {
                return false;
            }

            if (myRelativeRotation != tMovementSegment.myRelativeRotation)
            {
                return false;
            }

            if(myRotation != tMovementSegment.myRotation)
            {
                return false;
            }

            if (myPart != tMovementSegment.myPart)
            {
                return false;
            }

            if ((object)myRotTarget != (object)tMovementSegment.myRotTarget)
            {
                return false;
            }

            // Only a gap of more than one frame is refused, so a segment that starts on or before
            // this end frame also passes this test.
            if (aSegment.myStartFrame - myEndFrame > 1)
            {
                return false;
            }

            myEndFrame = tMovementSegment.myEndFrame;
            myElapsedFrames = myEndFrame - myStartFrame;
            return true;
        }

        /// <summary>
        /// Sets the end frame directly to aTime, unlike the movement segment, which ends one frame
        /// earlier.
        /// </summary>
        public override void Truncate(int aTime)
        {
            myEndFrame = aTime;
            myElapsedFrames = myEndFrame - myStartFrame;
        }
    }
}
