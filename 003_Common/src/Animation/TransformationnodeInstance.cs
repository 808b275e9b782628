/*
 * Keeps per-instance playback state (elapsed time, playing flag, reversed flag) and an override
 * matrix for a TransformationNode, and asks the node for its transform at the instance's time.
 * Update moves the time forward or backward. For looping nodes it wraps the time; for non-looping
 * nodes it clamps the time and stops playback. Looping nodes start playing as soon as the instance
 * is created.
 */
namespace Common.Animation
{
    using Microsoft.Xna.Framework;

    public class TransformationNodeInstance
    {
        /// <summary>
        /// Combined with the node's transform on every query; it starts as identity, so it has no
        /// effect until set.
        /// </summary>
        public Matrix myOverRide = Matrix.Identity;
        public TransformationNode myTransformationNode;
        public double myElapsedTime;
        public bool myIsPlayingFlag;
        private bool mysIsReversedFlag;

        public TransformationNodeInstance(TransformationNode aTransformationNode)
        {
            myTransformationNode = aTransformationNode;
            if (myTransformationNode.myIsLoopingFlag)
            {
                myIsPlayingFlag = true;
                myElapsedTime = 0;
            }
        }

        public void SetOverRide(Matrix aMatrix)
        {
            myOverRide = aMatrix;
            // Clearing the trivial flag makes TransformWith apply this node instead of skipping
            // it; nothing here sets the flag back.
            myTransformationNode.myIsTrivialFlag = false;
        }

        public void AdjustOverRide(Matrix aMatrix)
        {
            // In XNA's row-vector convention the existing override is applied first and aMatrix
            // second.
            myOverRide = myOverRide * aMatrix;
            myTransformationNode.myIsTrivialFlag = false;
        }

        public bool IsAnimated()
        {
            return myIsPlayingFlag;
        }

        public void PlayAnimation(float aStartTime, bool aIsReversedFlag)
        {
            myIsPlayingFlag = true;
            myElapsedTime = aStartTime;
            mysIsReversedFlag = aIsReversedFlag;
            // Update(0) wraps or clamps aStartTime right away, so a non-looping node started past
            // its duration stops at the end.
            Update(0);
        }

        public void PlayAnimation()
        {
            myIsPlayingFlag = true;
            myElapsedTime = 0;
            mysIsReversedFlag = false;
        }

        /// <summary>
        /// Keeps the current time, so playback runs backward from where it is now.
        /// </summary>
        public void ReverseAnimation()
        {
            myIsPlayingFlag = true;
            mysIsReversedFlag = true;
        }

        public float GetAnimationTimeStamp()
        {
            return (float)myElapsedTime;
        }

        public float GetAnimationLength()
        {
            if (myTransformationNode.myIsLoopingFlag)
            {
                // Looping animations report 1e14 seconds rather than their cycle length.
                return 1e+14f;
            }

            return (float)myTransformationNode.myDuration.TotalSeconds;
        }

        public void Update(double aElapsedTime)
        {
            if (myIsPlayingFlag == true)
            {
                if (mysIsReversedFlag == false)
                {
                    myElapsedTime += aElapsedTime;
                }
                else
                {
                    myElapsedTime -= aElapsedTime;
                }

                // Only one duration is added or removed per call, so the wrap keeps the time in
                // range only when a step is shorter than the duration. Example: duration 2, time
                // 1.5, step 1 gives 2.5, which wraps to 0.5.
                if (myElapsedTime <= 0)
                {
                    if (myTransformationNode.myIsLoopingFlag == false)
                    {
                        // Non-looping playback in reverse stops at 0; forward playback is clamped
                        // to the duration below.
                        myIsPlayingFlag = false;
                        myElapsedTime = 0;
                    }
                    else
                    {
                        myElapsedTime += myTransformationNode.myDuration.TotalSeconds;
                    }
                }

                if (myElapsedTime >= myTransformationNode.myDuration.TotalSeconds)
                {
                    if (myTransformationNode.myIsLoopingFlag == false)
                    {
                        myIsPlayingFlag = false;
                        myElapsedTime = myTransformationNode.myDuration.TotalSeconds;
                    }
                    else
                    {
                        myElapsedTime -= myTransformationNode.myDuration.TotalSeconds;
                    }
                }
            }
        }

        /// <summary>
        /// Gives the total local transformation matrix for this Transformation node
        /// </summary>
        public virtual Matrix GetTransformation()
        {
            // The override is applied before the node's animated transform at the current elapsed
            // time.
            return myOverRide * myTransformationNode.GetTransformation(myElapsedTime);
        }

        public void TransformWith(ref Matrix aMatrixToBeTransformed)
        {
            // Trivial nodes leave the matrix untouched. Otherwise the node transforms it at the
            // current time, and the override is then multiplied in front.
            if (myTransformationNode.myIsTrivialFlag == false)
            {
                myTransformationNode.TransformWith(ref aMatrixToBeTransformed, myElapsedTime);
                aMatrixToBeTransformed = myOverRide * aMatrixToBeTransformed;
            }
        }
    }
}
