/*
 * Keeps the per-instance state of one model as a tree of nodes that mirrors the ModelNode tree,
 * pairing each node with its transformation, mesh, light, particle and skinning instances. The
 * constructor builds the whole subtree at once, and nearly every other method walks the children
 * depth-first in list order. The render methods carry a parent-space matrix down the tree, apply
 * each node's transformation, cull by a transformed bounding sphere where the overload asks for
 * it, and hand models, decals, lights and particles to a RenderTargetCollector. The Trivial
 * variants instead pass one matrix to the whole subtree. Lights are numbered in pre-order, and
 * CountLights and GetLightById agree on that numbering.
 */
using System;
using System.Collections.Generic;
using Common;
using Common.Animation;
using Microsoft.Xna.Framework;
using Nemesis3D.InstanceHierarchy;
using Nemesis3DCommon;

namespace Nemesis3D
{
    public class InstanceNode : IDisposable
    {
        /// <summary>
        /// One entry per child of myModelNode, built in the same order by the constructor; the
        /// recursive methods visit them in index order.
        /// </summary>
        private readonly List<InstanceNode> myChildNodes;
        public BoundingBox myBoundingBox;
        /// <summary>
        /// Copied from the model node and then given a radius 1.5 times larger in the constructor;
        /// it is stored untransformed and transformed by the current matrix at each culling test.
        /// </summary>
        public BoundingSphere myBoudingSphere;
        /// <summary>
        /// Built from the enlarged sphere at the end of the constructor; the trivial hemisphere and
        /// frustum paths re-centre each child's copy with Move before it is used.
        /// </summary>
        public FixedPointBoundingSphere myFixedBoundingSphere;
        /// <summary>
        /// Non-null only when the model node has a mesh, so every submission path checks it first.
        /// </summary>
        private ModelInstance myModelInstance;
        public ModelNode myModelNode;
        public TransformationNodeInstance myTransformationNodeInstance;
        private LightInstance myLightInstance;
        private ParticleSystemInstance myParticleSystemInstance;
        public SkinnedInstance mySkinnedInstance;
        /// <summary>
        /// Mesh-data counterpart of this node, or null; SetOverRide and AdjustOverRide mirror their
        /// matrix onto it.
        /// </summary>
        public MeshDataInstanceNode myMeshConnection;
        /// <summary>
        /// Colour tint passed to every AddModel and AddDecal call; it starts as opaque white and is
        /// changed only by SetTint.
        /// </summary>
        private Vector4 myTint;
        private float mySubstanceTint;

        /// <summary>
        /// Only nodes that own a model instance change; nodes without one just pass the call to
        /// their children.
        /// </summary>
        public void DisableTransparentPass()
        {
            if (myModelInstance != null)
                myModelInstance.DisableTransparentPass();
            for (int i = 0; i < myChildNodes.Count; ++i)
                myChildNodes[i].DisableTransparentPass();
        }

        public void EnableTransparentPass()
        {
            if (myModelInstance != null)
                myModelInstance.EnableTransparentPass();
            for (int i = 0; i < myChildNodes.Count; ++i)
                myChildNodes[i].EnableTransparentPass();
        }

        /// <summary>
        /// Releases only the light and particle system instances, then recurses; the model and
        /// skinned instances and the child list are left alone. Nulling the fields makes a second
        /// call skip them.
        /// </summary>
        public void Dispose()
        {
            if (myLightInstance != null)
                myLightInstance.Dispose();
            myLightInstance = null;

            if (myParticleSystemInstance != null)
                myParticleSystemInstance.Dispose();
            myParticleSystemInstance = null;

            for (int i = 0; i < myChildNodes.Count; ++i)
                myChildNodes[i].Dispose();
        }

        /// <summary>
        /// Every node in the subtree receives the same tint and substance tint; a light instance
        /// takes only the colour tint.
        /// </summary>
        public void SetTint(Vector4 aTint, float aSubstanceTint)
        {
            myTint = aTint;
            mySubstanceTint = aSubstanceTint;
            if (myLightInstance != null)
                myLightInstance.myTint = aTint;
            for (int i = 0; i < myChildNodes.Count; ++i)
                myChildNodes[i].SetTint(myTint, aSubstanceTint);
        }

        /// <summary>
        /// A node counts as transparent unless its own mesh has opaque passes, and the answer is
        /// true only if every descendant is transparent too. A node without a mesh, or a leaf
        /// without one, therefore counts as transparent. The first opaque node found stops the
        /// search.
        /// </summary>
        public bool IsTransparent()
        {
            if (myModelNode.myMesh != null && myModelNode.myMesh.myHasOpaquePasses)
                return false;
            for (int i = 0; i < myChildNodes.Count; ++i)
            {
                if (!myChildNodes[i].IsTransparent())
                    return false;
            }
            return true;
        }

        /// <summary>
        /// The start time and reverse flag go to the transformation, the light and the skinned
        /// instance; the animation ID, parameter and scale factor are used only by skinned
        /// instances. The call reaches every node.
        /// </summary>
        public void PlayAnimation(float aStartTime, bool aIsReversedFlag, int aAnimationID, float aParameter, float aScaleFactor)
        {
            myTransformationNodeInstance.PlayAnimation(aStartTime, aIsReversedFlag);
            if (myLightInstance != null)
                myLightInstance.PlayAnimation(aStartTime, aIsReversedFlag);
            if (mySkinnedInstance != null)
                mySkinnedInstance.PlayAnimation(aStartTime, aIsReversedFlag, aAnimationID, aParameter, aScaleFactor);
            for (int i = 0; i < myChildNodes.Count; ++i)
                myChildNodes[i].PlayAnimation(aStartTime, aIsReversedFlag, aAnimationID, aParameter, aScaleFactor);
        }

