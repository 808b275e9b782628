/*
 * Stores an animation key frame as a rotation quaternion plus a separate position and rebuilds the
 * matrix from those two parts; a second class holds a list of color grading key frames.
 */
using System;
using Microsoft.Xna.Framework;

namespace Common.Animation
{
    public class QuarternionAnimationKeyFrame
    {
        public double myTime;
        public Quaternion myTransform;
        public Vector3 myPosition;
        public QuarternionAnimationKeyFrame(TimeSpan aTime, Quaternion aTransform, Vector3 aPosition)
        {
            // Time is kept in milliseconds.
            myTime = aTime.TotalMilliseconds;
            myTransform = aTransform;
            myPosition = aPosition;
        }

        /// <summary>
        /// Splits the source frame's matrix into its translation and a quaternion made from it; the
        /// time is copied as is.
        /// </summary>
        public QuarternionAnimationKeyFrame(AnimationKeyFrame aKeyFrame)
        {
            myTime = aKeyFrame.myTime;
            myPosition = aKeyFrame.myTransform.Translation;
            myTransform = Quaternion.CreateFromRotationMatrix(aKeyFrame.myTransform);
        }

        QuarternionAnimationKeyFrame()
        {
        }

        public Matrix GetMatrix()
        {
            Matrix m = Matrix.CreateFromQuaternion(myTransform);
            m.Translation = myPosition;
            return m;
        }
    }

    public class AnimatedColorGradingData
    {
        public System.Collections.Generic.List<ColorGradingKeyFrame> myKeyFrames = new System.Collections.Generic.List<ColorGradingKeyFrame>();

    }

}
