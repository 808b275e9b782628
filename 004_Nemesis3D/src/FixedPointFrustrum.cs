/*
 * Converts float bounding spheres and frustum planes to fixed point so the engine can test for
 * visibility with integer plane distances. A sphere stores its fixed-point centre plus a
 * pre-shifted copy of that centre, and the frustum's planes compare against the pre-shifted copy.
 * The frustum is filled from either an XNA BoundingFrustum or an engine Frustum, and always in the
 * same six-slot plane order. The parameterless frustum constructor leaves the planes unset, so Set
 * must run before Contains or Intersects.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Nemesis3D
{
    /// <summary>
    /// A fixed-point sphere whose pre-shifted centre must be kept in step with myPosition, so code
    /// should move it through Move rather than write the fields directly.
    /// </summary>
    public struct FixedPointBoundingSphere
    {
        public Vector3DFixed myPosition;
        public Vector3DFixed myPreShiftedPosition;
        public int myRadius;

        // ------------------------------------------------------------------------------------------------
        public FixedPointBoundingSphere(BoundingSphere aSphere)
        {
            myPosition = new Vector3DFixed(aSphere.Center);
            // Adding 256 before shifting right by 9 divides by 512 rounded to nearest, for example
            // 1000 becomes 1256 >> 9 = 2 (1000/512 is about 1.95). Negative values floor, so -1000
            // becomes -744 >> 9 = -2.
            myPreShiftedPosition.X = (myPosition.X + 256) >> 9;
            myPreShiftedPosition.Y = (myPosition.Y + 256) >> 9;
            myPreShiftedPosition.Z = (myPosition.Z + 256) >> 9;
            // The radius is kept at full fixed-point scale and is not shifted, so it is compared
            // directly with the plane distances.
            myRadius = FixedPoints.FloatToFixed(aSphere.Radius);
        }

        // ------------------------------------------------------------------------------------------------
        public void Move(Vector3 aPosition)
        {
            // Only the centre is updated here; the radius keeps the value set at construction.
            myPosition = new Vector3DFixed(aPosition);
            myPreShiftedPosition.X = (myPosition.X + 256) >> 9;
            myPreShiftedPosition.Y = (myPosition.Y + 256) >> 9;
            myPreShiftedPosition.Z = (myPosition.Z + 256) >> 9;
        }

    }

    public class FixedPointFrustrum
    {
        /// <summary>
        /// Slots 0 to 5 hold the near, far, left, right, top and bottom planes when the frustum is
        /// built from a BoundingFrustum.
        /// </summary>
        FixedPointPlane[] myPlanes = new FixedPointPlane[6];
        /// <summary>
        /// Scratch buffer that is reused on every Contains call so no allocation happens per test,
        /// which means each call overwrites the previous call's distances.
        /// </summary>
        float[] dist = new float[6];

        // ------------------------------------------------------------------------------------------------
        public FixedPointFrustrum()
        {

        }        

        // ------------------------------------------------------------------------------------------------
        public ContainmentType Contains(FixedPointBoundingSphere aBoundingSphere)
        {
            for (int i = 0; i < 6; i++)
            {
                dist[i] = myPlanes[i].DistFromPlanePreShifted(aBoundingSphere.myPreShiftedPosition);
            }
            // If the centre lies more than one radius on the positive side of any plane, the whole
            // sphere is outside. For example, with radius 100 a distance of 150 returns Disjoint.
            if (dist[0] > aBoundingSphere.myRadius)
            {
                return ContainmentType.Disjoint;
            }
            if (dist[1] > aBoundingSphere.myRadius)
            {
                return ContainmentType.Disjoint;
            }
            if (dist[2] > aBoundingSphere.myRadius)
            {
                return ContainmentType.Disjoint;
            }
            if (dist[3] > aBoundingSphere.myRadius)
            {
                return ContainmentType.Disjoint;
            }
            if (dist[4] > aBoundingSphere.myRadius)
            {
                return ContainmentType.Disjoint;
            }
            if (dist[5] > aBoundingSphere.myRadius)
            {
                return ContainmentType.Disjoint;
            }
            // Once no plane rejects the sphere, a distance above minus the radius on any plane
            // means the sphere crosses that plane. With radius 100, a distance of -50 gives
            // Intersects.
            if (dist[0] > -aBoundingSphere.myRadius)
            {
                return ContainmentType.Intersects;
            }
            if (dist[1] > -aBoundingSphere.myRadius)
            {
                return ContainmentType.Intersects;
            }
            if (dist[2] > -aBoundingSphere.myRadius)
            {
                return ContainmentType.Intersects;
            }
            if (dist[3] > -aBoundingSphere.myRadius)
            {
                return ContainmentType.Intersects;
            }
            if (dist[4] > -aBoundingSphere.myRadius)
            {
                return ContainmentType.Intersects;
            }
            if (dist[5] > -aBoundingSphere.myRadius)
            {
                return ContainmentType.Intersects;
            }
            // Reached only when every distance is at most minus the radius, which means the sphere
            // lies fully on the inner side of all six planes.
            return ContainmentType.Contains;
        }

        // ------------------------------------------------------------------------------------------------
        public bool Intersects(FixedPointBoundingSphere aBoundingSphere)
        {
            // A cheaper test than Contains: it stops at the first plane that rejects the sphere
            // and never separates Intersects from Contains.
            if (myPlanes[0].DistFromPlanePreShifted(aBoundingSphere.myPreShiftedPosition) > aBoundingSphere.myRadius)
            {
                return false;
            }
            if (myPlanes[1].DistFromPlanePreShifted(aBoundingSphere.myPreShiftedPosition) > aBoundingSphere.myRadius)
            {
                return false;
            }
            if (myPlanes[2].DistFromPlanePreShifted(aBoundingSphere.myPreShiftedPosition) > aBoundingSphere.myRadius)
            {
                return false;
            }
            if (myPlanes[3].DistFromPlanePreShifted(aBoundingSphere.myPreShiftedPosition) > aBoundingSphere.myRadius)
            {
                return false;
            }
            if (myPlanes[4].DistFromPlanePreShifted(aBoundingSphere.myPreShiftedPosition) > aBoundingSphere.myRadius)
            {
                return false;
            }
            if (myPlanes[5].DistFromPlanePreShifted(aBoundingSphere.myPreShiftedPosition) > aBoundingSphere.myRadius)
            {
                return false;
            }
            return true;
        }
        public bool Intersects(BoundingSphere aBoundingSphere)
        {
            // The float sphere is converted on each call, so the same centre rounding and radius
            // scaling apply as for stored fixed-point spheres.
            var boundingSphere = new FixedPointBoundingSphere(aBoundingSphere);
            if (myPlanes[0].DistFromPlanePreShifted(boundingSphere.myPreShiftedPosition) > boundingSphere.myRadius)
            {
                return false;
            }
            if (myPlanes[1].DistFromPlanePreShifted(boundingSphere.myPreShiftedPosition) > boundingSphere.myRadius)
            {
                return false;
            }
            if (myPlanes[2].DistFromPlanePreShifted(boundingSphere.myPreShiftedPosition) > boundingSphere.myRadius)
            {
                return false;
            }
            if (myPlanes[3].DistFromPlanePreShifted(boundingSphere.myPreShiftedPosition) > boundingSphere.myRadius)
            {
                return false;
            }
            if (myPlanes[4].DistFromPlanePreShifted(boundingSphere.myPreShiftedPosition) > boundingSphere.myRadius)
            {
                return false;
            }
            if (myPlanes[5].DistFromPlanePreShifted(boundingSphere.myPreShiftedPosition) > boundingSphere.myRadius)
            {
                return false;
            }
            return true;
        }

        // ------------------------------------------------------------------------------------------------
        public void Set(BoundingFrustum aFrustrum)
        {
            myPlanes[0] = new FixedPointPlane(aFrustrum.Near);
            myPlanes[1] = new FixedPointPlane(aFrustrum.Far);
            myPlanes[2] = new FixedPointPlane(aFrustrum.Left);
            myPlanes[3] = new FixedPointPlane(aFrustrum.Right);
            myPlanes[4] = new FixedPointPlane(aFrustrum.Top);
            myPlanes[5] = new FixedPointPlane(aFrustrum.Bottom);
        }                

        // ------------------------------------------------------------------------------------------------
        public void Set(Frustum aFrustrum)
        {
            for (int i = 0; i < 6; i++)
            {
                // Copies the planes index for index, so the slot order follows the source
                // Frustum's own myPlanes order.
                myPlanes[i] = new FixedPointPlane(aFrustrum.myPlanes[i]);
            }
        }        

        // ------------------------------------------------------------------------------------------------
        public FixedPointFrustrum(BoundingFrustum aFrustrum)
        {
            myPlanes[0] = new FixedPointPlane(aFrustrum.Near);
            myPlanes[1] = new FixedPointPlane(aFrustrum.Far);
            myPlanes[2] = new FixedPointPlane(aFrustrum.Left);
            myPlanes[3] = new FixedPointPlane(aFrustrum.Right);
            myPlanes[4] = new FixedPointPlane(aFrustrum.Top);
            myPlanes[5] = new FixedPointPlane(aFrustrum.Bottom);
        }

        // ------------------------------------------------------------------------------------------------
        public FixedPointFrustrum(Frustum aFrustrum)
        {
            for (int i = 0; i < 6; i++)
            {
                myPlanes[i] = new FixedPointPlane(aFrustrum.myPlanes[i]);
            }
        }
    }


}
