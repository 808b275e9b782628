/*
 * ModelNode forms a tree of meshes, lights, particle systems and transformation nodes, and its
 * methods walk that tree recursively, depth first, handling a node before its children.
 */
namespace Nemesis3D
{
    using System.Collections.Generic;
    using Nemesis3DCommon;
    using Microsoft.Xna.Framework.Graphics;
    using Common.Animation;
    using Microsoft.Xna.Framework.Content;
    using Microsoft.Xna.Framework;

    #region Using Directives
    #endregion

    ///<summary>
    ///A node in a model hierarchy.
    ///</summary>
    public class ModelNode
    {
        #region Data Members

        public TransformationNode myTransformationNode;

        public List<ModelNode> myChildNodes;
        /// <summary>
        /// With SharedResource the XNA content pipeline serializes a mesh once and lets several
        /// nodes refer to the same instance.
        /// </summary>
        [ContentSerializer(SharedResource = true)]
        public Model_Mesh myMesh;

        public ParticleSystemData myParticleSystem = null;
        public Light myLight;
        public BoundingSphere myBoundingSphere;
        public BoundingBox myBoundingBox;
        public string myName;
        public SkinningData mySkinnedModel = null;

        #endregion

        public ModelNode()
        {
            myMesh = null;
            myLight = null;
            myTransformationNode = null;
            myChildNodes = new List<ModelNode>();
        }

        /// <summary>
        /// Loads effects for this node's mesh, then recurses so the whole subtree is covered.
        /// </summary>
        public void LoadEffects()
        {
            if (myMesh != null)
            {
                myMesh.LoadEffects();
            }

            for (int i = 0; i < myChildNodes.Count; i++)
            {
                myChildNodes[i].LoadEffects();
            }
        }

        /// <summary>
        /// Every node in the subtree needs a transformation node, since the flag is written without
        /// a null check.
        /// </summary>
        public void SetAnimationLooping(bool aIsLoopingFlag)
        {
            myTransformationNode.myIsLoopingFlag = aIsLoopingFlag;
            for (int i = 0; i < myChildNodes.Count; i++)
            {
                myChildNodes[i].SetAnimationLooping(aIsLoopingFlag);
            }
        }

        /// <summary>
        /// Each node with a mesh overwrites the ref, so the result is the last mesh met in a
        /// pre-order walk; if no node has a mesh the argument keeps its value.
        /// </summary>
        public void GetModelMeshes(ref Model_Mesh someMeshes)
        {
            if(myMesh != null)
            {
                someMeshes = myMesh;
            }
            for (int i = 0; i < myChildNodes.Count; i++)
            {
                myChildNodes[i].GetModelMeshes(ref someMeshes);
            }
        }

        /// <summary>
        /// Sums this node's mesh counts with every child's recursive totals; e.g. a mesh of 10
        /// triangles and 8 vertices with two children of 4 and 3 each gives 18 and 14.
        /// </summary>
        public void GetTriAndVertCount(out int aTriCount, out int aVertCount)
        {
            int tempVertCount = 0;
            int tempTriCount = 0;
            if (myMesh != null)
            {
                //Vertice share between primitives in the same mesh
                myMesh.GetTriAndVertCount(out tempTriCount, out tempVertCount);
            }
            for (int i = 0; i < myChildNodes.Count; i++)
            {
                int tempChildVertCount;
                int tempChildTriCount;
                myChildNodes[i].GetTriAndVertCount(out tempChildTriCount, out tempChildVertCount);
                //Our vert count consits of all child vert counts
                tempTriCount += tempChildTriCount;
                tempVertCount += tempChildVertCount;
            }

            aTriCount = tempTriCount;
            aVertCount = tempVertCount;
        }
    }
}
