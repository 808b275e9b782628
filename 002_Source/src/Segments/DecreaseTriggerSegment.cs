/*
 * Zero-length segment: its constructor puts start and end on the current frame with no elapsed
 * frames. Merge always declines to combine it with another segment, and Truncate does nothing.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using System.Xml.Serialization;

namespace EuphoriaGame.Segments
{
    [Serializable]
    class DecreaseTriggerSegment : Segment
    {
        

        public DecreaseTriggerSegment()
        {
            myStartFrame = Common.Root.Instance.myCurrentFrame;
            myElapsedFrames = 0;
            myEndFrame = Common.Root.Instance.myCurrentFrame;
        }

        /// <summary>
        /// Returning false keeps every instance separate.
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
