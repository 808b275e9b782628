/*
 * A zero-length segment stamped at the current frame that carries a rotation and its RotTarget. It
 * never merges with another segment, and truncation leaves it unchanged.
 */
using System;
using Common;
using Microsoft.Xna.Framework;

namespace EuphoriaGame.Segments
{
    [Serializable]
    class ControllerActionSegment : Segment
    {
        /// <summary>
        /// Public and not set by the constructor, so callers assign these after creating the
        /// segment.
        /// </summary>
        public RotTarget myRotTarget;
        public Vector3 myRotation; 
        
        public ControllerActionSegment()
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
