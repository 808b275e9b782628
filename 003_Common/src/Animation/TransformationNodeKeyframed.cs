/*
 * Stores a node's transform as a list of timed matrices, sorted by time in milliseconds, and
 * answers a time with the matrix of one keyframe, without blending. GetFrame binary-searches a
 * starting index. GetTransformationForTime then scans forward from that index to the first
 * keyframe at or after the time, and falls back to the last keyframe. Both overrides go through
 * that scan.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using System;

namespace Common.Animation
{
    public class TransformationNodeKeyframed : TransformationNode
    {
        public List<AnimationKeyFrame> myKeyFrames;

        public int GetFrame(float aTime)
        {
            return (findIndex(0, myKeyFrames.Count - 1, aTime));
        }

        /// <summary>
        /// Recursive search that moves right past keyframes at or before aFrame. Example with times
        /// 0, 100, 200, 300 and aFrame 150: range 0-3 checks index 1 (100 ≤ 150), range 2-3 checks
        /// index 2 (200 &gt; 150), and range 2-1 returns 2.
        /// </summary>
        private int findIndex(int aStart, int aEnd, float aFrame)
        {
            if (aStart == aEnd)
                return (aStart);
            if (aStart >= aEnd)
                return (aStart);

            int lMiddle = (aStart + aEnd) / 2;
            if (myKeyFrames[lMiddle].myTime <= aFrame)
                return findIndex(lMiddle + 1, aEnd, aFrame);
            return findIndex(aStart, lMiddle - 1, aFrame);
        }

        Matrix GetTransformationForTime(double aElapsedTime)
        {
            for (int lCurrentKeyFrame = GetFrame((float)aElapsedTime); lCurrentKeyFrame < myKeyFrames.Count; lCurrentKeyFrame++)
            {
                AnimationKeyFrame lKeyFrame = myKeyFrames[lCurrentKeyFrame];

                if (lKeyFrame.myTime >= aElapsedTime)
                {
                    return lKeyFrame.myTransform;
                }
            }
            // Times past the last keyframe keep its matrix, which means the list needs at least
            // one keyframe.
            return myKeyFrames[myKeyFrames.Count - 1].myTransform;
        }

        public override Matrix GetTransformation(double aElapsedTime)
        {
            return GetTransformationForTime(aElapsedTime);
        }

        public override void TransformWith(ref Matrix aMatrixToBeTransformed, double aElapsedTime)
        {
            // The keyframe matrix goes on the left, so it is applied before the incoming matrix.
            aMatrixToBeTransformed = GetTransformationForTime(aElapsedTime) * aMatrixToBeTransformed;
        }

        public TransformationNodeKeyframed()
            : base()
        {
            myKeyFrames = null;
        }

        public TransformationNodeKeyframed(TimeSpan aDuration, List<AnimationKeyFrame> someKeyframes)
        {
            myDuration = aDuration;
            myKeyFrames = someKeyframes;
        }
    }

    public class AnimationKeyFrame
    {
        public double myTime;
        public Matrix myTransform;
        public AnimationKeyFrame(TimeSpan aTime, Matrix aTransform)
        {
            // Times are stored in milliseconds, so elapsed times passed to the node must use the
            // same unit.
            myTime = aTime.TotalMilliseconds;
            myTransform = aTransform;
        }
        private AnimationKeyFrame()
        {
        }
    }
}
