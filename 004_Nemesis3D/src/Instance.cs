/*
 * Places one model hierarchy in the world. It owns an InstanceNode built from a model and mesh
 * node, keeps the world orientation with its inverse, and caches bounds derived from both. The
 * constructor and Reset read bounds and flags from the hierarchy. Move recomputes the bounds that
 * depend on orientation and reinserts the instance into the scene quad tree when it leaves its
 * node. The render and add methods share one dispatch: nothing when disabled, whole skinned models
 * through their bone transforms, otherwise a trivial or full hierarchy path chosen by
 * myIsTrivialFlag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Common;
using Nemesis3D;
using Nemesis3DCommon;



namespace Nemesis3D 
{
    public class Instance : System.IDisposable
    {
        /// <summary>
        /// Set by CheckForTrivial in the constructor and in Reset, and forced false by SetOverRide
        /// and AdjustOverRide. When true, the trivial render paths are used, which take the
        /// orientation and its inverse by reference.
        /// </summary>
        private bool myIsTrivialFlag = true;
        public InstanceNode myHierarachy;
        public Matrix myOrientation;
        /// <summary>
        /// Recomputed together with myOrientation in the constructor and in Move; Reset keeps the
        /// orientation, so the inverse still matches it.
        /// </summary>
        public Matrix myInverseOrientation;
        
        /// <summary>
        /// The hierarchy sphere under its root transformation only. myCurrentSphere applies
        /// myOrientation on top of it, so Move can rebuild the world sphere without touching the
        /// hierarchy.
        /// </summary>
        private BoundingSphere mySphere;
        public BoundingSphere myCurrentSphere;
        public BoundingBox myCurrentBox;
        /// <summary>
        /// Built from myCurrentSphere; Move passes it only the new center.
        /// </summary>
        public FixedPointBoundingSphere myFixedBoundingSphere; 

        /// <summary>
        /// The quad tree node holding the instance. While it is null, Move skips the reinsertion
        /// check.
        /// </summary>
        public QuadTreeNode myNode;
        

        public bool myIsAnimatedFlag;
        public bool myIsDynamic = false;
        public bool myHasMeshAniamtion;
        public bool myHasLightAniamtion;

        /// <summary>
        /// When set, Update clamps a negative elapsed time to zero unless Root is resetting, so the
        /// hierarchy is not stepped backwards outside a reset.
        /// </summary>
        public bool myNOReverseFlag;

        /// <summary>
        /// Set by Move and cleared at the start of Update.
        /// </summary>
        private bool myIsUpdated = true;

        /// <summary>
        /// Cleared by Disable. Every render and add method returns at once while it is false.
        /// </summary>
        private bool myIsEnabled = true;

        private bool myHasParticles = false;

        public bool myIsTransparentFlag = false;
        
        public string myInstanceName;

        public Vector4 myTint = Color.White.ToVector4();
        public float mySubstanceTint = 1f;

        public int myLastRenderFrame = -1;

        /// <summary>
        /// The hierarchy is built first, because every bound and flag below is read from it.
        /// </summary>
        public Instance(ModelNode aModelNode, Matrix aOrientation, string aInstanceName, MeshDataInstanceNode aMeshNode)
        {
            myHierarachy = new InstanceNode(aModelNode, aOrientation, aMeshNode);
            myOrientation = aOrientation;
            myInverseOrientation = Matrix.Invert(myOrientation);

            mySphere = myHierarachy.myBoudingSphere.Transform(myHierarachy.myTransformationNodeInstance.GetTransformation());
            myCurrentSphere = mySphere.Transform(myOrientation);
            myCurrentBox = GetTransformedBBox(myHierarachy.myBoundingBox);

            myIsTrivialFlag = myHierarachy.CheckForTrivial();
            myIsAnimatedFlag = myHierarachy.CheckForAnimated();
            myHasMeshAniamtion = myHierarachy.CheckForMeshAnimated();
            myHasLightAniamtion = myHierarachy.CheckForLightAnimated();
            myFixedBoundingSphere = new FixedPointBoundingSphere(myCurrentSphere);

            myInstanceName = aInstanceName;

            myHasParticles = myHierarachy.HasParticles();

            myIsTransparentFlag = myHierarachy.IsTransparent();
        }

        public void DisableTransparentPass()
        {
            myHierarachy.DisableTransparentPass();
        }
        public void EnableTransparentPass()
        {
            myHierarachy.EnableTransparentPass();
        }

        public void Dispose()
        {
            myHierarachy.Dispose();

        }


        /// <summary>
        /// The tint is also kept on the instance, because the skinned render branches pass myTint
        /// and mySubstanceTint straight to the collector.
        /// </summary>
        public void SetTint(Vector4 aTint, float aSubstanceTint)
        {
            myTint = aTint;
            mySubstanceTint = aSubstanceTint;
            myHierarachy.SetTint(myTint,aSubstanceTint);
        }

       

        public void Disable()
        {
            myIsEnabled = false;
        }

        public void Enable()
        {
            myIsEnabled = true;
        }

        /// <summary>
        /// A skinned instance counts as animated without asking the hierarchy.
        /// </summary>
        public bool IsAnimated()
        {
            if (myHierarachy.mySkinnedInstance != null)
            {
                return true;
            }

            return myHierarachy.IsAnimated();
        }

        public void AttachInstance(int aBoneID, Instance aInstance)
        {
            myHierarachy.AttachInstance(aBoneID, aInstance);
            
        }
        public void DetachInstance(Instance aInstance)
        {
            myHierarachy.DetachInstance(aInstance);
        }


        public void PlayAnimation(float aStartTime, bool aIsReversedFlag, int aAnimationID, float aParameter, float aScalefactor)
        {
            myHierarachy.PlayAnimation(aStartTime, aIsReversedFlag, aAnimationID, aParameter, aScalefactor);
        }


        public void PlayAnimation(int aAnimationID, float aParameter, float aScalefactor)
        {
            myHierarachy.PlayAnimation(aAnimationID, aParameter, aScalefactor);
        }

        public void ReverseAnimation(int aAnimationID, float aScalefactor)
        {
            myHierarachy.ReverseAnimation(aAnimationID, aScalefactor);
        }

        
        /// <summary>
        /// Scratch corners shared by GetTransformedBBox calls; each call overwrites them instead of
        /// allocating.
        /// </summary>
        Vector3[] BBpoints = new Vector3[8];
        /// <summary>
        /// With XNA's row vectors, the corners get the root transformation first and then the
        /// orientation, and a new axis-aligned box encloses them. A rotation grows the box: a cube
        /// 2 wide, turned 45 degrees about Y, spans about 2.83 in X and Z.
        /// </summary>
        private BoundingBox GetTransformedBBox(BoundingBox aBox)
        {
             Matrix lTransform = myHierarachy.myModelNode.myTransformationNode.GetTransformation(0) * myOrientation;
             aBox.GetCorners(BBpoints);
             Vector3.Transform(BBpoints, ref lTransform, BBpoints);
            return BoundingBox.CreateFromPoints(BBpoints);
        }
        
        
        /// <summary>
        /// The box must be updated before the reinsertion below, because GetEnv(this) reads its
        /// center.
        /// </summary>
        public void Move(ref Matrix aOrientation)
        {
            myIsUpdated = true;
            myOrientation = aOrientation;
            myInverseOrientation = Matrix.Invert(myOrientation);
            myCurrentSphere = mySphere.Transform(myOrientation);
            myCurrentBox = GetTransformedBBox(myHierarachy.myBoundingBox);
            myFixedBoundingSphere.Move(myCurrentSphere.Center);
            
            // Reinsertion happens only when the node no longer fully contains the new sphere, and
            // a sphere that merely intersects counts as outside. The environment is looked up
            // again for the new place.
            if ((myNode != null) && (myNode.myBoundingBox.Contains(myCurrentSphere) != ContainmentType.Contains) )
            {
                Core.Instance.myLogicRenderer.myScene.myQuadTree.RemoveInstance(this);
                Core.Instance.myLogicRenderer.myScene.myQuadTree.AddInstance(new Enviromental.EnvInstance(this, Core.Instance.myCurrentScene.myEnviroments.GetEnv(this)));
            }
        }




        public void Update(float aElapsedTime)
        {
            if (myNOReverseFlag && !Root.Instance.myIsResetingFlag)
            {
                aElapsedTime = Math.Max(aElapsedTime, 0f);
            }
            myIsUpdated = false;
            // Instances without animation or particles skip the hierarchy step. A skinned instance
            // is then also updated with the current orientation and the same elapsed time.
            if (myIsAnimatedFlag  || myHasParticles )
            {
                myHierarachy.Update(aElapsedTime);

                if (myHierarachy.mySkinnedInstance != null)
                {
                    myHierarachy.mySkinnedInstance.Update(myOrientation, aElapsedTime);
                }
            }

            
        }

        /// <summary>
        /// Applies the per-light settings in list order. Indices wrap through GetLightforIndex:
        /// with 2 lights and 3 entries, the third entry goes to light 0 again and overrides the
        /// first. With no lights the method returns before changing anything.
        /// </summary>
        public void SetLightData(List<LevelInstance_Model_LightInstance> someLightData)
        {
            if (GetLightforIndex(0) == null)
            {
                return;
            }
            for (int i = 0; i < someLightData.Count; i++)
            {
                // A light keeps an animation only when both the entry and the light data have one;
                // otherwise any earlier animation instance is dropped.
                if (someLightData[i].myHasAnimationFlag && GetLightforIndex(i).myLightData.myAnimation != null)
                {
                    // A light animation marks the whole instance as animated, so Update steps the
                    // hierarchy.
                    myIsAnimatedFlag = true;
                    GetLightforIndex(i).myAnimationStartTime = someLightData[i].myStartUpTimeFlag;
                    GetLightforIndex(i).myAnimation = new LightAnimationInstance(GetLightforIndex(i).myLightData.myAnimation, GetLightforIndex(i).myAnimationStartTime);
                    if (someLightData[i].myReversedAnimationFlag)
                    {
                        GetLightforIndex(i).ReverseAniamtion();
                    }

                    
                }
                else
                {
                    GetLightforIndex(i).myAnimation = null;
                }

                // Baked VPLs are assigned for every entry, animated or not.
                GetLightforIndex(i).myVPLList = someLightData[i].myBakedVPLs;
            }
            // Hierarchy time is reset once, after all lights are set.
            myHierarachy.ResetTime();
        }

        public void GetVPLs(ref List<VPL> someVPL)
        {
            myHierarachy.GetVPLs(ref someVPL);
        }

        /// <summary>
        /// Rebuilds the hierarchy from a new model and mesh node. Orientation, name, tint fields,
        /// quad tree node and enabled state are kept, and bounds and flags are recomputed as in the
        /// constructor.
        /// </summary>
        public void Reset(ModelNode aModelNode, MeshDataInstanceNode aMeshNode)
        {
            myHierarachy = new InstanceNode(aModelNode, myOrientation, aMeshNode);

            mySphere = myHierarachy.myBoudingSphere.Transform(myHierarachy.myTransformationNodeInstance.GetTransformation());
            myCurrentSphere = mySphere.Transform(myOrientation);
            myCurrentBox = GetTransformedBBox(myHierarachy.myBoundingBox);

            myIsTrivialFlag = myHierarachy.CheckForTrivial();
            myIsAnimatedFlag = myHierarachy.CheckForAnimated();
            myHasMeshAniamtion = myHierarachy.CheckForMeshAnimated();
            myHasLightAniamtion = myHierarachy.CheckForLightAnimated();
            myFixedBoundingSphere = new FixedPointBoundingSphere(myCurrentSphere);

            myHasParticles = myHierarachy.HasParticles();

            myIsTransparentFlag = myHierarachy.IsTransparent();
        }
        public Matrix GetTransformation(string aNodeName)
        {
            return myHierarachy.GetTransformation(aNodeName, myOrientation);
        }

        /// <summary>
        /// An override clears myIsTrivialFlag, so rendering switches to the full hierarchy path;
        /// only Reset can set it again.
        /// </summary>
        public void SetOverRide(string aNodeName, Matrix aOverRideMatrix)
        {
            myIsTrivialFlag = false;
            myHierarachy.SetOverRide(aNodeName, aOverRideMatrix);
        }
        public void AdjustOverRide(string aNodeName, Matrix aOverRideMatrix)
        {
            myIsTrivialFlag = false;
            myHierarachy.AdjustOverRide(aNodeName, aOverRideMatrix);
        }

    
        public float GetAnimationLength()
        {
            return myHierarachy.GetAnimationLength();
        }

        public float GetAnimationTimeStamp()
        {
            return myHierarachy.GetAnimationTimeStamp();
        }
   
        

        /// <summary>
        /// Maps any integer onto the existing lights by wrapping. With 3 lights, -1 becomes 2 and 4
        /// becomes 1. Returns null when there are no lights.
        /// </summary>
        public LightInstance GetLightforIndex(int aIndex)
        {
            int lCount = myHierarachy.CountLights();
            if (lCount == 0)
            {
                return null;
            }
            // Adding the count until the index is non-negative avoids C#'s negative remainder.
            while (aIndex < 0)
            {
                aIndex += lCount;
            }
            aIndex %= lCount;
            return myHierarachy.GetLightById(aIndex);
        }


        // Render TO backBufferGroup ==============================>

        public void RenderToProcessTarget(RenderTargetCollector aRenderProcesstarget, ref BoundingHemiSphere aHemiSphere)
        {
            // Disabled instances add nothing. The overloads below follow the same order, skinned
            // model first and then the trivial or full path, except where noted.
            if (!myIsEnabled)
            {
                return;
            }
            if (myHierarachy.mySkinnedInstance != null)
            {
                
                // A skinned model goes to the collector whole, with its bone transforms and tint;
                // the hemisphere is not consulted for it.
                aRenderProcesstarget.AddSkinnedObject(myHierarachy.myModelNode, myHierarachy.mySkinnedInstance.BoneTransforms, ref myTint, mySubstanceTint);
                return;
            }
            if (!myIsTrivialFlag)
            {
                // The full path takes the orientation by value; the trivial path also needs the
                // inverse orientation.
                myHierarachy.RenderToProcessTarget(myOrientation, aRenderProcesstarget, ref aHemiSphere);
            }
            else
            {
                myHierarachy.RenderToProcessTargetTrivial(ref myOrientation,ref myInverseOrientation, aRenderProcesstarget, ref aHemiSphere);
            }
        }

        public void RenderToProcessTarget(RenderTargetCollector aRenderProcesstarget, ref FixedPointFrustrum aFixedPointFrustrum)
        {
            if (!myIsEnabled)
            {
                return;
            }
            if (myHierarachy.mySkinnedInstance != null)
            {
                aRenderProcesstarget.AddSkinnedObject(myHierarachy.myModelNode, myHierarachy.mySkinnedInstance.BoneTransforms, ref myTint, mySubstanceTint);
                return;
            }
            if (!myIsTrivialFlag)
            {
                myHierarachy.RenderToProcessTarget(myOrientation, aRenderProcesstarget, ref aFixedPointFrustrum);
            }
            else
            {
                myHierarachy.RenderToProcessTargetTrivial(ref myOrientation,ref myInverseOrientation, aRenderProcesstarget, ref aFixedPointFrustrum);
            }
        }
        public void RenderToProcessTargetShadows(RenderTargetCollector aRenderProcesstarget, ref FixedPointFrustrum aFixedPointFrustrum)
        {
            if (!myIsEnabled)
            {
                return;
            }

            if (myHierarachy.mySkinnedInstance != null)
            {
                aRenderProcesstarget.AddSkinnedObject(myHierarachy.myModelNode, myHierarachy.mySkinnedInstance.BoneTransforms, ref myTint, mySubstanceTint);
                return;
            }
            if (!myIsTrivialFlag)
            {
                myHierarachy.RenderToProcessTargetShadows(myOrientation, aRenderProcesstarget, ref aFixedPointFrustrum);
            }
            else
            {
                myHierarachy.RenderToProcessTargetTrivialShadows(ref myOrientation, ref myInverseOrientation, aRenderProcesstarget, ref aFixedPointFrustrum);
            }
        }

        public void RenderToProcessTarget(RenderTargetCollector aRenderProcesstarget,  BoundingVolume aBoundingVolumeFrustrum)
        {
            if (!myIsEnabled)
            {
                return;
            }

            if (myHierarachy.mySkinnedInstance != null)
            {
                aRenderProcesstarget.AddSkinnedObject(myHierarachy.myModelNode, myHierarachy.mySkinnedInstance.BoneTransforms, ref myTint, mySubstanceTint);
                return;
            }
            if (!myIsTrivialFlag)
            {
                // With a BoundingVolume, the full path enters the hierarchy through
                // RenderToProcessTargetFirst.
                myHierarachy.RenderToProcessTargetFirst(myOrientation, aRenderProcesstarget, aBoundingVolumeFrustrum);
            }
            else
            {
                myHierarachy.RenderToProcessTargetTrivial(ref myOrientation, ref myInverseOrientation, aRenderProcesstarget, aBoundingVolumeFrustrum);
            }
        }
        /// <summary>
        /// Adds without any culling volume, using the same skinned and trivial dispatch.
        /// </summary>
        public void AddToProcessTarget(RenderTargetCollector aRenderProcesstarget)
        {
            if (!myIsEnabled)
            {
                return;
            }
            if (myHierarachy.mySkinnedInstance != null)
            {
                aRenderProcesstarget.AddSkinnedObject(myHierarachy.myModelNode, myHierarachy.mySkinnedInstance.BoneTransforms, ref myTint, mySubstanceTint);
                return;
            }
            if (!myIsTrivialFlag)
            {
                myHierarachy.AddRenderToProcessTarget(myOrientation, aRenderProcesstarget);
            }
            else
            {
                myHierarachy.AddToProcessTargetTrivial(ref myOrientation,ref myInverseOrientation, aRenderProcesstarget);
            }
        }
        
        

        public void AddToProcessTargetShadows(RenderTargetCollector aRenderProcesstarget)
        {
            if (!myIsEnabled)
            {
                return;
            }

            if (myHierarachy.mySkinnedInstance != null)
            {
                aRenderProcesstarget.AddSkinnedObject(myHierarachy.myModelNode, myHierarachy.mySkinnedInstance.BoneTransforms, ref myTint, mySubstanceTint);
                return;
            }
            if (!myIsTrivialFlag)
            {
                myHierarachy.AddRenderToProcessTargetShadows(myOrientation, aRenderProcesstarget);
            }
            else
            {
                myHierarachy.AddToProcessTargetTrivialShadows(ref myOrientation,ref myInverseOrientation, aRenderProcesstarget);
            }
        }

        /// <summary>
        /// Shadow casters have no trivial branch: every hierarchy that is not skinned takes the
        /// full caster path.
        /// </summary>
        public void AddToProcessTargetShadowCasters(RenderTargetCollector aRenderProcesstarget)
        {
            if (!myIsEnabled)
            {
                return;
            }

            if (myHierarachy.mySkinnedInstance != null)
            {
                aRenderProcesstarget.AddSkinnedObject(myHierarachy.myModelNode, myHierarachy.mySkinnedInstance.BoneTransforms, ref myTint, mySubstanceTint);
                return;
            }

            myHierarachy.AddRenderToProcessTargetShadowCasters(myOrientation, aRenderProcesstarget);
            
        }
        
        /// <summary>
        /// There is no skinned branch here, so skinned models also go through the hierarchy's
        /// only-shadows path.
        /// </summary>
        public void AddToProcessTargetOnlyShadows(RenderTargetCollector aRenderProcesstarget)
        {
            if (!myIsEnabled)
            {
                return;
            }

            myHierarachy.AddRenderToProcessTargetOnlyShadows(myOrientation, aRenderProcesstarget);

        }

        /// <summary>
        /// The frustum counterpart of AddToProcessTargetOnlyShadows, also without a skinned or
        /// trivial branch.
        /// </summary>
        public void RenderToProcessTargetOnlyShadows(RenderTargetCollector aRenderProcesstarget, ref FixedPointFrustrum aFixedPointFrustrum)
        {
            if (!myIsEnabled)
            {
                return;
            }
            
            myHierarachy.RenderToProcessTargetOnlyShadows(myOrientation,aRenderProcesstarget,ref aFixedPointFrustrum);
        }

        /// <summary>
        /// The frustum version of the shadow-caster add, with the same skinned shortcut and no
        /// trivial branch.
        /// </summary>
        public void RenderToProcessTargetShadowCasters(RenderTargetCollector aRenderProcesstarget, ref FixedPointFrustrum aFixedPointFrustrum)
        {
            if (!myIsEnabled)
            {
                return;
            }

            if (myHierarachy.mySkinnedInstance != null)
            {
                aRenderProcesstarget.AddSkinnedObject(myHierarachy.myModelNode, myHierarachy.mySkinnedInstance.BoneTransforms, ref myTint, mySubstanceTint);
                return;
            }
            myHierarachy.RenderToProcessTargetShadowCasters(myOrientation, aRenderProcesstarget, ref aFixedPointFrustrum);
        }
        
    }

}