        /// <summary>
        /// Pre-order depth-first search on myModelNode.myName that includes this node. When names
        /// repeat, the first match in pre-order wins; null means no node in the subtree has the
        /// name.
        /// </summary>
        public InstanceNode GetChildById(string aNodeName)
        {
            if (myModelNode.myName == aNodeName)
                return this;
            for (int i = 0; i < myChildNodes.Count; ++i)
            {
                InstanceNode tempInstanceNode = myChildNodes[i].GetChildById(aNodeName);
                if (tempInstanceNode != null)
                    return tempInstanceNode;
            }
            return null;
        }

        /// <summary>
        /// Descent stops at the first skinned node on each branch, which receives the attachment
        /// while its children are not visited. With several skinned branches, each of them receives
        /// the instance.
        /// </summary>
        public void AttachInstance(int aBoneID, Instance aInstance)
        {
            if (mySkinnedInstance != null)
                mySkinnedInstance.AttachInstance(aBoneID, aInstance);
            else
            {
                for (int i = 0; i < myChildNodes.Count; ++i)
                    myChildNodes[i].AttachInstance(aBoneID, aInstance);
            }
        }

        /// <summary>
        /// Uses the same stopping rule as AttachInstance, so a detach reaches the same skinned
        /// nodes an attach with the same tree would have reached.
        /// </summary>
        public void DetachInstance(Instance aInstance)
        {
            if (mySkinnedInstance != null)
                mySkinnedInstance.DetachInstance(aInstance);
            else
            {
                for (int i = 0; i < myChildNodes.Count; ++i)
                    myChildNodes[i].DetachInstance(aInstance);
            }
        }

        /// <summary>
        /// Returns the matrix as it arrives at the named node, built from the transformations of
        /// its ancestors but not its own. Matrix.Identity is also the not-found result, so a child
        /// result equal to Identity is treated as a miss and the search moves on to the next
        /// sibling.
        /// </summary>
        public Matrix GetTransformation(string aNodeName, Matrix aMatrix)
        {
            if (myModelNode.myName == aNodeName)
                return aMatrix;
            // aMatrix is a local copy because Matrix is a struct, so each child starts from the
            // same matrix and a branch that misses does not disturb its siblings.
            myTransformationNodeInstance.TransformWith(ref aMatrix);
            for (int i = 0; i < myChildNodes.Count; ++i)
            {
                Matrix tempMatrix = myChildNodes[i].GetTransformation(aNodeName, aMatrix);
                if (tempMatrix != Matrix.Identity)
                    return tempMatrix;
            }
            return Matrix.Identity;
        }

        /// <summary>
        /// After a match the node returns without searching its own descendants, while its
        /// ancestors keep looping over their other children. Every matching node that is not nested
        /// under another match therefore gets the override.
        /// </summary>
        public void SetOverRide(string aNodeName, Matrix aOverRideMatrix)
        {
            if (myModelNode.myName == aNodeName)
            {
                myTransformationNodeInstance.SetOverRide(aOverRideMatrix);
                // Also apply to MeshDataInstanceNode if linked
                if (myMeshConnection != null)
                {
                    myMeshConnection.myTransformation.SetOverRide(aOverRideMatrix);
                    myMeshConnection.Update(0);
                }
                return;
            }
            for (int i = 0; i < myChildNodes.Count; ++i)
                myChildNodes[i].SetOverRide(aNodeName, aOverRideMatrix);
        }

        /// <summary>
        /// Unlike SetOverRide, every node visited before or at the match clears myIsTrivialFlag on
        /// its model node, not on this instance. CheckForTrivial reads that flag through the
        /// transformation node instance.
        /// </summary>
        public void AdjustOverRide(string aNodeName, Matrix aOverRideMatrix)
        {
            myModelNode.myTransformationNode.myIsTrivialFlag = false;
            if (myModelNode.myName == aNodeName)
            {
                myTransformationNodeInstance.AdjustOverRide(aOverRideMatrix);
                // Also apply to MeshDataInstanceNode if linked
                if (myMeshConnection != null)
                {
                    myMeshConnection.myTransformation.AdjustOverRide(aOverRideMatrix);
                    myMeshConnection.Update(0);
                }
                return;
            }
            for (int i = 0; i < myChildNodes.Count; ++i)
                myChildNodes[i].AdjustOverRide(aNodeName, aOverRideMatrix);
        }

        /// <summary>
        /// Variant with no explicit start: the transformation and the light use their parameterless
        /// PlayAnimation, and skinned instances start at time 0 playing forward.
        /// </summary>
        public void PlayAnimation(int aAnimationID, float aParameter, float aScaleFactor)
        {
            myTransformationNodeInstance.PlayAnimation();
            if (myLightInstance != null)
                myLightInstance.PlayAnimation();
            if (mySkinnedInstance != null)
                mySkinnedInstance.PlayAnimation(0, false, aAnimationID, aParameter, aScaleFactor);
            for (int i = 0; i < myChildNodes.Count; ++i)
                myChildNodes[i].PlayAnimation(aAnimationID, aParameter, aScaleFactor);
        }

