/*
 * Fills the depth buffer with opaque geometry using each mesh effect's ZPrePass technique. Setup
 * writes the camera into every effect wrapper and keeps its view matrix. Render then draws each
 * static mesh one instance at a time or, above ten instances, with a single hardware-instanced
 * draw fed from a dynamic vertex buffer. RenderSkinned draws skinned objects one by one with their
 * bones and tint. Draw counts go to Core.Instance.myStats.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

namespace Nemesis3D
{
    public class ZPrePassRenderHelper : RenderHelper
    {
        /// <summary>
        /// View matrix from the most recent Setup.
        /// </summary>
        Matrix myViewTransform = Matrix.Identity;
        DynamicVertexBufferManager myVertexManager;
        EffectWrapperManager myEffectManager;
        VertexBufferBinding myBinding;
        

        public ZPrePassRenderHelper(DynamicVertexBufferManager aVertexManager, EffectWrapperManager aEffectManager)
        {
            myVertexManager = aVertexManager;
            myEffectManager = aEffectManager;
        }

        #region Methods
        public void RenderSkinned(SkinnedObjectsRenderTarget aSkinnedObjectRenderTarget)
        {
            for (int i = 0; i < aSkinnedObjectRenderTarget.mySkinnedObjects.Count; i++)
            {
                RenderSkinnedObject(aSkinnedObjectRenderTarget.mySkinnedObjects[i]);
            }
        }

        /// <summary>
        /// Uploads this object's bones and tint; the technique is chosen inside RenderSkinnedMesh.
        /// </summary>
        private void RenderSkinnedObject(SkinnedObjectStruct aSkinnedObject)
        {
            Effect effect = aSkinnedObject.myMesh.myEffect;
            effect.Parameters["bonesInWorld"].SetValue(aSkinnedObject.myBones);
            effect.Parameters["ColorTint"].SetValue(aSkinnedObject.myTint);
            RenderSkinnedMesh(aSkinnedObject.myMesh);
        }

        /// <summary>
        /// ZPrePass is selected only after an opaque surface is found, so a mesh with none keeps
        /// its previous technique; each pass draws the surface with its own vertex offset over the
        /// whole mesh's vertex range.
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
                aMesh.myEffect.CurrentTechnique = aMesh.myEffect.Techniques["ZPrePass"];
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
        /// Same camera upload to every effect wrapper as the shadow helper, plus a copy of the view
        /// matrix kept here.
        /// </summary>
        public void Setup(ref CameraStruct someCameraData)
        {
            for (int i = 0; i < myEffectManager.myEffectWrappers.Count; i++)
            {
                myEffectManager.myEffectWrappers[i].CameraPosition.SetValue(someCameraData.myPosition);
                myEffectManager.myEffectWrappers[i].ViewTransform.SetValue(someCameraData.myToViewSpaceTransform);
                myEffectManager.myEffectWrappers[i].ProjectionTransform.SetValue(someCameraData.myToProjectionTransformSpace);
                myEffectManager.myEffectWrappers[i].FarPlane.SetValue(someCameraData.myFarPlane);
            }
            myViewTransform = someCameraData.myToViewSpaceTransform;
        }

        /// <summary>
        /// Meshes without opaque passes or without instances draw nothing. Ten or fewer instances
        /// are drawn individually and eleven or more are instanced: 10 instances over 2 opaque
        /// surfaces and 1 pass cost 20 draw calls, 11 cost 2.
        /// </summary>
        public void Render(ModelMeshRenderTarget aModelMeshRenderTarget)
        {
            if (!aModelMeshRenderTarget.myModelMesh.myHasOpaquePasses)
            {
                return; /* No opaque on this mesh */
            }

            if (aModelMeshRenderTarget.myInstanceData.Count > 0)
            {
                if (aModelMeshRenderTarget.myInstanceData.Count > 10)
                {
                    RenderInternal(aModelMeshRenderTarget, true);
                }
                else
                {
                    RenderInternal(aModelMeshRenderTarget, false);
                }
            }
        }

        /// <summary>
        /// The index buffer is bound once, while vertex streams are rebound for every surface.
        /// </summary>
        private void RenderInternal(ModelMeshRenderTarget aModelMeshRenderTarget, bool aIsInstancedFlag)
        {
            GraphicsDevice device = Core.Instance.myDevice;
            Model_Mesh mesh = aModelMeshRenderTarget.myModelMesh;
            device.Indices = mesh.myIndexData.myIndexBuffer;
            for (int i = 0; i < mesh.mySurfaces.Count; i++)
            {
                if (aIsInstancedFlag)
                {
                    // A dynamic buffer sized for the instance count receives the per-instance
                    // ModelStruct data; vertex buffers are unbound first so the buffer being
                    // written is not attached to the device, and Discard lets the write replace
                    // old contents without waiting on them.
                    DynamicVertexBufferWrapper dynamicVertexBuffer = myVertexManager.GetVertexBuffer(ModelMeshRenderTarget.myInstancedVertexDeclaration, aModelMeshRenderTarget.myInstanceData.Count);
                    device.SetVertexBuffer(null);
                    dynamicVertexBuffer.myBuffer.SetData<ModelStruct>(aModelMeshRenderTarget.myInstanceData.myInnerArray, 0, aModelMeshRenderTarget.myInstanceData.Count, SetDataOptions.Discard);
                    // Stream 0 carries the mesh geometry and stream 1 the per-instance data
                    // described by the instanced vertex declaration.
                    device.SetVertexBuffers(new VertexBufferBinding[] 
                    {
                        mesh.myVertexData.myBinding,
                        dynamicVertexBuffer.myBinding                
                    });
                }
                else
                {
                    device.SetVertexBuffer(mesh.myVertexData.myVertexBuffer);
                }
                
                if (mesh.mySurfaces[i].myMaterial.myHasOpaqueData)
                {
                    Core.Instance.myStats.myNrOfSwitches++;
                    Surface surface = mesh.mySurfaces[i];
                    // Technique is reassigned per opaque surface, and the pass count below is read
                    // from it.
                    aModelMeshRenderTarget.myModelMesh.myEffect.CurrentTechnique = aModelMeshRenderTarget.myModelMesh.myEffect.Techniques["ZPrePass"];
                    for (int p = 0; p < mesh.myEffect.CurrentTechnique.Passes.Count; p++)
                    {
                        // One draw covers all instances, so the draw counter grows by one and the
                        // model counter by the instance count; world matrices come from the
                        // instance stream rather than WorldTransform.
                        if (aIsInstancedFlag)
                        {
                            Core.Instance.myStats.myDrawCalls++;
                            Core.Instance.myStats.myDrawnModels += aModelMeshRenderTarget.myInstanceData.Count;
                            mesh.myEffect.CurrentTechnique.Passes[p].Apply();
                            device.DrawInstancedPrimitives(surface.myPrimitiveType, surface.myVertexStart, 0, mesh.myVertexData.myNrOfVertices, surface.myIndexStart, surface.myNrOfTriangles, aModelMeshRenderTarget.myInstanceData.Count);
                        }
                        else
                        {
                            // Each instance sets its world matrix and re-applies the pass before
                            // its own draw call.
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
        #endregion //Methods
    }
}
