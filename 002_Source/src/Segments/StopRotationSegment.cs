/*
 * A zero-length segment stamped at the current frame that records a rotation target and a
 * rotation; it never merges with another segment and ignores truncation.
 */
using System;
using Common;
using Nemesis3D;
using Microsoft.Xna.Framework;

namespace EuphoriaGame.Segments
{
    [Serializable]
    class StopRotationSegment : Segment
    {
        public RotTarget myRotTarget;

        public Vector3 myRotation;
        public StopRotationSegment(RotTarget aTarget, Vector3 aRotation)
        {
            myStartFrame = Common.Root.Instance.myCurrentFrame;
            myElapsedFrames = 0;
            myEndFrame = Common.Root.Instance.myCurrentFrame;
            myRotation = aRotation;
            myRotTarget = aTarget;
        }
        /// <summary>
        /// Returning false keeps each stop as its own segment.
        /// </summary>
        public override bool Merge(Segment aSegment)
        {
            return false;
        }
        public override void Truncate(int aTime)
        {

        }
    }

}
