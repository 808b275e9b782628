/*
 * Animates a transform from rotation-and-position keyframes sorted by myTime. GetFrame
 * binary-searches for the keyframe at or before a time. GetTransformationForTime blends that
 * keyframe with the next one, slerping rotation and lerping position, and both public transform
 * methods use that blend.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Common.Animation{
    public class TransformationNodeKeyframedQuartenion : TransformationNode
    {
        public TransformationNodeKeyframedQuartenion()
        {
            myKeyFrames = null;
        }

        public TransformationNodeKeyframedQuartenion(TimeSpan aDuration, List<QuarternionAnimationKeyFrame> someKeyframes)
        {
            myDuration = aDuration;
            myKeyFrames = someKeyframes;
        }

        public int GetFrame(float aTime)
        {
            // Returns the last keyframe index whose myTime is at or before aTime. A time before
            // the first keyframe gives 0, and one after the last gives the last index.
            return findIndex(0, myKeyFrames.Count - 1, aTime);
        }
        /// <summary>
        /// Recursive binary search over [aStart, aEnd]. With times 0, 1, 2 and aFrame 1.5, mid 1
        /// qualifies, so the search moves to [2,2]; time 2 is too late, the range empties to [2,1],
        /// and Math.Max returns 1.
        /// </summary>
        private int findIndex(int aStart, int aEnd, float aFrame)
        {

            if (aStart == aEnd && myKeyFrames[aStart].myTime <= aFrame)
            {
                return aStart;
            }

            if (aStart > aEnd)
            {
                return Math.Max(aEnd, 0);
            }
            int mid = (aStart + aEnd) / 2;
            if (myKeyFrames[mid].myTime <= aFrame)
            {
                return findIndex(mid + 1, aEnd, aFrame);
            }

            return findIndex(aStart, mid - 1, aFrame);
        }

        public List<QuarternionAnimationKeyFrame> myKeyFrames;
        

        private Matrix GetTransformationForTime(double aElapsedTime)
        {
            for (int i = GetFrame((float)aElapsedTime)+1; i < myKeyFrames.Count; i++)
            {
                QuarternionAnimationKeyFrame next = myKeyFrames[i];
                if (next.myTime >= aElapsedTime)
                {
                    // Fraction of the way between the two keyframes: times 1 and 3 at elapsed 2
                    // give 0.5.
                    float lerpValue = (float)((aElapsedTime - myKeyFrames[i - 1].myTime) / (next.myTime - myKeyFrames[i - 1].myTime));
                    Matrix createdMatrix = Matrix.CreateFromQuaternion(Quaternion.Slerp(myKeyFrames[i - 1].myTransform, next.myTransform, lerpValue));
                    createdMatrix.Translation = Vector3.Lerp(myKeyFrames[i - 1].myPosition, next.myPosition, lerpValue);
                    return createdMatrix;
                }
            }

            // Reached when no later keyframe exists, so times past the end hold the last
            // keyframe's pose.
            return myKeyFrames[myKeyFrames.Count - 1].GetMatrix();
        }

        public override Matrix GetTransformation(double aElapsedTime)
        {
            return GetTransformationForTime(aElapsedTime);
        }

        public override void TransformWith(ref Matrix aMatrixToBeTransformed, double aElapsedTime)
        {
            // Multiplying on the left applies the keyframe transform before the incoming matrix
            // under XNA's row-vector convention.
            aMatrixToBeTransformed = GetTransformationForTime(aElapsedTime) * aMatrixToBeTransformed;
        }
    }
}
