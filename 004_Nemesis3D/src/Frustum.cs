using System;
using Microsoft.Xna.Framework;

namespace Nemesis3D
{
    /// <summary>
    /// Wraps BoundingFrustum and keeps copies of its six planes in myPlanes, so the ray test can
    /// read them directly.
    /// </summary>
    public class Frustum
    {
        private const int ourPlaneCount = 6;

        private BoundingFrustum myBoundingFrustum;

        // Near, Far, Left, Right, Top, Bottom; the normals point out of the frustum
        public Plane[] myPlanes = new Plane[ourPlaneCount];

        public Frustum()
            : this(Matrix.Identity)
        {
        }

        public Frustum(Matrix aViewProjection)
        {
            myBoundingFrustum = new BoundingFrustum(aViewProjection);
            CopyPlanes();
        }

        public void SetFrustum(Matrix aViewProjection)
        {
            SetMatrix(ref aViewProjection);
        }

        /// <summary>
        /// The planes must be copied again after every matrix change. Without this, Intersects(Ray,
        /// float) would test against the previous frustum.
        /// </summary>
        public void SetMatrix(ref Matrix aViewProjection)
        {
            myBoundingFrustum.Matrix = aViewProjection;
            CopyPlanes();
        }

        public void GetCorners(Vector3[] someCorners)
        {
            myBoundingFrustum.GetCorners(someCorners);
        }

        public ContainmentType Contains(BoundingSphere aSphere)
        {
            return myBoundingFrustum.Contains(aSphere);
        }

        public ContainmentType Contains(ref BoundingBox aBox)
        {
            ContainmentType lContainment;
            myBoundingFrustum.Contains(ref aBox, out lContainment);
            return lContainment;
        }

        public bool Intersects(BoundingSphere aSphere)
        {
            return myBoundingFrustum.Intersects(aSphere);
        }

        public bool _Intersects(BoundingBox aBox)
        {
            return myBoundingFrustum.Intersects(aBox);
        }

        // True if the part of the ray from its position to aLength along its direction touches the frustum
        public bool Intersects(Ray aRay, float aLength)
        {
            // Clips the ray parameter range [0, aLength] against each plane. Because the normals
            // point outward, a negative distance means the point is on the inner side.
            float lEnter = 0.0f;
            float lExit = aLength;

            for (int i = 0; i < ourPlaneCount; i++)
            {
                float lDistance = myPlanes[i].DotCoordinate(aRay.Position);
                float lSpeed = myPlanes[i].DotNormal(aRay.Direction);

                // A ray parallel to a plane never crosses it, so only its side matters. If it is
                // outside, the whole segment misses.
                if (lSpeed == 0.0f)
                {
                    if (lDistance > 0.0f)
                    {
                        return false;
                    }
                    continue;
                }

                float lHit = -lDistance / lSpeed;
                // Negative speed means the ray is moving inward, so the hit is an entry. Otherwise
                // it is an exit. For example, distance 2 and speed -1 give an entry at t = 2.
                if (lSpeed < 0.0f)
                {
                    lEnter = Math.Max(lEnter, lHit);
                }
                else
                {
                    lExit = Math.Min(lExit, lHit);
                }

                // Once the latest entry is past the earliest exit, no part of the segment is
                // inside every plane.
                if (lEnter > lExit)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The index order must match the plane order listed above myPlanes.
        /// </summary>
        private void CopyPlanes()
        {
            myPlanes[0] = myBoundingFrustum.Near;
            myPlanes[1] = myBoundingFrustum.Far;
            myPlanes[2] = myBoundingFrustum.Left;
            myPlanes[3] = myBoundingFrustum.Right;
            myPlanes[4] = myBoundingFrustum.Top;
            myPlanes[5] = myBoundingFrustum.Bottom;
        }
    }
}
