/*
 * Aims one node of a game object's model at a target object, within per-axis angle limits. The
 * constructor captures the inverse of that node's transformation and a rest direction along +X.
 * Each Update carries the object-to-target direction into node space and turns it into two angles
 * with Vector3ToSphereical. It clamps each angle around the rest direction using AngleDir and
 * AngleDist, eases the current angles toward the clamped ones, and writes the rotation to the
 * instance as a node override. SetTrackingObject must be called before Update, which reads the
 * target without a null check.
 */
using System;

using Microsoft.Xna.Framework;

using Nemesis3D;
using Common;

namespace EuphoriaGame.GameObjects
{
    public class Tracker : MovementDecorators
    {
        private Common.TrackerData myTrackerData                = null;
        private Microsoft.Xna.Framework.Matrix myCurrentMatrix  = Matrix.Identity;

        private GameObject myTrackableObject                    = null;
        private GameObject myObject                             = null;

        private float myCurrentXAngle;
        private float myCurrentYAngle;


        /// <summary>
        /// Rest angles, computed once from +X; clamping limits are measured from these.
        /// </summary>
        private Vector2 desiredAnglesForward;
        private Matrix myParentToWorld;


        public Tracker(Common.TrackerData aTrackerData, GameObject aGameObject)
        {
            myObject        = aGameObject;
            myTrackerData   = aTrackerData;
            // Inverted so TransformNormal in Update carries world directions into this node's
            // space; the matrix is captured only once, here.
            myParentToWorld = myObject.GetInstance().GetTransformation(aTrackerData.myNodeName);
            myParentToWorld = Matrix.Invert(myParentToWorld);

            // Vector3ToSphereical((1,0,0)) gives X = acos(0) − π/2 = 0 and Y = atan2(1,0) − π =
            // −π/2; these also seed the current angles.
            Vector3 offsetForward = new Vector3(Vector3.Right.X, Vector3.Right.Y, Vector3.Right.Z);
            desiredAnglesForward = Vector3ToSphereical(offsetForward);
            myCurrentXAngle = desiredAnglesForward.X;
            myCurrentYAngle = desiredAnglesForward.Y;
        }

        public void SetTrackingObject(GameObject aGameObject)
        {
            myTrackableObject = aGameObject;
        }

        /// <summary>
        /// First component is acos(y) − π/2: −π/2 along +Y, 0 level, π/2 along −Y. Second is
        /// atan2(x, z) − π. Expects a unit vector, since a y outside [−1, 1] makes Math.Acos return
        /// NaN.
        /// </summary>
        public Vector2 Vector3ToSphereical(Vector3 aVector3)
        {
            Vector2 returnVector2 = new Vector2(((float)Math.Acos((float)aVector3.Y) + MathHelper.ToRadians(90) - MathHelper.ToRadians(180)), ((float)Math.Atan2(aVector3.X, aVector3.Z) - MathHelper.ToRadians(180)));

            return returnVector2;
        }

        /// <summary>
        /// Shortest gap in [0, π] after wrapping both angles to (−π, π]; 3 and −3 differ by 6 &gt;
        /// π, so the result is 2π − 6 ≈ 0.283.
        /// </summary>
        public float AngleDist(float angle1, float angle2)
        {
            angle1 = MathHelper.WrapAngle(angle1);
            angle2 = MathHelper.WrapAngle(angle2);

            float returnValue = Math.Abs(angle1 - angle2);

            if (returnValue > Math.PI)
            {
                return (MathHelper.TwoPi - returnValue);
            }

            return (returnValue);
        }

        /// <summary>
        /// Returns 1 or −1 along the shorter arc, never 0 (equal angles give 1); past π the sign
        /// flips, so 3 against −3 gives −1.
        /// </summary>
        public int AngleDir(float angle1, float angle2)
        {
            angle1 = MathHelper.WrapAngle(angle1);
            angle2 = MathHelper.WrapAngle(angle2);

            float returnValue = Math.Abs(angle1 - angle2);

            if (returnValue > Math.PI)
            {
                if ((angle1 - angle2) >= 0)
                {
                    return -1;
                }
                else
                {
                    return 1;
                }
            }
            else
            {
                if ((angle1 - angle2) >= 0)
                {
                    return 1;
                }
                else
                {
                    return -1;
                }
            }
        }

