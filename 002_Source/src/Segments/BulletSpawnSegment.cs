/*
 * Records one bullet spawn as a serializable segment: its position, direction, type, spawn frame
 * and lifetime in frames.
 */
using System;
using Microsoft.Xna.Framework;

namespace EuphoriaGame.Segments
{
    [Serializable]
    class BulletSpawnSegment : Segment
    {
        public Vector3 myPosition;
        public Vector3 myDirection;
        public int myBulletType;

        public int mySpawnFrame;
        public int myFramesToLive;

        public BulletSpawnSegment(Vector3 aPosition, Vector3 aDirection, int aBulletType, int aSpawnFrame, int someFramesToLive)
        {
            myPosition = aPosition;
            myDirection = aDirection;
            myBulletType = aBulletType;
            mySpawnFrame = aSpawnFrame;
            myFramesToLive = someFramesToLive;

            // Start and end frame are both the current frame, so the segment spans zero frames.
            myStartFrame = Common.Root.Instance.myCurrentFrame;
            myElapsedFrames = 0;
            myEndFrame = Common.Root.Instance.myCurrentFrame;
        }

        /// <summary>
        /// Never merges and never truncates, so each spawn stays a separate, unchanged record.
        /// </summary>
        public override bool Merge(Segment aSegment)
        {
            return false;
        }

        public override void Truncate(int aTime)
        {
            return;
        }
    }
}
