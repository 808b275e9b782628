/*
 * Base for recorded events kept as an inclusive frame range on the root's frame counter;
 * subclasses decide how another segment merges into this one and how truncation applies.
 */
using Common;
using EuphoriaGame;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using System;

namespace EuphoriaGame.Segments
{
    [System.Serializable]
    public abstract class Segment
    {
        public int myStartFrame;
        public int myEndFrame;
        public int myElapsedFrames;
        public float GetStartTime()
        {
            // Converts the start frame to seconds using the root's per-frame time.
            return myStartFrame * Common.Root.Instance.myFrameTime;
        }
        public abstract bool Merge(Segment aSegment);
        public abstract void Truncate(int aFrame);
        public bool Contained(int aFrame)
        {
            // Both ends are inclusive, so a zero-length segment still contains its own frame.
            if (aFrame >= myStartFrame && aFrame <= myEndFrame)
            {
                return true;
            }
            return false;
        }
    }
}
