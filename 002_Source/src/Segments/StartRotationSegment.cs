/*
 * Records a rotation and its RotTarget as a zero-length segment at the frame it is created. It
 * refuses merges, and truncation does nothing to it.
 */
using System;
using Common;
using Microsoft.Xna.Framework;
using Nemesis3D;

namespace EuphoriaGame.Segments
{
    [Serializable]
    class StartRotationSegment : Segment
    {
        public Vector3 myRotation;
        public RotTarget myRotTarget;

        public StartRotationSegment(RotTarget aTarget, Vector3 aRotation)
        {
            myStartFrame = Common.Root.Instance.myCurrentFrame;
            myElapsedFrames = 0;
            myEndFrame = Common.Root.Instance.myCurrentFrame;
            myRotation = aRotation;
            myRotTarget = aTarget;
        }

        /// <summary>
        /// Returning false keeps each rotation start as its own segment.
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
