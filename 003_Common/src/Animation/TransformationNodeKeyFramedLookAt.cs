/*
 * Animates a view matrix from look-at key frames: the eye position and the target are each
 * linearly interpolated between the frames around the elapsed time and turned into a matrix with
 * Matrix.CreateLookAt and a fixed up vector. Both overrides of the base node go through the same
 * lookup, so times before the first frame use the first frame and times after the last use the
 * last.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Common.Animation
{
    public class TransformationNodeKeyFramedLookAt : TransformationNode
    {
        public List<Common.Animation.LookAtKeyFrame> myKeyFrames;
        
        /// <summary>
        /// Needs a non-null, non-empty key frame list; the default constructor leaves it null.
        /// </summary>
        Matrix GetTransformationForTime(double aElapsedTime)
        {
            for (int i = 0; i < myKeyFrames.Count; i++)
            {
                LookAtKeyFrame kf = myKeyFrames[i];
                if (kf.myTime >= aElapsedTime)
                {
                    if (i == 0)
                        return Matrix.CreateLookAt(kf.myPosition, kf.myLookAtPosition, Vector3.Up);
                    // Frames at times 0 and 4 with elapsed time 1 give a blend of 0.25 toward the
                    // later frame.
                    float lerpamt = (float)((aElapsedTime - myKeyFrames[i - 1].myTime) / (kf.myTime - myKeyFrames[i - 1].myTime));

                    Vector3 pos = Vector3.Lerp(myKeyFrames[i - 1].myPosition, kf.myPosition, lerpamt);
                    Vector3 lookat = Vector3.Lerp(myKeyFrames[i - 1].myLookAtPosition, kf.myLookAtPosition, lerpamt);

                    return Matrix.CreateLookAt(pos, lookat, Vector3.Up);
                    
                }
            }
            return Matrix.CreateLookAt(myKeyFrames[myKeyFrames.Count - 1].myPosition, myKeyFrames[myKeyFrames.Count - 1].myLookAtPosition, Vector3.Up);
        }

        public override Matrix GetTransformation(double aElapsedTime)
        {
            return GetTransformationForTime(aElapsedTime);
        }

        public override void TransformWith(ref Matrix aMatrixToBeTransformed,
                                      double aElapsedTime)
        {
            aMatrixToBeTransformed = (GetTransformationForTime(aElapsedTime)) * aMatrixToBeTransformed;
        }


        public TransformationNodeKeyFramedLookAt()
        {
            myKeyFrames = null;
        }

        public TransformationNodeKeyFramedLookAt(TimeSpan aDuration, List<LookAtKeyFrame> someKeyframes)
        {
            myDuration = aDuration;
            myKeyFrames = someKeyframes;
        }




    }
}
