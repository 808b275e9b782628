/*
 * Draws the opaque parts of static and skinned meshes with one technique, named at construction,
 * into whatever target is bound, for a shadow depth pass. Setup writes the camera into every
 * effect wrapper and has to precede the draws. Render then issues one draw per opaque surface,
 * pass and instance, and RenderSkinned one per opaque surface and pass with the object's bones.
 * Draw and switch counts go to Core.Instance.myStats.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Nemesis3D
{
    public class ShadowDepthRenderHelper : RenderHelper
    {
        private DynamicVertexBufferManager myVertexManager;

        private EffectWrapperManager myEffectManager;

        /// <summary>
        /// Technique name selected on each mesh's effect before it is drawn.
        /// </summary>
        private string myTechnique;
        public ShadowDepthRenderHelper(DynamicVertexBufferManager aVertexManager, EffectWrapperManager aEffectManager, string aTechnique)
        {
            myVertexManager = aVertexManager;
            myEffectManager = aEffectManager;
            myTechnique = aTechnique;
        }

        public void RenderSkinned(SkinnedObjectsRenderTarget aSkinnedObjectRenderTarget)
        {
            for (var i = 0; i < aSkinnedObjectRenderTarget.mySkinnedObjects.Count; i++)
            {
                RenderSkinnedObject(aSkinnedObjectRenderTarget.mySkinnedObjects[i]);
            }
        }

        /// <summary>
        /// Selects the depth technique and uploads this object's bone matrices, which the pass
        /// Apply calls in RenderSkinnedMesh send to the device with each draw.
        /// </summary>
        private void RenderSkinnedObject(SkinnedObjectStruct aSkinnedObject)
        {
            Effect effect = aSkinnedObject.myMesh.myEffect;
            effect.CurrentTechnique = effect.Techniques[myTechnique];
            effect.Parameters["bonesInWorld"].SetValue(aSkinnedObject.myBones);
            RenderSkinnedMesh(aSkinnedObject.myMesh);
        }

        /// <summary>
        /// Binds vertex and index buffers once per mesh, skips surfaces without opaque material
        /// data, and draws each remaining surface once per pass; the vertex offset comes from the
        /// surface while the vertex range spans the whole mesh.
        /// </summary>
        private void RenderSkinnedMesh(Model_Mesh aMesh)
        {
            GraphicsDevice device = Core.Instance.myDevice;
            Model_Mesh mesh = aMesh;
            device.SetVertexBuffer(mesh.myVertexData.myVertexBuffer);
            device.Indices = mesh.myIndexData.myIndexBuffer;

            for (int i = 0; i < mesh.mySurfaces.Count; i++)
            {
                if (!mesh.mySurfaces[i].myMaterial.myHasOpaqueData)
                {
                    continue;
                }

                Core.Instance.myStats.myNrOfSwitches++;
                Surface surface = mesh.mySurfaces[i];

                for (int p = 0; p < mesh.myEffect.CurrentTechnique.Passes.Count; p++)
                {
                    Core.Instance.myStats.myDrawCalls++;
                    Core.Instance.myStats.myDrawnModels++;

                    mesh.myEffect.CurrentTechnique.Passes[p].Apply();
                    device.DrawIndexedPrimitives(surface.myPrimitiveType, surface.myVertexStart, 0, mesh.myVertexData.myNrOfVertices, surface.myIndexStart, surface.myNrOfTriangles);
                }
            }
        }

        /// <summary>
        /// Pushes camera position, view, projection and far plane into every effect wrapper, so all
        /// effects share this camera until the next Setup.
        /// </summary>
        public void Setup(ref CameraStruct someCameraData)
        {
            for (var i = 0; i < myEffectManager.myEffectWrappers.Count; i++)
            {
                myEffectManager.myEffectWrappers[i].CameraPosition.SetValue(someCameraData.myPosition);
                myEffectManager.myEffectWrappers[i].ViewTransform.SetValue(someCameraData.myToViewSpaceTransform);
                myEffectManager.myEffectWrappers[i].ProjectionTransform.SetValue(someCameraData.myToProjectionTransformSpace);
                myEffectManager.myEffectWrappers[i].FarPlane.SetValue(someCameraData.myFarPlane);
            }
        }

        /// <summary>
        /// The technique is set before the check, so skipped meshes are left on it too; decals and
        /// meshes without opaque passes draw nothing here.
        /// </summary>
        public void Render(ModelMeshRenderTarget aModelMeshRenderTarget)
        {
            aModelMeshRenderTarget.myModelMesh.myEffect.CurrentTechnique = aModelMeshRenderTarget.myModelMesh.myEffect.Techniques[myTechnique];
            if (aModelMeshRenderTarget.myModelMesh.myHasOpaquePasses && !aModelMeshRenderTarget.myModelMesh.myIsDecal)
            {
                RenderInternal(aModelMeshRenderTarget);
            }
        }

        /// <summary>
        /// Each instance sets its world matrix and then re-applies the pass so the new matrix
        /// reaches the device; 2 opaque surfaces, 1 pass and 3 instances cost 6 draw calls.
        /// </summary>
        private void RenderInternal(ModelMeshRenderTarget aModelMeshRenderTarget)
        {
            GraphicsDevice device = Core.Instance.myDevice;
            Model_Mesh mesh = aModelMeshRenderTarget.myModelMesh;
            device.SetVertexBuffer(mesh.myVertexData.myVertexBuffer);
            device.Indices = mesh.myIndexData.myIndexBuffer;

            for (var i = 0; i < mesh.mySurfaces.Count; i++)
            {
                Surface surface = mesh.mySurfaces[i];
                if (!surface.myMaterial.myHasOpaqueData)
                {
                    continue;
                }

                for (var p = 0; p < mesh.myEffect.CurrentTechnique.Passes.Count; p++)
                {
                    for (int j = 0, ie = aModelMeshRenderTarget.myInstanceData.Count; j < ie; ++j)
                    {
                        Core.Instance.myStats.myDrawCalls++;
                        Core.Instance.myStats.myDrawnModels++;
                        aModelMeshRenderTarget.myEffect.WorldTransform.SetValue(aModelMeshRenderTarget.myInstanceData[j].myMatrix);
                        mesh.myEffect.CurrentTechnique.Passes[p].Apply();
                        device.DrawIndexedPrimitives(surface.myPrimitiveType, surface.myVertexStart, 0, mesh.myVertexData.myNrOfVertices, surface.myIndexStart, surface.myNrOfTriangles);
                    }
                }
            }
        }
    }
}
