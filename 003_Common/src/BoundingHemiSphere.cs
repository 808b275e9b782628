using System;
using System.Linq;

namespace Common
{
    using Microsoft.Xna.Framework;

    /// <summary>
    /// Sphere cut by a plane through its centre. The kept half lies on the side myNormal points to,
    /// and myNormal is expected to be unit length.
    /// </summary>
    public struct BoundingHemiSphere
    {
        public BoundingSphere mySphere;
        public Vector3 myNormal;

        public BoundingHemiSphere(BoundingSphere aSphere, Vector3 aNormal)
        {
            mySphere = aSphere;
            myNormal = aNormal;
        }

        /// Determines whether a BoundingSphere is contained within the boundary of this
        ///  HemiSphere.
        ///
        /// aSphere - BoundingSphere to test for overlap.
        /// Returns the type of overlap.
        public ContainmentType Contains(BoundingSphere aSphere)
        {
            // calculate distance between the boundingsphere and center of sphere
            ContainmentType aType = mySphere.Contains(aSphere);
            
            // if boundingsphere is not overlapping with the bounding sphere, return
            if (aType == ContainmentType.Disjoint)
            {
                return ContainmentType.Disjoint;
            }
            
            // calculate the vector between the centers of spheres
            Vector3 aVector = (aSphere.Center + (myNormal * aSphere.Radius)) - mySphere.Center;

            if (Vector3.Dot(myNormal, aVector) < 0.0f)
            {
                return ContainmentType.Disjoint;
            }

            return aType;
        }

        /// <summary>
        /// Boxes are tested against the full sphere. The cut plane is not applied.
        /// </summary>
        public ContainmentType Contains(BoundingBox aBox)
        {
            // calculate distance between the boundingsphere and center of sphere
            ContainmentType aType = mySphere.Contains(aBox);
            
            // if boundingsphere is not overlapping with the bounding sphere, return
            if (aType == ContainmentType.Disjoint)
            {
                return ContainmentType.Disjoint;
            }

            return aType;
        }
    }
}
