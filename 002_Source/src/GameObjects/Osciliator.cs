/*
 * Swings an angle back and forth between a minimum and a maximum at a set speed, bouncing off each
 * limit, and each update writes the resulting Y-axis rotation onto a named node of an instance.
 */
using Nemesis3D;
using Microsoft.Xna.Framework;
using Common;

namespace EuphoriaGame.GameObjects
{
    public class Osciliator : MovementDecorators
    {
        OscilliatorData myOscilliatorData;
        int myCurrentDirection;
        float myCurrentAngle;

        public Osciliator(OscilliatorData someOscilliatorData)
        {
            myOscilliatorData = someOscilliatorData;
            myCurrentAngle = myOscilliatorData.myStartAngle;
            myCurrentDirection = myOscilliatorData.myStartDirection;
        }
        public void Update(int aElapsedFrame, Instance aInstance)
        {
            // The step is frames times direction times speed times frame time. For example, 2
            // frames, direction 1, speed 3 and frame time 0.016 add 0.096 radians.
            myCurrentAngle += (float)(aElapsedFrame * myCurrentDirection * myOscilliatorData.myRotationSpeed) * Common.Root.Instance.myFrameTime;

            if (myCurrentAngle > myOscilliatorData.myMaxAngle)
            {
                // An overshoot is mirrored back inside the range: with a max of 1.0, an angle of
                // 1.1 becomes 0.9. The direction then flips so the next step moves away from the
                // limit.
                myCurrentAngle = myOscilliatorData.myMaxAngle - (myCurrentAngle - myOscilliatorData.myMaxAngle);
                myCurrentDirection = -myCurrentDirection;
            }
            if (myCurrentAngle < myOscilliatorData.myMinAngle)
            {
                myCurrentAngle = myOscilliatorData.myMinAngle - (myCurrentAngle - myOscilliatorData.myMinAngle);
                myCurrentDirection = -myCurrentDirection;
            }

            // With a null instance the angle still advances and GetMatrix still reflects it; only
            // the node override is skipped.
            if (aInstance != null)
                aInstance.SetOverRide(myOscilliatorData.myNodeName, Matrix.CreateRotationY(myCurrentAngle));
        }

        public Matrix GetMatrix()
        {
            return Matrix.CreateRotationY(myCurrentAngle);
        }



    }
}