        /// <summary>
        /// Largest transformation animation length in the subtree; light and skinned animations are
        /// not part of the maximum.
        /// </summary>
        public float GetAnimationLength()//in seconds
        {
            float returnValue = myTransformationNodeInstance.GetAnimationLength();
            for (int i = 0; i < myChildNodes.Count; ++i)
                returnValue = Math.Max(returnValue, myChildNodes[i].GetAnimationLength());
            return returnValue;
        }

        /// <summary>
        /// Visits every child even after a true result and asks only the transformation instances,
        /// unlike CheckForAnimated, which also looks at skinning and lights.
        /// </summary>
        public bool IsAnimated()
        {
            bool returnValue = myTransformationNodeInstance.IsAnimated();
            for (int i = 0; i < myChildNodes.Count; ++i)
            {
                bool tempBool = myChildNodes[i].IsAnimated();
                if (tempBool)
                    returnValue = true;
            }
            return returnValue;
        }

        /// <summary>
        /// Largest transformation time stamp in the subtree, so nodes whose animations run at
        /// different points report the one that is furthest along.
        /// </summary>
        public float GetAnimationTimeStamp()//in seconds
        {
            float returnValue = myTransformationNodeInstance.GetAnimationTimeStamp();
            for (int i = 0; i < myChildNodes.Count; ++i)
                returnValue = Math.Max(returnValue, myChildNodes[i].GetAnimationTimeStamp());
            return returnValue;
        }

        /// <summary>
        /// Appends the VPL list of each light in pre-order onto the caller's list and never clears
        /// it, so repeated calls accumulate entries.
        /// </summary>
        public void GetVPLs(ref List<VPL> someVPL)
        {
            if (myLightInstance != null)
                someVPL.AddRange(myLightInstance.myVPLList);
            for (int i = 0; i < myChildNodes.Count; ++i)
                myChildNodes[i].GetVPLs(ref someVPL);
        }

        /// <summary>
        /// Only the transformation instances are reversed; the animation ID and scale factor are
        /// passed down without being used.
        /// </summary>
        public void ReverseAnimation(int aAnimationID, float aScaleFactor)
        {
            myTransformationNodeInstance.ReverseAnimation();
            for (int i = 0; i < myChildNodes.Count; ++i)
                myChildNodes[i].ReverseAnimation(aAnimationID, aScaleFactor);
        }

        /// <summary>
        /// True only when the transformation node of every node in the subtree is flagged trivial;
        /// the first false ends the walk. The Trivial traversal methods apply no per-node
        /// transformation and give the whole subtree one matrix.
        /// </summary>
        public bool CheckForTrivial()
        {
            if (!myTransformationNodeInstance.myTransformationNode.myIsTrivialFlag)
                return false;
            for (int i = 0; i < myChildNodes.Count; ++i)
            {
                if (!myChildNodes[i].CheckForTrivial())
                    return false;
            }
            return true;
        }

        /// <summary>
        /// A node counts as animated if its transformation has a nonzero duration, it is skinned,
        /// or its light animation has frames. The result is therefore the OR of
        /// CheckForMeshAnimated and CheckForLightAnimated.
        /// </summary>
        public bool CheckForAnimated()
        {
            if (myTransformationNodeInstance.myTransformationNode.myDuration.TotalSeconds != 0)
                return true;
            if (mySkinnedInstance != null)
                return true;
            if (myLightInstance != null && myLightInstance.myAnimation != null && myLightInstance.myAnimation.ContainsFrames())
                return true;
            for (int i = 0; i < myChildNodes.Count; ++i)
            {
                if (myChildNodes[i].CheckForAnimated())
                    return true;
            }
            return false;
        }

        public bool CheckForMeshAnimated()
        {
            if (myTransformationNodeInstance.myTransformationNode.myDuration.TotalSeconds != 0)
                return true;
            if (mySkinnedInstance != null)
                return true;
            for (int i = 0; i < myChildNodes.Count; ++i)
            {
                if (myChildNodes[i].CheckForMeshAnimated())
                    return true;
            }
            return false;
        }

        public bool CheckForLightAnimated()
        {
            if (myLightInstance != null && myLightInstance.myAnimation != null && myLightInstance.myAnimation.ContainsFrames())
                return true;
            for (int i = 0; i < myChildNodes.Count; ++i)
            {
                if (myChildNodes[i].CheckForLightAnimated())
                    return true;
            }
            return false;
        }

