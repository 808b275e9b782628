/*
 * Samples a float curve stored as time-ordered key frames by linear interpolation between the
 * frames around a time, holding the first value before the start and the last value after the end.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;


namespace Common.Animation
{
    public class ValueKeyFrame
    {
        /// <summary>
        /// Left out of content serialization, so loaded frames keep time 0 unless code sets it.
        /// </summary>
        [ContentSerializerIgnore]
        public double myTime;

        public float myValue;
        public ValueKeyFrame()
        {
            myTime = 0;
            myValue = 0;
        }
        public ValueKeyFrame(double aTime, float aValue)
        {
            myTime = aTime;
            myValue = aValue;
        }
    }

    public class AnimationCurve
    {
        [ContentSerializerIgnore]
        public float myDuration;

        public List<Common.Animation.ValueKeyFrame> myKeyFrames = new List<ValueKeyFrame>();

        public AnimationCurve()
        {

        }

        public AnimationCurve(List<ValueKeyFrame> someKeyFrames)
        {
            myKeyFrames = someKeyFrames;
            // Needs at least one frame; the last frame's time becomes the duration.
            myDuration = (float)myKeyFrames[myKeyFrames.Count - 1].myTime;
        }

        public float GetValueForTime(double aElapsedTime)
        {
            for (int i = 0; i < myKeyFrames.Count; i++)
            {
                ValueKeyFrame kf = myKeyFrames[i];
                // Frames (0, 0) and (2, 10) at time 1 stop here at index 1 and give lerp(0, 10,
                // 0.5) = 5.
                if (kf.myTime >= aElapsedTime)
                {
                    if (i == 0)
                        return kf.myValue;
                    float lerpamt = (float)((aElapsedTime - myKeyFrames[i - 1].myTime) / (kf.myTime - myKeyFrames[i - 1].myTime));
                    return MathHelper.Lerp(myKeyFrames[i - 1].myValue, kf.myValue, lerpamt);

                }
            }
            return myKeyFrames[myKeyFrames.Count - 1].myValue;
        }
    }

}
