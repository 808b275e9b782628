/*
 * Base transform node that returns one fixed matrix whatever the elapsed time; subclasses override
 * both methods to make the result depend on time.
 */
using System;
using Microsoft.Xna.Framework;

namespace Common.Animation
{
    public class TransformationNode
    {
        public bool myIsTrivialFlag;
        public Matrix myTransformation;
        public TimeSpan myDuration;
        public bool myIsLoopingFlag;
        public TransformationNode()
        {
            myIsTrivialFlag = true;
            myTransformation = Matrix.Identity;
            myDuration.Subtract(myDuration);
        }
        public virtual Matrix GetTransformation(double aElapsedTime)
        {
            return myTransformation;
        }

        public virtual void TransformWith(ref Matrix aMatrixToBeTransformed,
                                          double aElapsedTime)
        {
            // In XNA's row-vector convention this applies the node's matrix before the incoming
            // one.
            aMatrixToBeTransformed = myTransformation * aMatrixToBeTransformed;
        }
    }

}
