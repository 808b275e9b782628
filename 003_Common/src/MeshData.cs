/*
 * Holds a collision mesh as indexed triangles over a vertex list, with bounding volumes, surface
 * flags and child meshes, and answers ray queries against it. RayIntersects first rejects rays
 * that miss the bounding sphere or box. It then tests every triangle with
 * Intersection.RayIntersectsTriangle and keeps the nearest hit. Clone builds a deep copy of the
 * triangles, vertices and children.
 */
namespace Common
{
    using System;
    using System.Collections.Generic;
    using Common.Animation;
    using Microsoft.Xna.Framework;

    public struct Triangle
    {
        public int[] myIndex;
        public Vector3 myNormal;

        public Triangle Clone()
        {
            Triangle returnValue = new Triangle();
            returnValue.myNormal = myNormal;
            // The index array is copied because copying the struct alone would share the array
            // with the original.
            returnValue.myIndex = new int[myIndex.Length];
            myIndex.CopyTo(returnValue.myIndex, 0);
            return returnValue;
        }
    }

    public class MeshData
    {
        public List<Triangle> myTriangles;
        public List<Vector3> myVertexes;
        public List<MeshData> myChildNodes = new List<MeshData>();

        /// <summary>
        /// Only used for models with its own transformation-tree (skeletal animation)
        /// </summary>
        public TransformationNode myTransformationNode;
        public BoundingSphere myBoundingSphere;
        public BoundingSphere myRealBoundingSphere;
        public BoundingBox myRealBoundingBox;
        public bool myIsReflectiveFlag;
        public bool myIsLethalFlag;
        public bool myUseConvex;
        public string myName;

        /// <summary>
        /// myVertexes and myTriangles must be set before calling. Only this mesh's own triangles
        /// are tested, not those in myChildNodes.
        /// </summary>
        public bool RayIntersects(Ray aRay, out CollisionData aResult)
        {
            aResult = new CollisionData();
            aResult.Init();
            if (myVertexes.Count == 0)
            {
                return false;
            }

            // The sphere and box rejections use a normalized direction, but the triangle tests
            // below use aRay as given. Distance is therefore in multiples of the length of
            // aRay.Direction, and CollisionPosition is computed to match it.
            Ray normalizedRay = new Ray(aRay.Position, Vector3.Normalize(aRay.Direction));

            float? intersectionBox = normalizedRay.Intersects(myRealBoundingSphere);
            if (intersectionBox == null)
            {
                return false;
            }

            if (new Ray(aRay.Position, Vector3.Normalize(aRay.Direction)).Intersects(myRealBoundingBox) == null)
            {
                return false;
            }

            for (int i = 0; i < myTriangles.Count; i++)
            {
                Vector3 p0 = myVertexes[myTriangles[i].myIndex[0]];
                Vector3 p1 = myVertexes[myTriangles[i].myIndex[1]];
                Vector3 p2 = myVertexes[myTriangles[i].myIndex[2]];

                float? intersection;
                Intersection.RayIntersectsTriangle(ref aRay, ref p0, ref p1, ref p2, out intersection);

                // Keeps the nearest hit; the normal is copied as stored, without normalizing.
                if (intersection != null && intersection < aResult.Distance && intersection != null)
                {
                    aResult.Distance = intersection.Value;
                    aResult.CollisionNormal = myTriangles[i].myNormal;
                }
            }

            // If Distance still equals CollisionData.ourDefaultDistance, no hit replaced the start
            // value, so false is returned and the surface flags stay unset.
            if (aResult.Distance != CollisionData.ourDefaultDistance)
            {
                aResult.LethalCollision = myIsLethalFlag;
                aResult.ReflectiveCollision = myIsReflectiveFlag;
                aResult.CollisionPosition = aRay.Position + aRay.Direction * aResult.Distance;
            }
            else
            {
                return false;
            }

            return true;
        }

        public MeshData Clone()
        {
            MeshData returnValue = new MeshData();
            returnValue.myBoundingSphere = myBoundingSphere;
            returnValue.myIsLethalFlag = myIsLethalFlag;
            returnValue.myIsReflectiveFlag = myIsReflectiveFlag;
            returnValue.myUseConvex = myUseConvex;
            returnValue.myName = myName;
            returnValue.myRealBoundingBox = myRealBoundingBox;
            returnValue.myRealBoundingSphere = myRealBoundingSphere;
            // The transformation node is assigned, not cloned.
            returnValue.myTransformationNode = myTransformationNode;

            returnValue.myTriangles = new List<Triangle>(myTriangles.Count);
            for (int i = 0; i < myTriangles.Count; ++i)
            {
                returnValue.myTriangles.Add(myTriangles[i].Clone());
            }

            returnValue.myVertexes = new List<Vector3>(myVertexes.Count);
            for (int i = 0; i < myVertexes.Count; ++i)
            {
                returnValue.myVertexes.Add(myVertexes[i]);
            }

            returnValue.myChildNodes = new List<MeshData>(myChildNodes.Count);
            for (int i = 0; i < myChildNodes.Count; ++i)
            {
                // Children are cloned recursively, so the whole subtree is copied.
                returnValue.myChildNodes.Add(myChildNodes[i].Clone());
            }

            return returnValue;
        }
    }
}
