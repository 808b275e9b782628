/*
 * A keyframe holding a time, a position and a point to look at. The parameterless constructor
 * zeroes all three, and the other constructor copies its arguments.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Common.Animation
{
    public class LookAtKeyFrame
    {
        public double myTime;
        public Vector3 myPosition;
        public Vector3 myLookAtPosition;

        public LookAtKeyFrame()
        {
            myTime = 0;
            myPosition = Vector3.Zero;
            myLookAtPosition = Vector3.Zero;
        }

        public LookAtKeyFrame(double aTime, Vector3 aPosition, Vector3 aLookAtPosition)
        {
            myTime = aTime;
            myPosition = aPosition;
            myLookAtPosition = aLookAtPosition;
        }
    }
}
