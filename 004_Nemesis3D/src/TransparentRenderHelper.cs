using System;
using System.Linq;
using Microsoft.Xna.Framework.Graphics;

namespace Nemesis3D
{
    /// <summary>
    /// Draws only surfaces whose materials carry transparent data. Setup binds the depth target to
    /// every effect.
    /// </summary>
    class TransparentRenderHelper : RenderHelper
    {
        private DynamicVertexBufferManager myVertexManager;
        private EffectWrapperManager myEffectManager;
        private Texture2D myDepthTarget;
        private int myAlphaType;

        /// <summary>
        /// Only stores the texture. Effects see it after the next Setup.
        /// </summary>
        public void SetDepthBuffer(Texture2D aDepthTarget)
        {
            myDepthTarget = aDepthTarget;
        }

        public TransparentRenderHelper(DynamicVertexBufferManager aVertexManager, EffectWrapperManager aEffectManager, RenderTarget2D aDepthTarget, int aAlphaType)
        {
            myVertexManager = aVertexManager;
            myEffectManager = aEffectManager;
            myDepthTarget = aDepthTarget;
            myAlphaType = aAlphaType;
        }

        public void RenderSkinned(SkinnedObjectsRenderTarget aSkinnedObjectRenderTarget)
        {
            for (int iObject = 0; iObject < aSkinnedObjectRenderTarget.mySkinnedObjects.Count; iObject++)
			{
			    RenderSkinnedObject(aSkinnedObjectRenderTarget.mySkinnedObjects[iObject]);
			}
        }

        private void RenderSkinnedObject(SkinnedObjectStruct aSkinnedObject)
        {
            Effect currentEffect = aSkinnedObject.myMesh.myEffect;

            // Bones go into the mesh's shared effect, so they must be set per object right before
            // its draw.
            currentEffect.Parameters["bonesInWorld"].SetValue(aSkinnedObject.myBones);
            RenderSkinnedMesh(aSkinnedObject.myMesh);
        }


        private void RenderSkinnedMesh(Model_Mesh aMesh)
        {
            GraphicsDevice graphicsDevice = Core.Instance.myDevice;

            Model_Mesh model_Mesh = aMesh;
            // One vertex buffer and one index buffer serve all surfaces of the mesh, so they are
            // bound once outside the surface loop.
            graphicsDevice.SetVertexBuffer(model_Mesh.myVertexData.myVertexBuffer);
            graphicsDevice.Indices = model_Mesh.myIndexData.myIndexBuffer;


            // for each render group in the mesh
            for (int iSurface = 0; iSurface < model_Mesh.mySurfaces.Count; iSurface++)
            {
                // if it isn't transparent, we dont care (4U!)
                if (model_Mesh.mySurfaces[iSurface].myMaterial.myHasTransparentData)
                {
                    // Counts one switch per transparent surface, not per pass.
                    Core.Instance.myStats.myNrOfSwitches++;

                    // don't preocc with setting index buffer since it is all one big wrapping thing in the model_mesh
                    Surface surface = model_Mesh.mySurfaces[iSurface];
                    surface.myMaterial.Activate(aMesh.myEffect, true, false);

                    // Loop though the effect´s passses
                    for (int iPass = 0; iPass < model_Mesh.myEffect.CurrentTechnique.Passes.Count; iPass++)
                    {
                        // Counted once per surface per pass, so one object with two transparent
                        // surfaces and a two-pass technique adds four draws.
                        Core.Instance.myStats.myDrawCalls++;
                        Core.Instance.myStats.myDrawnModels++;

                        // Apply current pass´s setup, so we draw what we want 
                        model_Mesh.myEffect.CurrentTechnique.Passes[iPass].Apply();


                        // Draw our primitives
                        graphicsDevice.DrawIndexedPrimitives(surface.myPrimitiveType,       // Primitive type
                                                             surface.myVertexStart,         // start index of vertexdeclaration to use (bind). Vertex Value.
                                                             0,                             // start index of vertex buffer to use. Here: 0                                                            
                                                             model_Mesh.myVertexData.myNrOfVertices, // Nr of verts to draw meaning size/subset in the data buffer our vertexbuffer uses(?)
                                                                                            // I believe that vertex end-start is used to determine how many verts to use from the buffer (subset)
                                                                                            // However the value must then not exceed what our startIndex in the buffer is? which is = #vertices in buffer)
                                                             surface.myIndexStart,          // Start index in buffer. Index Offset.
                                                             surface.myNrOfTriangles        // Primitive / Triangle Count
                                                             );
                    }
                }
            }
        }
        

        
        public void Setup(ref CameraStruct someCameraData)
        {
            

            // Camera values and the depth target go into every wrapper here. Render sets only
            // world transform and tint, so Setup must run first for each camera.
            for (int iEffect = 0; iEffect < myEffectManager.myEffectWrappers.Count; iEffect++)
            {
                myEffectManager.myEffectWrappers[iEffect].CameraPosition.SetValue(someCameraData.myPosition);
                myEffectManager.myEffectWrappers[iEffect].ViewTransform.SetValue(someCameraData.myToViewSpaceTransform);
                myEffectManager.myEffectWrappers[iEffect].ProjectionTransform.SetValue(someCameraData.myToProjectionTransformSpace);
                myEffectManager.myEffectWrappers[iEffect].FarPlane.SetValue(someCameraData.myFarPlane);
                myEffectManager.myEffectWrappers[iEffect].DepthTarget.SetValue(myDepthTarget);
            }
        }

