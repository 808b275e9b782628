/*
 * Turns a time into a view matrix by Catmull-Rom interpolation of camera position, look-at point
 * and up vector through a list of key frames. GetTransformation returns the matrix directly, and
 * TransformWith multiplies it in front of a matrix the caller passes in. The key-frame list must
 * be set before either is called, through the two-argument constructor or the public field,
 * because the parameterless constructor leaves it null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;


namespace Common.Animation
{
    /// <summary>
    /// A transformation node that uses KeyFramedLookAt information is used for local animations attached on
    /// character nodes. The transformation contained in this transformation node is applied to the world
    /// matrix for the local animation node.
    /// </summary>
    public class TransformationNodeKeyFramedLookAtCurved : TransformationNode
    {
        public List<CurvedLookAtKeyFrame> myKeyFrames = null;
        
        /// <summary>
        /// Finds the first frame, from index 1 on, whose time stamp is at or after the elapsed
        /// time, and interpolates across the span from the frame before it. The frames are assumed
        /// to be in ascending time order.
        /// </summary>
        private Matrix GetTransformationForTime(double anElapsedTime)
        {
            
            for (int i = 1; i < myKeyFrames.Count; i++)
            {
                CurvedLookAtKeyFrame aNextFrame;
                CurvedLookAtKeyFrame aPrevFrame;

                CurvedLookAtKeyFrame aCurrentFrame = myKeyFrames[i];
                if (i - 1 >= 0)
                {
                    aPrevFrame = myKeyFrames[i - 1];
                }
                else
                {
                    aPrevFrame = aCurrentFrame;
                }
                if (i + 1 < myKeyFrames.Count)
                {
                    aNextFrame = myKeyFrames[i + 1];
                }
                else
                {
                    aNextFrame = aCurrentFrame;
                }
                CurvedLookAtKeyFrame aPrevPrevFrame;
                
                 // From index 2 on, the real frame two places back is used. For the first span, a
                 // point is mirrored before the previous frame instead: previous (0,0,0), current
                 // (1,0,0) and next (3,0,0) give (-2,0,0). Its up vector is copied unchanged.
                 if (i - 1 > 0)
                 {
                     aPrevPrevFrame = myKeyFrames[i - 2];
                 }
                 else
                 {
                     aPrevPrevFrame = new CurvedLookAtKeyFrame(aPrevFrame.myTimeStamp, aPrevFrame.myPosition, aPrevFrame.myLookAtPosition, aPrevFrame.myUpVector);
                     aPrevPrevFrame.myPosition -= aNextFrame.myPosition - aCurrentFrame.myPosition;
                     aPrevPrevFrame.myLookAtPosition -= aNextFrame.myLookAtPosition - aCurrentFrame.myLookAtPosition;
                 }
                 if (aCurrentFrame.myTimeStamp >= anElapsedTime)
                 {
                     // Fraction of the way through the span: previous at 2.0 s, current at 4.0 s
                     // and elapsed 3.0 s give 0.5.
                     float aU = (float)((anElapsedTime - aPrevFrame.myTimeStamp) / (aCurrentFrame.myTimeStamp - aPrevFrame.myTimeStamp));
                     Vector3 aPosition = Vector3.CatmullRom(aPrevPrevFrame.myPosition, aPrevFrame.myPosition, aCurrentFrame.myPosition, aNextFrame.myPosition, aU);
                     Vector3 aLookAtPosition = Vector3.CatmullRom(aPrevPrevFrame.myLookAtPosition, aPrevFrame.myLookAtPosition, aCurrentFrame.myLookAtPosition, aNextFrame.myLookAtPosition, aU);
                     Vector3 aTargetDir = Vector3.Normalize(aLookAtPosition - aPosition);
                     Vector3 aUpVector = Vector3.Normalize(Vector3.CatmullRom(aPrevPrevFrame.myUpVector, aPrevFrame.myUpVector, aCurrentFrame.myUpVector, aNextFrame.myUpVector, aU));
                     // Rebuilds up from the right vector and the view direction, so up is exactly
                     // perpendicular to the view after interpolation has bent it.
                     Vector3 aRightVector = Vector3.Normalize(Vector3.Cross(aTargetDir, aUpVector));
                     aUpVector = Vector3.Cross(aRightVector, aTargetDir);
                     return Matrix.CreateLookAt(aPosition, aLookAtPosition, aUpVector);
                 }
            }

            // Past the last time stamp, or with fewer than two frames, the last frame's pose is
            // held, using world up instead of its stored up vector.
            return Matrix.CreateLookAt(myKeyFrames[myKeyFrames.Count-1].myPosition, myKeyFrames[myKeyFrames.Count - 1].myLookAtPosition, Vector3.Up);
        }
        public override Matrix GetTransformation(double aElapsedTime)
        {
            return GetTransformationForTime(aElapsedTime);
        }

        public override void TransformWith(ref Matrix aMatrixToBeTransformed, double aElapsedTime)
        {
            // Under XNA's row-vector convention, the key-framed matrix is applied before the
            // matrix passed in.
            aMatrixToBeTransformed = GetTransformationForTime(aElapsedTime) * aMatrixToBeTransformed;
        }

        public TransformationNodeKeyFramedLookAtCurved()
        {
            myKeyFrames = null;
        }
        public TransformationNodeKeyFramedLookAtCurved(TimeSpan aDuration, List<CurvedLookAtKeyFrame> someKeyFrameData)
        {
            myDuration = aDuration;
            myKeyFrames = someKeyFrameData;
        }

    }
}
