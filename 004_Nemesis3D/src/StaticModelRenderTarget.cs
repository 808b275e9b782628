/*
 * Batches static mesh instances and decals per mesh, plus skinned objects, for rendering. Each
 * distinct mesh gets one ModelMeshRenderTarget, created with its effect wrapper the first time the
 * mesh is added; Clear empties those targets but keeps them in the list, so later adds reuse them
 * and Render draws meshes in first-seen order, then skinned objects.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Collections.ObjectModel;

namespace Nemesis3D
{
    public class StaticModelRenderTarget : ModelRenderTarget
    {
        List<ModelMeshRenderTarget> myMeshes = new List<ModelMeshRenderTarget>();
        SkinnedObjectsRenderTarget mySkinnedObjects = new SkinnedObjectsRenderTarget();
        EffectWrapperManager myEffectManager;

        public StaticModelRenderTarget(EffectWrapperManager aEffectManager)
        {
            myEffectManager = aEffectManager;
        }

        /// <summary>
        /// Meshes are matched by reference, so two distinct mesh objects get separate targets even
        /// if their data match; the search is linear in the number of distinct meshes.
        /// </summary>
        public void AddModel(Model_Mesh aModelMesh, ref Matrix aMatrix, ref Vector4 aTint, float aSubstanceTint)
        {
            for (int i = 0; i < myMeshes.Count; i++)
            {
                if (myMeshes[i].myModelMesh == aModelMesh)
                {
                    myMeshes[i].AddInstance(ref aMatrix, ref aTint, aSubstanceTint);
                    return;
                }
            }
            ModelMeshRenderTarget lNewTarget = new ModelMeshRenderTarget(aModelMesh.myModelMeshID);
            lNewTarget.SetModelMesh(aModelMesh, myEffectManager.GetWrapper(aModelMesh.myEffect));
            myMeshes.Add(lNewTarget);
            lNewTarget.AddInstance(ref aMatrix, ref aTint, aSubstanceTint);
        }

        /// <summary>
        /// Same lookup as AddModel, so decals and instances of one mesh share a target.
        /// </summary>
        public void AddDecal(Model_Mesh aModelMesh, ref Matrix aMatrix, ref Matrix aInverseMatrix, ref Vector4 aTint)
        {
            for (int i = 0; i < myMeshes.Count; i++)
            {
                if (myMeshes[i].myModelMesh == aModelMesh)
                {
                    myMeshes[i].AddDecal(ref aMatrix, ref aInverseMatrix, ref aTint);
                    return;
                }
            }
            ModelMeshRenderTarget lNewTarget = new ModelMeshRenderTarget(aModelMesh.myModelMeshID);
            lNewTarget.SetModelMesh(aModelMesh, myEffectManager.GetWrapper(aModelMesh.myEffect));
            myMeshes.Add(lNewTarget);
            lNewTarget.AddDecal(ref aMatrix, ref aInverseMatrix, ref aTint);
        }

        public void AddSkinnedObject(ModelNode aObject, ReadOnlyCollection<Matrix> someBoneMatrixes, ref Vector4 aTint, float aSubstanceTint)
        {
            mySkinnedObjects.AddSkinnedInstance(aObject, someBoneMatrixes, ref aTint, aSubstanceTint);
        }

        /// <summary>
        /// Empties each target's content; the targets themselves stay for reuse.
        /// </summary>
        public void Clear()
        {
            for (int i = 0; i < myMeshes.Count; i++)
            {
                myMeshes[i].Clear();
            }
            mySkinnedObjects.Clear();
        }

        public void Render(RenderHelper aRenderHelper)
        {
            for (int i = 0; i < myMeshes.Count; i++)
            {
                aRenderHelper.Render(myMeshes[i]);
            }
            aRenderHelper.RenderSkinned(mySkinnedObjects);
        }

        public void UpdateLists()
        {

        }
    }
}