        public void Render(ModelMeshRenderTarget aModelMeshRenderTarget)
        {
            // Meshes without transparent passes are skipped whole. In the rest, opaque surfaces
            // are skipped one by one below.
            if (aModelMeshRenderTarget.myModelMesh.myHasTransparentPasses == false)
            {
                return;
            }
            if (aModelMeshRenderTarget.myInstanceData.Count > 0)
            {
                RenderInternal(aModelMeshRenderTarget, false);
            }
        }

        private void RenderInternal(ModelMeshRenderTarget aModelMeshRenderTarget, bool aIsInstancedFlag)
        {
            GraphicsDevice graphicsDevice = Core.Instance.myDevice;

            Model_Mesh model_Mesh = aModelMeshRenderTarget.myModelMesh;
            DynamicVertexBufferWrapper wrapper;


            if (aIsInstancedFlag)
            {
                wrapper = myVertexManager.GetVertexBuffer(ModelMeshRenderTarget.myInstancedVertexDeclaration,
                    aModelMeshRenderTarget.myInstanceData.Count);

                // XNA rejects SetData on a buffer bound to the device, so the current binding is
                // cleared first. Discard lets the driver replace the contents without waiting on
                // earlier draws.
                graphicsDevice.SetVertexBuffer(null); 
                wrapper.myBuffer.SetData(aModelMeshRenderTarget.myInstanceData.myInnerArray,
                    0, aModelMeshRenderTarget.myInstanceData.Count, SetDataOptions.Discard);

                // Stream 0 carries the mesh geometry and stream 1 the per-instance rows described
                // by myInstancedVertexDeclaration.
                graphicsDevice.SetVertexBuffers(model_Mesh.myVertexData.myBinding, wrapper.myBinding);
            }
            else
            {
                graphicsDevice.SetVertexBuffer(model_Mesh.myVertexData.myVertexBuffer);
            }

            graphicsDevice.Indices = model_Mesh.myIndexData.myIndexBuffer;

            // Loop though each rendering group in the mesh (where each belongs to the same material type)
            // if it isn't transparent, we dont care (4U!)
            for (int iSurface = 0; iSurface < model_Mesh.mySurfaces.Count; iSurface++)
            {						
                if (model_Mesh.mySurfaces[iSurface].myMaterial.myHasTransparentData)
                {
                    Core.Instance.myStats.myNrOfSwitches++;


                    // don't preocc with setting index buffer since it is all one big wrapping thing in the model_mesh
                    Surface surface = model_Mesh.mySurfaces[iSurface];
                    surface.myMaterial.Activate(aModelMeshRenderTarget.myEffect.myEffect, false, aIsInstancedFlag);


                    // Loop though the effect´s passses
                    for (int iPass = 0; iPass < model_Mesh.myEffect.CurrentTechnique.Passes.Count; iPass++)
                    {
                        if (aIsInstancedFlag)
                        {
                            Core.Instance.myStats.myDrawCalls++;
                            // One instanced draw covers all instances. For example, 30 instances
                            // add one draw call and 30 models.
                            Core.Instance.myStats.myDrawnModels += aModelMeshRenderTarget.myInstanceData.Count;

                            model_Mesh.myEffect.CurrentTechnique.Passes[iPass].Apply();
                            graphicsDevice.DrawInstancedPrimitives(surface.myPrimitiveType,
                                surface.myVertexStart, 0,
                                model_Mesh.myVertexData.myNrOfVertices, surface.myIndexStart, surface.myNrOfTriangles, aModelMeshRenderTarget.myInstanceData.Count);
                        }
                        else
                        {
                            // Without instancing, every instance costs one draw call per pass per
                            // transparent surface.
                            for (int iInstance = 0, iMax = aModelMeshRenderTarget.myInstanceData.Count; iInstance < iMax; iInstance++)
                            {
                                Core.Instance.myStats.myDrawCalls++;
                                Core.Instance.myStats.myDrawnModels++;

                                // Per-instance values are set before Apply, since Apply commits
                                // changed parameters to the device for the following draw.
                                aModelMeshRenderTarget.myEffect.WorldTransform.SetValue(aModelMeshRenderTarget.myInstanceData[iInstance].myMatrix);
                                aModelMeshRenderTarget.myEffect.ColorTint.SetValue(aModelMeshRenderTarget.myInstanceData[iInstance].myTint);

                                // Apply pass´s settings
                                model_Mesh.myEffect.CurrentTechnique.Passes[iPass].Apply();


                                graphicsDevice.DrawIndexedPrimitives(surface.myPrimitiveType,       // Primitive type
                                    surface.myVertexStart,            // start index of vertexdeclaration to use (bind). Vertex Value.
                                    0,                                // start index of vertex buffer to use. Here: 0                                                            
                                    model_Mesh.myVertexData.myNrOfVertices,  // Nr of verts to draw meaning size/subset in the data buffer our vertexbuffer uses(?)
                                                                    // I believe that vertex end-start is used to determine how many verts to use from the buffer (subset)
                                                                    // However the value must then not exceed what our startIndex in the buffer is? which is = #vertices in buffer)
                                    surface.myIndexStart,                  // Start index in buffer. Index Offset.
                                    surface.myNrOfTriangles          // Primitive / Triangle Count
                                    );


                            }
                        }
                    }
                }
            }
        }
    }
}
