/*
 * Records a key pickup as a zero-length segment stamped with the current frame and the key name;
 * Merge always declines and Truncate does nothing.
 */
using System;
using Microsoft.Xna.Framework;
using Common;
using EuphoriaGame;
using Nemesis3D;

namespace EuphoriaGame.Segments
{
    [Serializable]
    class PickupKeySegment : Segment
    {

        public string myKey;

        public PickupKeySegment(string aKey)
        {
            myStartFrame = Common.Root.Instance.myCurrentFrame;
            myElapsedFrames = 0;
            myEndFrame = Common.Root.Instance.myCurrentFrame;
            myKey = aKey;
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