        public void Update(int aElapsedFrame, Nemesis3D.Instance aInstance)
        {
            Vector3 desiredVector = myTrackableObject.myPosition - myObject.myPosition;
            // TransformNormal drops translation; if both objects share a position the zero vector
            // normalises to NaN.
            desiredVector = Vector3.Normalize(Vector3.TransformNormal(desiredVector, myParentToWorld));
            Vector2 angles = Vector3ToSphereical(desiredVector);
            Vector2 maxMin = Vector2.Zero;

            // On the positive side the limit is forward + myMaxAngle; otherwise forward +
            // myMinAngle, compared by absolute value but added signed. Example: forward 0,
            // myMaxAngle 30, target 50° up gives maxMin.X = 0.524 rad.
            if (AngleDir(angles.X, desiredAnglesForward.X) == 1)
            {
                if (AngleDist(angles.X, desiredAnglesForward.X) > MathHelper.ToRadians(myTrackerData.myXDataTracking.myMaxAngle))
                {
                    maxMin.X = desiredAnglesForward.X + MathHelper.ToRadians(myTrackerData.myXDataTracking.myMaxAngle);
                }
                else
                {
                    maxMin.X = angles.X;
                }
            }
            else
            {
                if (AngleDist(angles.X, desiredAnglesForward.X) > Math.Abs(MathHelper.ToRadians(myTrackerData.myXDataTracking.myMinAngle)))
                {
                    maxMin.X = desiredAnglesForward.X + MathHelper.ToRadians(myTrackerData.myXDataTracking.myMinAngle);
                }
                else
                {
                    maxMin.X = angles.X;
                }
            }

            if (AngleDir(angles.Y, desiredAnglesForward.Y) == 1)
            {
                if (AngleDist(angles.Y, desiredAnglesForward.Y) > MathHelper.ToRadians(myTrackerData.myYDataTracking.myMaxAngle))
                {
                    maxMin.Y = desiredAnglesForward.Y + MathHelper.ToRadians(myTrackerData.myYDataTracking.myMaxAngle);
                }
                else
                {
                    maxMin.Y = angles.Y;
                }
            }
            else
            {
                if (AngleDist(angles.Y, desiredAnglesForward.Y) > Math.Abs(MathHelper.ToRadians(myTrackerData.myYDataTracking.myMinAngle)))
                {
                    maxMin.Y = desiredAnglesForward.Y + MathHelper.ToRadians(myTrackerData.myYDataTracking.myMinAngle);
                }
                else
                {
                    maxMin.Y = angles.Y;
                }
            }
            
            if (myTrackerData.myTrackAroundXFlag == true)
            {
                // Moves speed × |frames| × frame time of the remaining gap: speed 2, one frame,
                // 0.016 s gives 0.032, so 0 → 0.0168 toward 0.524.
                myCurrentXAngle += (maxMin.X - myCurrentXAngle) * myTrackerData.myTrackingSpeed * Math.Abs(aElapsedFrame) * Common.Root.Instance.myFrameTime;
            }

            if (myTrackerData.myTrackAroundYFlag == true)
            {
               myCurrentYAngle += (maxMin.Y - myCurrentYAngle) * myTrackerData.myTrackingSpeed * Math.Abs(aElapsedFrame) * Common.Root.Instance.myFrameTime;
            }

            // Row vectors in XNA apply the X rotation first; the added 180° undoes the −π shift in
            // Vector3ToSphereical.
            myCurrentMatrix = Matrix.CreateRotationX(myCurrentXAngle) * Matrix.CreateRotationY(MathHelper.ToRadians(180.0f) + myCurrentYAngle);
            if (aInstance != null)
            {
                aInstance.SetOverRide(myTrackerData.myNodeName, myCurrentMatrix);
            }
        }

        public Matrix GetMatrix()
        {
            return (myCurrentMatrix);
        }
    }
}
