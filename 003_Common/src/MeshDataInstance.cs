/*
 * Places one mesh hierarchy in the world under an orientation matrix and answers ray queries
 * against it. The constructor builds a tree of instance nodes from the mesh data, an optional
 * second tree used for convex ray tests, and a bounding sphere merged from the stored spheres of
 * every mesh node. Ray queries move the ray into local space with the inverted orientation, let
 * the node tree test it, then map the hit back. Animation calls pass straight to the node tree.
 */
using System;
using Common;
using Microsoft.Xna.Framework;

namespace Common
{
    public class MeshDataInstance
    {
        public Matrix myOrientation;
        public MeshDataInstanceNode myHierarchy;
        public BoundingSphere mySphere;
        public string myName;

        public bool myIsAttached;
        public bool myIsDynamic;
        public ConvexHull myConvexHull;
        public MeshDataInstanceNode myCameraHierarchy;
        public bool myIsTemporalityFielded;

        /// <summary>
        /// Runs only when the root mesh node asks for a convex hull; a valid hull's output mesh
        /// replaces any camera tree given to the constructor, and an invalid one leaves the hull
        /// null.
        /// </summary>
        public void CreateConvexHull()
        {
            if ((myHierarchy.myMeshDataNode != null) && (myHierarchy.myMeshDataNode.myUseConvex))
            {
                myConvexHull = new ConvexHull(myHierarchy.myMeshDataNode, 0.75f);
                if (myConvexHull.myIsValid == true)
                {
                    myCameraHierarchy = new MeshDataInstanceNode(myConvexHull.myOutputMesh, false);
                }
                else
                {
                    myConvexHull = null;
                }
            }
        }

        /// <summary>
        /// Merges the node's stored sphere with those of all descendants as stored, without
        /// applying node transforms or the orientation.
        /// </summary>
        BoundingSphere CreateBoundingVolumes(MeshData aMeshData)
        {
            BoundingSphere sphere;
            sphere = aMeshData.myBoundingSphere;

            foreach (MeshData data in aMeshData.myChildNodes)
            {
                sphere = BoundingSphere.CreateMerged(sphere, CreateBoundingVolumes(data));
            }
            return sphere;
        }

        public MeshDataInstanceNode GetNodeById(string aName)
        {
            return myHierarchy.GetNodeById(aName);
        }

        /// <summary>
        /// Cleared by the constructor when the hierarchy's animation length is zero, which makes
        /// Update do nothing.
        /// </summary>
        bool myIsAnimatedFlag = true;
        public MeshDataInstance(MeshData aMeshData, MeshData aCameraMeshData, Matrix aOrientation, bool aIsLethalFlag, bool aIsTemporalityFielded)
        {
            myName = null;
            myOrientation = aOrientation;
            mySphere = CreateBoundingVolumes(aMeshData);
            myHierarchy = new MeshDataInstanceNode(aMeshData, aIsLethalFlag);
            myIsTemporalityFielded = aIsTemporalityFielded;
            if (aCameraMeshData != null)
            {
                myCameraHierarchy = new MeshDataInstanceNode(aCameraMeshData, aIsLethalFlag);
            }
            // An animated instance is also marked dynamic.
            if (GetAnimationLength() == 0)
            {
                myIsAnimatedFlag = false;
            }
            else
            {
                myIsDynamic = true;
            }

        }

        public CollisionData GetYAtPosition(Vector3 aPosition)
        {
            CollisionData result;

            result = new CollisionData();
            result.Init();

            Ray ray;
            ray = new Ray();

            // Casts straight down in local space, starting two units above the point.
            Vector3 pos = Vector3.Transform(aPosition, Matrix.Invert(myOrientation));

            ray.Position = pos + new Vector3(0, 2, 0);
            ray.Direction = new Vector3(0, -1, 0);

            if (myHierarchy.RayIntersects(ray, out result))
            {
                // With identity orientation, point (5, 0, 3) and a hit three units down give (5,
                // -1, 3), and Distance then holds the world height -1 rather than a length.
                result.CollisionPosition = Vector3.Transform(ray.Position, myOrientation) + Vector3.TransformNormal(new Vector3(0, ray.Direction.Y * result.Distance, 0), myOrientation);

                result.Distance = result.CollisionPosition.Y;
                result.Name = myName;
                return result;
            }
            // On a miss the hierarchy's result comes back without a name.
            return result;
        }

        public bool RayIntersects(Ray aRay, bool aUseConvex, out CollisionData aResult)
        {
            if (RayIntersectsInternal(aRay, aUseConvex, out aResult))
            {
                // Replaces the Distance from the internal query with the world length from the ray
                // origin to the hit.
                aResult.Distance = (aRay.Position - aResult.CollisionPosition).Length();
                return true;
            }

            return false;
        }
        public bool RayIntersectsInternal(Ray aRay, bool aUseConvex, out CollisionData aResult)
        {
            // Works on its own copy of the Ray struct, so the caller's ray stays in world space.
            aRay.Position = Vector3.Transform(aRay.Position, Matrix.Invert(myOrientation));
            aRay.Direction = Vector3.TransformNormal(aRay.Direction, Matrix.Invert(myOrientation));

            bool result = false;
            if (aUseConvex && myCameraHierarchy != null)
            {
                result = myCameraHierarchy.RayIntersects(aRay, out aResult);
            }
            else
            {
                result = myHierarchy.RayIntersects(aRay, out aResult);
            }

            // Hit position and normal are mapped back to world space even on a miss.
            aResult.CollisionPosition = Vector3.Transform(aResult.CollisionPosition, myOrientation);

            float oldlength = aResult.CollisionNormal.Length();

            aResult.CollisionNormal = Vector3.TransformNormal(aResult.CollisionNormal, myOrientation);
            // Distance is scaled by the normal's length before the transform over its length
            // after.
            aResult.Distance = aResult.Distance * (oldlength / aResult.CollisionNormal.Length());


            return result;

        }

        public void PlayAnimation(float aStartTime, bool aIsReversedFlag)
        {
            myHierarchy.PlayAnimation(aStartTime, aIsReversedFlag);
        }

        public void PlayAnimation()
        {
            myHierarchy.PlayAnimation();
        }

        public void ReverseAnimation()
        {
            myHierarchy.ReverseAnimation();
        }

        public void Update(float aElapsedTime)
        {

            if (myIsAnimatedFlag)
            {
                if (myIsTemporalityFielded && Root.Instance.myIsResetingFlag == false)
                {
                    // For such instances negative elapsed time is raised to zero unless a reset is
                    // running, so they only run backwards during a reset.
                    aElapsedTime = Math.Max(aElapsedTime, 0.0f);
                }
                myHierarchy.Update(aElapsedTime);
            }
        }

        public float GetAnimationLength()
        {
            return myHierarchy.GetAnimationLength();
        }

        public float GetAnimationTimeStamp()
        {
            return myHierarchy.GetAnimationTimeStamp();
        }
    }

}
