using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Common;
using Microsoft.Xna.Framework.Graphics;

namespace Nemesis3D
{
    /// <summary>
    /// A 3-dimensional data structure made up of a live list of <see cref="T:ModelMeshRenderTarget"/> instances as well as
    /// an <see cref="T:EffectWrapperManager"/> instance to manage the MeshData in the <see cref="T:DynamicModelRenderTarget"/> instance.
    /// THIS CLASS NEVER CHANGES DURING LOGIC. We only free and allocate data.
    /// </summary>
    public class DynamicModelRenderTarget : ModelRenderTarget
    {
        private EffectWrapperManager myEffectManager;

        /// <summary>
        /// Represents the list of values in the instance.
        /// </summary>
        private List<ModelMeshRenderTarget> myMeshes = new List<ModelMeshRenderTarget>();

        private List<ModelMeshRenderTarget> myDecalMeshes = new List<ModelMeshRenderTarget>();

        /// <summary>
        /// Used instanced mesh RTs that have data (Instances)
        /// </summary>
        private List<ModelMeshRenderTarget> myUsedMeshes = new List<ModelMeshRenderTarget>();

        /// <summary>
        /// Data structure representing the <see cref="T:SkinnedObjectsRenderTarget"/> instance.
        /// </summary>
        private SkinnedObjectsRenderTarget mySkinnedObjects = new SkinnedObjectsRenderTarget();

        /// <summary>
        /// Creates one slot per mesh ID known at this point. Meshes created later need UpdateLists
        /// before they can be added.
        /// </summary>
        public DynamicModelRenderTarget(EffectWrapperManager aEffectManager)
        {
            myEffectManager = aEffectManager;

            UpdateLists();
        }

        /// <summary>
        /// Adds the bounding box information of a pre-constructed decal instance data structure.
        /// </summary>
        /// <param name="aModelMesh">3-dimensional model structure containing essential geometric information of the mesh.</param>
        /// <param name="aMatrix">Represents the transformation matrix of the mesh in world space.</param>
        public void AddDecal(Model_Mesh aModelMesh, ref Matrix aMatrix, ref Matrix aInverseMatrix, ref Vector4 aTint)
        {
            // myMeshes is indexed by mesh ID, so the ID must be below the slot count from the last
            // UpdateLists. A null mesh marks an unregistered slot, so the mesh and its effect are
            // bound only on the first decal.
            if (myMeshes[aModelMesh.myModelMeshID].myModelMesh == null)
            {
                myMeshes[aModelMesh.myModelMeshID].SetModelMesh(aModelMesh, myEffectManager.GetWrapper(aModelMesh.myEffect));
                myDecalMeshes.Add(myMeshes[aModelMesh.myModelMeshID]);
            }

            myMeshes[aModelMesh.myModelMeshID].AddDecal(ref aMatrix, ref aInverseMatrix, ref aTint);
        }

        public void AddModel(Model_Mesh aModelMesh, ref Matrix aMatrix, ref Vector4 aTint, float aSubstanceTint)
        {
            if (myMeshes[aModelMesh.myModelMeshID].myModelMesh == null)
            {
                // myUsedMeshes stays sorted by ascending mesh ID, and the new slot goes before the
                // first larger ID. For used IDs 2 and 7, adding 5 inserts at index 1.
                myMeshes[aModelMesh.myModelMeshID].SetModelMesh(aModelMesh, myEffectManager.GetWrapper(aModelMesh.myEffect));
                for (int i = 0; i < myUsedMeshes.Count; i++)
                {
                    if (myUsedMeshes[i].myModelMesh.myModelMeshID > aModelMesh.myModelMeshID)
                    {
                        myUsedMeshes.Insert(i, myMeshes[aModelMesh.myModelMeshID]);
                        // This path returns early, so the instance is added here rather than
                        // below.
                        myMeshes[aModelMesh.myModelMeshID].AddInstance(ref aMatrix, ref aTint, aSubstanceTint);
                        return;
                    }
                }

                // No larger ID was found, so the slot goes at the end.
                myUsedMeshes.Add(myMeshes[aModelMesh.myModelMeshID]);
            }

            myMeshes[aModelMesh.myModelMeshID].AddInstance(ref aMatrix, ref aTint, aSubstanceTint);
        }

        public void AddSkinnedObject(ModelNode aObject, System.Collections.ObjectModel.ReadOnlyCollection<Matrix> someBoneMatrixes, ref Vector4 aTint, float aSubstanceTint)
        {
            mySkinnedObjects.AddSkinnedInstance(aObject, someBoneMatrixes, ref aTint, aSubstanceTint);
        }
        
        /// <summary>
        /// Clear all previously inserted instances from the both the <see cref="T:ModelMeshRenderTarget"/> and <see cref="T:DecalRenderTarget"/> instances.
        /// </summary>
        public void Clear()
        {
            // Slots stay in myUsedMeshes after Clear. Only their data is emptied, and Render skips
            // slots with no instances.
            for (int i = 0; i < myMeshes.Count; i++)
            {
                myMeshes[i].Clear();
            }

            mySkinnedObjects.Clear();

            // Runs on every clear so meshes created since the last frame get a slot before the
            // next Add.
            this.UpdateLists();
        }

        /// <summary>
        /// Updates all sorted lists to make them able to sort their content correctly for rendering
        /// </summary>
        public void UpdateLists()
        {
            // Raises the capacity to the mesh counter. The fill loop then adds one slot per ID, so
            // with a counter of 12 the slots are indexed 0 to 11.
            while (myMeshes.Capacity < Model_Mesh.myHiddenModelMeshCounter)
            {
                myMeshes.Capacity = Model_Mesh.myHiddenModelMeshCounter;
            }

            while (myMeshes.Count < myMeshes.Capacity)
            {
                myMeshes.Add(new ModelMeshRenderTarget(myMeshes.Count));
            }
        }

        /// <summary>
        /// Setup the rendering helper, sets all working variables.
        /// </summary>
        /// <param name="aRenderHelper">RenderHelper to "feed"</param>
        public void Render(RenderHelper aRenderHelper)
        {

            for (int i = 0; i < myUsedMeshes.Count; i++)
            {
                // Decal meshes are left out here and drawn through RenderDecals instead.
                if (myUsedMeshes[i].myInstanceData.Count > 0 && myUsedMeshes[i].myModelMesh.myIsDecal == false)
                {
                    aRenderHelper.Render(myUsedMeshes[i]);
                }
            }
        }


        /// <summary>
        /// Renders all skinned models present in the <see cref="T:DynamicModelRenderTarget"/> instance.
        /// </summary>
        /// <param name="aRenderHelper"></param>
        public void RenderSkinned(RenderHelper aRenderHelper)
        {
            aRenderHelper.RenderSkinned(mySkinnedObjects);
        }

        /// <summary>
        /// Renders any existing decals in a render target. This is only for the renderer_basic and renderer_standard defined render targets.
        /// </summary>
        /// <param name="aRenderHelper">RenderHelper to "feed"</param>
        /// <param name="aDecalTypeMask">Mask of the decal render target to render</param>
        public void RenderDecals(RenderHelper aRenderHelper, int aDecalTypeMask)
        {

            for (int i = 0; i < myMeshes.Count; i++)
            {
                // The decal type is compared for equality, not as bit flags. The data checks come
                // first because a slot's mesh stays null until it receives data.
                if (myMeshes[i].myDecalData != null && myMeshes[i].myDecalData.Count > 0 && (myMeshes[i].myModelMesh.myDecalType == aDecalTypeMask))
                {
                    aRenderHelper.Render(myMeshes[i]);
                }
            }
        }
    }
}