        /// <summary>
        /// True as soon as any node in the subtree owns a particle system instance.
        /// </summary>
        public bool HasParticles()
        {
            if (myParticleSystemInstance != null)
                return true;
            for (int i = 0; i < myChildNodes.Count; ++i)
            {
                if (myChildNodes[i].HasParticles())
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Post-order: every child updates before this node's own SubUpdate.
        /// </summary>
        public void Update(float aElapsedTime)
        {
            for (int i = 0; i < myChildNodes.Count; ++i)
                myChildNodes[i].Update(aElapsedTime);
            SubUpdate(aElapsedTime);
        }

        /// <summary>
        /// Builds this node and then its whole subtree recursively. aToParentSpaceTransform is
        /// passed to TransformWith by ref, so the particle system, the light and all children
        /// receive whatever value TransformWith leaves in it.
        /// </summary>
        public InstanceNode(ModelNode aModelNode, Matrix aToParentSpaceTransform, MeshDataInstanceNode aMeshInstance)
        {
            myChildNodes = new List<InstanceNode>();
            myTint = Color.White.ToVector4();
            mySubstanceTint = 1f;
            myMeshConnection = aMeshInstance;
            myModelNode = aModelNode;
            myBoudingSphere = myModelNode.myBoundingSphere;
            // The culling sphere grows by half, so a model radius of 2 becomes 3; the bounding box
            // is copied unchanged.
            myBoudingSphere.Radius *= 1.5f;
            myBoundingBox = myModelNode.myBoundingBox;
            myTransformationNodeInstance = new TransformationNodeInstance(aModelNode.myTransformationNode);
            if (aModelNode.mySkinnedModel != null)
                mySkinnedInstance = new SkinnedInstance(aModelNode.mySkinnedModel);

            myTransformationNodeInstance.TransformWith(ref aToParentSpaceTransform);
            //Mesh must be added after transformation is applied
            if (aModelNode.myMesh != null)
                myModelInstance = new ModelInstance(aModelNode.myMesh);

            if (aModelNode.myParticleSystem != null)
                myParticleSystemInstance = new ParticleSystemInstance(aModelNode.myParticleSystem, 150, Core.Instance.myRenderer.myPostProcess.myFullScreenHelper.halfPixel, aToParentSpaceTransform, true);

            if (aModelNode.myLight != null)
            {
                // The rotation comes from the light's offset matrix combined with the parent
                // transform. The translation is then replaced by the parent translation plus the
                // offset passed through TransformNormal, which ignores translation. For example,
                // an identity parent rotation with translation (10,0,0) and an offset of (0,2,0)
                // gives a position of (10,2,0).
                Matrix tempTransform = aModelNode.myLight.myLightTransformOffset * aToParentSpaceTransform;
                Vector3 tempLightOffset = aModelNode.myLight.myLightPositionOffset;
                Vector3 tempTransformedLightOffset = Vector3.TransformNormal(tempLightOffset, aToParentSpaceTransform);
                tempTransform.Translation = aToParentSpaceTransform.Translation + tempTransformedLightOffset;
                // All five listed light types build the same LightInstance; any other type leaves
                // myLightInstance null.
                if (aModelNode.myLight.myLightType == LightType.DIRECTIONAL_LIGHT)
                    myLightInstance = new LightInstance(aModelNode.myLight, tempTransform);
                if (aModelNode.myLight.myLightType == LightType.POINT_LIGHT)
                    myLightInstance = new LightInstance(aModelNode.myLight, tempTransform);
                if (aModelNode.myLight.myLightType == LightType.SPOT_LIGHT)
                    myLightInstance = new LightInstance(aModelNode.myLight, tempTransform);
                if (aModelNode.myLight.myLightType == LightType.HEMISPHERE_LIGHT)
                    myLightInstance = new LightInstance(aModelNode.myLight, tempTransform);
                if (aModelNode.myLight.myLightType == LightType.BOX_LIGHT)
                    myLightInstance = new LightInstance(aModelNode.myLight, tempTransform);
            }

            // Children are paired with mesh-data children by index, and only when all of these
            // hold: aMeshInstance has the same name as this model node, both nodes have the same
            // number of children, and the child has no light or particle system. Otherwise the
            // child gets null.
            for (int i = 0; i < aModelNode.myChildNodes.Count; ++i)
            {
                // Skip child MeshDataInstanceNodes that have lights or particles
                MeshDataInstanceNode tempMeshDataInstance = null;
                // Once a name mismatch sets aMeshInstance to null, the remaining iterations skip
                // pairing without repeating the name check.
                if (aMeshInstance != null && aMeshInstance.myMeshDataNode != null)
                {
                    // Check if aMeshInstance actually belongs to this model node
                    // (after previous skips, aMeshInstance might belong to an ancestor)
                    if (aMeshInstance.myMeshDataNode.myName != myModelNode.myName)
                    {
                        // This is an ancestor's data, don't pass to children
                        aMeshInstance = null;
                    }
                    else if (aModelNode.myChildNodes.Count == aMeshInstance.myChildNodes.Count &&
                        aModelNode.myChildNodes[i].myLight == null && aModelNode.myChildNodes[i].myParticleSystem == null)
                    {
                        tempMeshDataInstance = aMeshInstance.myChildNodes[i];
                    }
                }

                InstanceNode tempInstanceNode = new InstanceNode(aModelNode.myChildNodes[i], aToParentSpaceTransform, tempMeshDataInstance);
                myChildNodes.Add(tempInstanceNode);
            }
            // Created last so it starts from the already enlarged sphere.
            myFixedBoundingSphere = new FixedPointBoundingSphere(myBoudingSphere);
        }

        /// <summary>
        /// Adds every node with no culling; because the matrix is passed by value, each child
        /// starts from this node's accumulated matrix and siblings cannot affect one another.
        /// </summary>
        public void AddRenderToProcessTarget(Matrix aToParentSpaceTransform, RenderTargetCollector aRenderProcesstarget)
        {
            myTransformationNodeInstance.TransformWith(ref aToParentSpaceTransform);
            SubAddRenderToProcessTarget(ref aToParentSpaceTransform, aRenderProcesstarget);
            for (int i = 0; i < myChildNodes.Count; ++i)
            {
                myChildNodes[i].AddRenderToProcessTarget(aToParentSpaceTransform, aRenderProcesstarget);
            }
        }

        /// <summary>
        /// No transformation is applied at any level, so all nodes share the caller's matrix. Only
        /// meshes are added: decals also receive the inverse orientation, and lights and particles
        /// are not submitted here.
        /// </summary>
        public void AddToProcessTargetTrivial(ref Matrix aToParentSpaceTransform, ref Matrix myInverseOrientation, RenderTargetCollector aRenderProcesstarget)
        {
            if (myModelInstance != null)
            {
                //prevent decals from not being rendered because of defered rendering
                if (myModelInstance.myModelMesh.myIsDecal)
                    aRenderProcesstarget.AddDecal(myModelInstance.myModelMesh, ref aToParentSpaceTransform, ref myInverseOrientation, ref myTint);
                else
                    aRenderProcesstarget.AddModel(myModelInstance.myModelMesh, ref aToParentSpaceTransform, ref myTint, mySubstanceTint);
            }

            for (int i = 0; i < myChildNodes.Count; ++i)
            {
                myChildNodes[i].AddToProcessTargetTrivial(ref aToParentSpaceTransform, ref myInverseOrientation, aRenderProcesstarget);
            }
        }

        /// <summary>
        /// Submits in the same way as AddRenderToProcessTarget, with every node added and the
        /// hemisphere passed down unchanged.
        /// </summary>
        public void RenderToProcessTarget(Matrix aToParentSpaceTransform, RenderTargetCollector aRenderProcesstarget, ref BoundingHemiSphere aHemiSphere)
        {
            myTransformationNodeInstance.TransformWith(ref aToParentSpaceTransform);
            SubAddRenderToProcessTarget(ref aToParentSpaceTransform, aRenderProcesstarget);
            for (int i = 0; i < myChildNodes.Count; ++i)
            {
                myChildNodes[i].RenderToProcessTarget(aToParentSpaceTransform, aRenderProcesstarget, ref aHemiSphere);
            }
        }

        /// <summary>
        /// The node's own transformation is applied before the test, and a node whose transformed
        /// sphere misses the frustum prunes its whole subtree.
        /// </summary>
        public void RenderToProcessTarget(Matrix aToParentSpaceTransform, RenderTargetCollector aRenderProcesstarget, ref FixedPointFrustrum aFixedPointFrustrum)
        {
            myTransformationNodeInstance.TransformWith(ref aToParentSpaceTransform);
            // A new fixed-point sphere is built on each call from the transformed floating-point
            // sphere.
            if (!aFixedPointFrustrum.Intersects(new FixedPointBoundingSphere(myBoudingSphere.Transform(aToParentSpaceTransform))))
                return;
            SubAddRenderToProcessTarget(ref aToParentSpaceTransform, aRenderProcesstarget);
            for (int i = 0; i < myChildNodes.Count; ++i)
            {
                myChildNodes[i].RenderToProcessTarget(aToParentSpaceTransform, aRenderProcesstarget, ref aFixedPointFrustrum);
            }
        }

        
        /// <summary>
        /// Adds only shadow-casting meshes that have opaque passes and are not decals; no lights or
        /// particles are added and nothing is culled.
        /// </summary>
        public void AddRenderToProcessTargetShadows(Matrix aToParentSpaceTransform, RenderTargetCollector aRenderProcesstarget)
        {
            myTransformationNodeInstance.TransformWith(ref aToParentSpaceTransform);
            if (myModelInstance != null && myModelInstance.myModelMesh.myIsShadowCastingFlag && myModelInstance.myModelMesh.myHasOpaquePasses && !myModelInstance.myModelMesh.myIsDecal)
                aRenderProcesstarget.AddModel(myModelInstance.myModelMesh, ref aToParentSpaceTransform, ref myTint, mySubstanceTint);
            for (int i = 0; i < myChildNodes.Count; ++i)
            {
                myChildNodes[i].AddRenderToProcessTargetShadows(aToParentSpaceTransform, aRenderProcesstarget);
            }
        }

        /// <summary>
        /// Combines the shadow mesh filter of AddRenderToProcessTargetShadows with the
        /// one-shared-matrix walk of the other Trivial methods.
        /// </summary>
        public void AddToProcessTargetTrivialShadows(ref Matrix aToParentSpaceTransform, ref Matrix myInverseOrientation, RenderTargetCollector aRenderProcesstarget)
        {
            if (myModelInstance != null && myModelInstance.myModelMesh.myIsShadowCastingFlag && myModelInstance.myModelMesh.myHasOpaquePasses && !myModelInstance.myModelMesh.myIsDecal)
                aRenderProcesstarget.AddModel(myModelInstance.myModelMesh, ref aToParentSpaceTransform, ref myTint, mySubstanceTint);
            for (int i = 0; i < myChildNodes.Count; ++i)
            {
                myChildNodes[i].AddToProcessTargetTrivialShadows(ref aToParentSpaceTransform, ref myInverseOrientation, aRenderProcesstarget);
            }
        }

        /// <summary>
        /// Frustum-culled shadow walk: the same mesh filter as AddRenderToProcessTargetShadows,
        /// with each subtree pruned when its transformed sphere misses.
        /// </summary>
        public void RenderToProcessTargetShadows(Matrix aToParentSpaceTransform, RenderTargetCollector aRenderProcesstarget, ref FixedPointFrustrum aFixedPointFrustrum)
        {
            myTransformationNodeInstance.TransformWith(ref aToParentSpaceTransform);
            if (!aFixedPointFrustrum.Intersects(new FixedPointBoundingSphere(myBoudingSphere.Transform(aToParentSpaceTransform))))
                return;
            if (myModelInstance != null && myModelInstance.myModelMesh.myIsShadowCastingFlag && myModelInstance.myModelMesh.myHasOpaquePasses && !myModelInstance.myModelMesh.myIsDecal)
                aRenderProcesstarget.AddModel(myModelInstance.myModelMesh, ref aToParentSpaceTransform, ref myTint, mySubstanceTint);
            for (int i = 0; i < myChildNodes.Count; ++i)
            {
                myChildNodes[i].RenderToProcessTargetShadows(aToParentSpaceTransform, aRenderProcesstarget, ref aFixedPointFrustrum);
            }
        }

        /// <summary>
        /// Filters meshes by myIsDrawnInMapFlag instead of the shadow flag, and also places and
        /// adds lights.
        /// </summary>
        public void RenderToProcessTargetShadowCasters(Matrix aToParentSpaceTransform, RenderTargetCollector aRenderProcesstarget, ref FixedPointFrustrum aFixedPointFrustrum)
        {
            myTransformationNodeInstance.TransformWith(ref aToParentSpaceTransform);
            if (!aFixedPointFrustrum.Intersects(new FixedPointBoundingSphere(myBoudingSphere.Transform(aToParentSpaceTransform))))
                return;
            SubAddRenderToProcessTargetShadowCasters(ref aToParentSpaceTransform, aRenderProcesstarget);
            for (int i = 0; i < myChildNodes.Count; ++i)
            {
                myChildNodes[i].RenderToProcessTargetShadowCasters(aToParentSpaceTransform, aRenderProcesstarget, ref aFixedPointFrustrum);
            }
        }

        /// <summary>
        /// Adds lights only, and only those whose data casts shadows; meshes are never submitted.
        /// </summary>
        public void RenderToProcessTargetOnlyShadows(Matrix aToParentSpaceTransform, RenderTargetCollector aRenderProcesstarget, ref FixedPointFrustrum aFixedPointFrustrum)
        {
            myTransformationNodeInstance.TransformWith(ref aToParentSpaceTransform);
            if (!aFixedPointFrustrum.Intersects(new FixedPointBoundingSphere(myBoudingSphere.Transform(aToParentSpaceTransform))))
                return;
            SubAddRenderToProcessTargetOnlyShadows(ref aToParentSpaceTransform, aRenderProcesstarget);
            for (int i = 0; i < myChildNodes.Count; ++i)
            {
                myChildNodes[i].RenderToProcessTargetOnlyShadows(aToParentSpaceTransform, aRenderProcesstarget, ref aFixedPointFrustrum);
            }
        }

        /// <summary>
        /// The unculled form of RenderToProcessTargetShadowCasters.
        /// </summary>
        public void AddRenderToProcessTargetShadowCasters(Matrix aToParentSpaceTransform, RenderTargetCollector aRenderProcesstarget)
        {
            myTransformationNodeInstance.TransformWith(ref aToParentSpaceTransform);
            SubAddRenderToProcessTargetShadowCasters(ref aToParentSpaceTransform, aRenderProcesstarget);
            for (int i = 0; i < myChildNodes.Count; ++i)
            {
                myChildNodes[i].AddRenderToProcessTargetShadowCasters(aToParentSpaceTransform, aRenderProcesstarget);
            }
        }

        /// <summary>
        /// The unculled form of RenderToProcessTargetOnlyShadows.
        /// </summary>
        public void AddRenderToProcessTargetOnlyShadows(Matrix aToParentSpaceTransform, RenderTargetCollector aRenderProcesstarget)
        {
            myTransformationNodeInstance.TransformWith(ref aToParentSpaceTransform);
            SubAddRenderToProcessTargetOnlyShadows(ref aToParentSpaceTransform, aRenderProcesstarget);
            for (int i = 0; i < myChildNodes.Count; ++i)
            {
                myChildNodes[i].AddRenderToProcessTargetOnlyShadows(aToParentSpaceTransform, aRenderProcesstarget);
            }
        }

        /// <summary>
        /// Each node is tested with the shared, untransformed caller matrix, and a miss prunes the
        /// subtree.
        /// </summary>
        public void RenderToProcessTargetTrivialShadows(ref Matrix aToParentSpaceTransform, ref Matrix myInverseOrientation, RenderTargetCollector aRenderProcesstarget, ref FixedPointFrustrum aFixedPointFrustrum)
        {
            if (!aFixedPointFrustrum.Intersects(new FixedPointBoundingSphere(myBoudingSphere.Transform(aToParentSpaceTransform))))
                return;
            if (myModelInstance != null && myModelInstance.myModelMesh.myIsShadowCastingFlag && myModelInstance.myModelMesh.myHasOpaquePasses && !myModelInstance.myModelMesh.myIsDecal)
                aRenderProcesstarget.AddModel(myModelInstance.myModelMesh, ref aToParentSpaceTransform, ref myTint, mySubstanceTint);
            for (int i = 0; i < myChildNodes.Count; ++i)
            {
                myChildNodes[i].RenderToProcessTargetTrivialShadows(ref aToParentSpaceTransform, ref myInverseOrientation, aRenderProcesstarget, ref aFixedPointFrustrum);
            }
        }

        /// <summary>
        /// For light nodes the transformed sphere's centre is shifted by the light data's position
        /// offset as given, without transforming the offset, before the volume test. Other nodes
        /// test the transformed sphere directly.
        /// </summary>
        public void RenderToProcessTarget(Matrix aToParentSpaceTransform, RenderTargetCollector aRenderProcesstarget, BoundingVolume aBoundingVolume)
        {
            myTransformationNodeInstance.TransformWith(ref aToParentSpaceTransform);
            if (myLightInstance != null)
            {
                BoundingSphere tempBoudingSphere = myBoudingSphere.Transform(aToParentSpaceTransform);
                tempBoudingSphere.Center += myLightInstance.myLightData.myLightPositionOffset;
                if (!aBoundingVolume.Intersects(tempBoudingSphere))
                    return;
            }
            else
            {
                if (!aBoundingVolume.Intersects(myBoudingSphere.Transform(aToParentSpaceTransform)))
                    return;
            }
            SubAddRenderToProcessTarget(ref aToParentSpaceTransform, aRenderProcesstarget);
            for (int i = 0; i < myChildNodes.Count; ++i)
            {
                myChildNodes[i].RenderToProcessTarget(aToParentSpaceTransform, aRenderProcesstarget, aBoundingVolume);
            }
        }

        /// <summary>
        /// This node is submitted without a test; from the children down, the culled
        /// bounding-volume overload takes over.
        /// </summary>
        public void RenderToProcessTargetFirst(Matrix aToParentSpaceTransform, RenderTargetCollector aRenderProcesstarget, BoundingVolume aBoundingVolume)
        {
            myTransformationNodeInstance.TransformWith(ref aToParentSpaceTransform);
            SubAddRenderToProcessTarget(ref aToParentSpaceTransform, aRenderProcesstarget);
            for (int i = 0; i < myChildNodes.Count; ++i)
            {
                myChildNodes[i].RenderToProcessTarget(aToParentSpaceTransform, aRenderProcesstarget, aBoundingVolume);
            }
        }

        /// <summary>
        /// Nothing is culled here; each child's fixed-point sphere is moved to the centre of its
        /// transformed sphere before the child recurses, and aHemiSphere is only passed along.
        /// </summary>
        public void RenderToProcessTargetTrivial(ref Matrix aToParentSpaceTransform, ref Matrix myInverseOrientation, RenderTargetCollector aRenderProcesstarget, ref BoundingHemiSphere aHemiSphere)
        {
            if (myModelInstance != null)
            {
                if (myModelInstance.myModelMesh.myIsDecal)
                    aRenderProcesstarget.AddDecal(myModelInstance.myModelMesh, ref aToParentSpaceTransform, ref myInverseOrientation, ref myTint);
                else
                    aRenderProcesstarget.AddModel(myModelInstance.myModelMesh, ref aToParentSpaceTransform, ref myTint, mySubstanceTint);
            }
            for (int i = 0; i < myChildNodes.Count; ++i)
            {
                myChildNodes[i].myFixedBoundingSphere.Move(myChildNodes[i].myBoudingSphere.Transform(aToParentSpaceTransform).Center);
                myChildNodes[i].RenderToProcessTargetTrivial(ref aToParentSpaceTransform, ref myInverseOrientation, aRenderProcesstarget, ref aHemiSphere);
            }
        }

        /// <summary>
        /// The caller is responsible for testing this node. Each child is tested after its
        /// fixed-point sphere is moved, so only children whose sphere meets the frustum are
        /// visited.
        /// </summary>
        public void RenderToProcessTargetTrivial(ref Matrix aToParentSpaceTransform, ref Matrix myInverseOrientation, RenderTargetCollector aRenderProcesstarget, ref FixedPointFrustrum aFixedPointFrustrum)
        {
            if (myModelInstance != null)
            {
                if (myModelInstance.myModelMesh.myIsDecal)
                    aRenderProcesstarget.AddDecal(myModelInstance.myModelMesh, ref aToParentSpaceTransform, ref myInverseOrientation, ref myTint);
                else
                    aRenderProcesstarget.AddModel(myModelInstance.myModelMesh, ref aToParentSpaceTransform, ref myTint, mySubstanceTint);
            }
            for (int i = 0; i < myChildNodes.Count; ++i)
            {
                myChildNodes[i].myFixedBoundingSphere.Move(myChildNodes[i].myBoudingSphere.Transform(aToParentSpaceTransform).Center);
                if (aFixedPointFrustrum.Intersects(myChildNodes[i].myFixedBoundingSphere))
                    myChildNodes[i].RenderToProcessTargetTrivial(ref aToParentSpaceTransform, ref myInverseOrientation, aRenderProcesstarget, ref aFixedPointFrustrum);
            }
        }

        /// <summary>
        /// Like the frustum Trivial overload, but children are tested with a freshly transformed
        /// floating-point sphere and there is no fixed-point sphere to move.
        /// </summary>
        public void RenderToProcessTargetTrivial(ref Matrix aToParentSpaceTransform, ref Matrix myInverseOrientation, RenderTargetCollector aRenderProcesstarget, BoundingVolume aBoundingVolume)
        {
            if (myModelInstance != null)
            {
                if (myModelInstance.myModelMesh.myIsDecal)
                    aRenderProcesstarget.AddDecal(myModelInstance.myModelMesh, ref aToParentSpaceTransform, ref myInverseOrientation, ref myTint);
                else
                    aRenderProcesstarget.AddModel(myModelInstance.myModelMesh, ref aToParentSpaceTransform, ref myTint, mySubstanceTint);
            }
            for (int i = 0; i < myChildNodes.Count; ++i)
            {
                if (aBoundingVolume.Intersects(myChildNodes[i].myBoudingSphere.Transform(aToParentSpaceTransform)))
                    myChildNodes[i].RenderToProcessTargetTrivial(ref aToParentSpaceTransform, ref myInverseOrientation, aRenderProcesstarget, aBoundingVolume);
            }
        }

        /// <summary>
        /// Children reset first; this node resets only its light, and only when the light data
        /// carries an animation. Transformation and particle timing are not reset here.
        /// </summary>
        public void ResetTime()
        {
            for (int i = 0; i < myChildNodes.Count; i++)
                myChildNodes[i].ResetTime();

            if (myLightInstance != null && myLightInstance.myLightData.myAnimation != null)
                myLightInstance.ResetTime();
        }

        /// <summary>
        /// Counts nodes with a light instance, in the same pre-order that GetLightById uses.
        /// </summary>
        public int CountLights()
        {
            int tempI = 0;
            if (myLightInstance != null)
                tempI++;
            for (int i = 0; i < myChildNodes.Count; ++i)
                tempI += myChildNodes[i].CountLights();
            return tempI;
        }

        /// <summary>
        /// Takes a pre-order index. For example, with a light on this node, child A holding two
        /// lights and child B holding one: ID 0 returns this node's light; ID 2 becomes 1, which is
        /// below A's count of 2, so A returns its light 1; ID 3 becomes 2, minus A's 2 gives 0, so
        /// B returns its first light; ID 4 ends as null.
        /// </summary>
        public LightInstance GetLightById(int aID)
        {
            if (myLightInstance != null)
            {
                if (aID == 0)
                    return myLightInstance;
                aID--;
            }

            for (int i = 0; i < myChildNodes.Count; ++i)
            {
                // CountLights walks the child's whole subtree and is called up to twice per child,
                // so a lookup costs one count of each skipped subtree at every level.
                if (aID < myChildNodes[i].CountLights())
                    return myChildNodes[i].GetLightById(aID);
                aID -= myChildNodes[i].CountLights();
            }
            return null;
        }

        /// <summary>
        /// Used by the main draw walks: it adds non-decal meshes (decals come only from the Trivial
        /// paths), repositions and adds the light, and orients and adds the particle system.
        /// </summary>
        protected void SubAddRenderToProcessTarget(ref Matrix aToParentSpaceTransform, RenderTargetCollector aRenderProcesstarget)
        {
            if (myModelInstance != null && !myModelInstance.myModelMesh.myIsDecal)
                aRenderProcesstarget.AddModel(myModelInstance.myModelMesh, ref aToParentSpaceTransform, ref myTint, mySubstanceTint);
            if (myLightInstance != null)
            {
                // The light's matrix and position are recomputed from the current matrix on every
                // call, using the same offset rule as the constructor, so animated parents move
                // the light.
                myLightInstance.myMatrix = myLightInstance.GetLightoffsetRotation() * aToParentSpaceTransform;
                Vector3 tempLightOffset = myLightInstance.GetLightoffsetPosition();
                Vector3 tempTransformedLightOffset = Vector3.TransformNormal(tempLightOffset, aToParentSpaceTransform);
                myLightInstance.myPosition = aToParentSpaceTransform.Translation + tempTransformedLightOffset;
                aRenderProcesstarget.AddLight(myLightInstance);
            }
            if (myParticleSystemInstance != null)
            {
                myParticleSystemInstance.SetOrientation(ref aToParentSpaceTransform);
                myParticleSystemInstance.AddToProcessTarget(aRenderProcesstarget);
            }
        }

        /// <summary>
        /// Same as SubAddRenderToProcessTarget except that meshes must have myIsDrawnInMapFlag set
        /// and particles are never added.
        /// </summary>
        protected void SubAddRenderToProcessTargetShadowCasters(ref Matrix aToParentSpaceTransform, RenderTargetCollector aRenderProcesstarget)
        {
            if (myModelInstance != null && myModelInstance.myModelMesh.myIsDrawnInMapFlag && !myModelInstance.myModelMesh.myIsDecal)
                aRenderProcesstarget.AddModel(myModelInstance.myModelMesh, ref aToParentSpaceTransform, ref myTint, mySubstanceTint);
            if (myLightInstance != null)
            {
                myLightInstance.myMatrix = myLightInstance.GetLightoffsetRotation() * aToParentSpaceTransform;
                Vector3 tempLightOffset = myLightInstance.GetLightoffsetPosition();
                Vector3 tempTransformedLightOffset = Vector3.TransformNormal(tempLightOffset, aToParentSpaceTransform);
                myLightInstance.myPosition = aToParentSpaceTransform.Translation + tempTransformedLightOffset;
                aRenderProcesstarget.AddLight(myLightInstance);
            }
        }

        protected void SubAddRenderToProcessTargetOnlyShadows(ref Matrix aToParentSpaceTransform, RenderTargetCollector aRenderProcesstarget)
        {
            if (myLightInstance != null)
            {
                // Every light is repositioned, including those that then fail the shadow check and
                // are not added.
                myLightInstance.myMatrix = myLightInstance.GetLightoffsetRotation() * aToParentSpaceTransform;
                Vector3 tempLightOffset = myLightInstance.GetLightoffsetPosition();
                Vector3 tempTransformedLightOffset = Vector3.TransformNormal(tempLightOffset, aToParentSpaceTransform);
                myLightInstance.myPosition = aToParentSpaceTransform.Translation + tempTransformedLightOffset;
                if (myLightInstance.myLightData.myCastsShadowFlag)
                    aRenderProcesstarget.AddLight(myLightInstance);
            }
        }

        /// <summary>
        /// Updates this node's light, transformation and particles in that order; the skinned
        /// instance is not updated here.
        /// </summary>
        protected void SubUpdate(float aElapsedTime)
        {
            if (myLightInstance != null)
                myLightInstance.Update(aElapsedTime);
            myTransformationNodeInstance.Update(aElapsedTime);
            if (myParticleSystemInstance != null)
                myParticleSystemInstance.Update(aElapsedTime);
        }
    }
}
