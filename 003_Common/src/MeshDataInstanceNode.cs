/*
 * Mirrors a mesh data tree with one instance node per mesh node, each owning a transformation
 * instance that places the node relative to its parent. Update advances every transformation,
 * caches its current matrix and that matrix's inverse, and recurses; the animation calls walk the
 * tree the same way, taking length and time stamp as the largest over all nodes. Ray tests descend
 * by moving the ray into each node's space with the cached inverse and bring the closest hit back
 * out with the forward matrix.
 */
using System;
using System.Collections.Generic;
using Common.Animation;
using Microsoft.Xna.Framework;

namespace Common
{
    public class MeshDataInstanceNode
    {

        public List<MeshDataInstanceNode> myChildNodes = new List<MeshDataInstanceNode>();
        public TransformationNodeInstance myTransformation;
        public MeshData myMeshDataNode;
        /// <summary>
        /// Inverse of myRealMatrix, refreshed by Update and used to move rays into this node's
        /// space.
        /// </summary>
        Matrix myMatrix;
        public Matrix myRealMatrix;


        /// <summary>
        /// Depth-first with the parent before its children, so with duplicate names the first in
        /// that order wins; null when nothing matches.
        /// </summary>
        public MeshDataInstanceNode GetNodeById(string aName)
        {
            if (myMeshDataNode.myName == aName)
            {
                return this;
            }
            else
            {
                for (int i = 0; i < myChildNodes.Count; i++)
                {
                    MeshDataInstanceNode node = myChildNodes[i].GetNodeById(aName);
                    if (node != null)
                    {
                        return node;
                    }
                }
            }
            return null;
        }

        public MeshDataInstanceNode(MeshData aMeshData, bool aIsLethalFlag)
        {
            myMeshDataNode = aMeshData;
            // With null mesh data the node gets no transformation or children, so Update and the
            // animation calls need non-null data.
            if (myMeshDataNode != null)
            {
                // Writes the flag into the MeshData object passed in, not into this node.
                myMeshDataNode.myIsLethalFlag = aIsLethalFlag;
                myTransformation = new TransformationNodeInstance(aMeshData.myTransformationNode);
                for (int i = 0; i < aMeshData.myChildNodes.Count; i++)
                {
                    MeshDataInstanceNode childnode = new MeshDataInstanceNode(aMeshData.myChildNodes[i], aIsLethalFlag);
                    myChildNodes.Add(childnode);
                }

                // Fills both matrices so ray tests work before the first frame update.
                this.Update(0.0f);
            }
        }

        public void Update(float aElapsedTime)
        {
            myTransformation.Update(aElapsedTime);
            myRealMatrix = myTransformation.GetTransformation();
            for (int i = 0; i < myChildNodes.Count; i++)
            {
                myChildNodes[i].Update(aElapsedTime);

            }
            // Each child's matrices are relative to this node, not accumulated from the root.
            myMatrix = Matrix.Invert(myRealMatrix);
        }

        public void PlayAnimation(float aStartTime, bool aIsReversedFlag)
        {
            myTransformation.PlayAnimation(aStartTime, aIsReversedFlag);
            for (int i = 0; i < myChildNodes.Count; i++)
            {
                myChildNodes[i].PlayAnimation(aStartTime, aIsReversedFlag);
            }
            // Refreshes the matrices at the new start; the parameterless overload does not.
            this.Update(0.0f);
            
        }

        public void PlayAnimation()
        {
            myTransformation.PlayAnimation();
            for (int i = 0; i < myChildNodes.Count; i++)
            {
                myChildNodes[i].PlayAnimation();
            }
        }

        public float GetAnimationLength()
        {
            float tmp = myTransformation.GetAnimationLength();
            for (int i = 0; i < myChildNodes.Count; i++)
            {
                tmp = Math.Max(tmp, myChildNodes[i].GetAnimationLength());
            }
            return tmp;
        }

        public float GetAnimationTimeStamp()
        {
            float tmp = myTransformation.GetAnimationTimeStamp();
            for (int i = 0; i < myChildNodes.Count; i++)
            {
                tmp = Math.Max(tmp, myChildNodes[i].GetAnimationTimeStamp());
            }
            return tmp;
        }

        public void ReverseAnimation()
        {
            myTransformation.ReverseAnimation();
            for (int i = 0; i < myChildNodes.Count; i++)
            {
                myChildNodes[i].ReverseAnimation();
            }
        }

        public bool RayIntersects(Ray aRay, out CollisionData aResult)
        {
            Ray newray;
            newray = new Ray();

            newray.Position = Vector3.Transform(aRay.Position, myMatrix);
            newray.Direction = Vector3.TransformNormal(aRay.Direction, myMatrix);

            myMeshDataNode.RayIntersects(newray, out aResult);
            for (int i = 0; i < myChildNodes.Count; i++)
            {
                CollisionData subCol;
                // Child results and this node's mesh result are both in this node's space, so
                // their distances compare directly.
                if (myChildNodes[i].RayIntersects(newray, out subCol) && subCol.Distance < aResult.Distance)
                {
                    aResult = subCol;
                }
            }

            // 1e27f is the distance left by the mesh test when nothing was hit.
            if (aResult.Distance != 1e27f)
            {
                // Recomputes Distance in the caller's space as the length from the caller's ray
                // origin to the hit point mapped out with myRealMatrix.
                aResult.Distance = (aRay.Position - Vector3.Transform(newray.Position + newray.Direction * aResult.Distance, myRealMatrix)).Length();
                aResult.CollisionPosition = Vector3.Transform(aResult.CollisionPosition, myRealMatrix);
                aResult.CollisionNormal = Vector3.TransformNormal(aResult.CollisionNormal, myRealMatrix);

                return true;
            }

            return false;
        }
    }
}
