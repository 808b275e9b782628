/*
 * Draws opaque geometry for the regular scene pass through the RenderHelper interface. Setup runs
 * first in a frame: it writes camera transforms and the current scene's SH grid, base, scale and
 * resolution values into every effect wrapper, and it keeps the view matrix for sky handling.
 * Render then draws a mesh's opaque surfaces for all its instances and switches to hardware
 * instancing above ten instances. RenderSkinned draws each skinned object with its bone matrices.
 * Each draw raises the counters in Core.Instance.myStats.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

namespace Nemesis3D
{
    /// <summary>
    /// The normal renderer for a "normal" scene
    /// </summary>
    public class NormalRenderHelper : RenderHelper
    {
        /// <summary>
        /// Supplies the dynamic vertex buffers that carry per-instance data on the instancing path.
        /// </summary>
        DynamicVertexBufferManager myVertexManager;
        /// <summary>
        /// Holds the effect wrappers that Setup fills with camera and scene data.
        /// </summary>
        EffectWrapperManager myEffectManager;

        /// <summary>
        /// Setup saves this view matrix, and it is passed with each sky instance's world matrix to
        /// the god-ray handler; it stays identity until Setup runs.
        /// </summary>
        Matrix myViewTransform = Matrix.Identity;

        VertexBufferBinding myBinding;

        /// <summary>
        /// Initialise the instance
        /// </summary>
        /// <param name="aVertexManager">The vertex manager in charge of the vertex buffers</param>
        /// <param name="aEffectManager">The effect manager in charge of the visual effects</param>
        public NormalRenderHelper(DynamicVertexBufferManager aVertexManager, EffectWrapperManager aEffectManager)
        {
            myVertexManager = aVertexManager;
            myEffectManager = aEffectManager;
        }

        #region RenderHelper Members

        public void RenderSkinned(SkinnedObjectsRenderTarget aSkinnedObjectRenderTarget)
        {
            for (int i = 0; i < aSkinnedObjectRenderTarget.mySkinnedObjects.Count; i++)
            {
                RenderSkinnedObject(aSkinnedObjectRenderTarget.mySkinnedObjects[i]);
            }
            
        }
        /// <summary>
        /// The bone matrices and tint go into the mesh's effect before drawing, so they are already
        /// set when each pass is applied.
        /// </summary>
        void RenderSkinnedObject(SkinnedObjectStruct aSkinnedObject)
        {
            Effect effect = aSkinnedObject.myMesh.myEffect;

            effect.Parameters["bonesInWorld"].SetValue(aSkinnedObject.myBones);

            effect.Parameters["ColorTint"].SetValue(aSkinnedObject.myTint);

            RenderSkinnedMesh(aSkinnedObject.myMesh);
        }

        /// <summary>
        /// Draws one skinned mesh without instancing: the mesh's vertex and index buffers are bound
        /// once, then each surface with opaque data activates its material and issues one indexed
        /// draw per pass.
        /// </summary>
        void RenderSkinnedMesh(Model_Mesh aMesh)
        {
            bool instancingFlag = false;

            GraphicsDevice device = Core.Instance.myDevice;

            Model_Mesh mesh = aMesh;

            device.SetVertexBuffer(mesh.myVertexData.myVertexBuffer);

            device.Indices = mesh.myIndexData.myIndexBuffer;

            for (int i = 0; i < mesh.mySurfaces.Count; i++)
            {
                if (mesh.mySurfaces[i].myMaterial.myHasOpaqueData)
                {
                    Core.Instance.myStats.myNrOfSwitches++;

                    Surface surface = mesh.mySurfaces[i];


                    surface.myMaterial.Activate(aMesh.myEffect, true, instancingFlag);

                    for (int pass = 0; pass < mesh.myEffect.CurrentTechnique.Passes.Count; pass++)
                    {
                        Core.Instance.myStats.myDrawCalls++;
                        Core.Instance.myStats.myDrawnModels++;

                        mesh.myEffect.CurrentTechnique.Passes[pass].Apply();

                        // myVertexStart is the base vertex added to every index, the vertex range
                        // covers the whole mesh, and myNrOfTriangles primitives are drawn starting
                        // at myIndexStart.
                        device.DrawIndexedPrimitives(surface.myPrimitiveType, surface.myVertexStart, 0, mesh.myVertexData.myNrOfVertices, surface.myIndexStart, surface.myNrOfTriangles);

                    }
                }
            }
        }




        /// <summary>
        /// Runs before Render in a frame and fills every wrapper; the current scene's environment
        /// must hold at least seven SH grid entries, because indices 0 to 6 are read.
        /// </summary>
        public void Setup(ref CameraStruct someCameraData)
        {
            for (int i = 0; i < myEffectManager.myEffectWrappers.Count; i++)
            {
                myEffectManager.myEffectWrappers[i].CameraPosition.SetValue(someCameraData.myPosition);
                myEffectManager.myEffectWrappers[i].ViewTransform.SetValue(someCameraData.myToViewSpaceTransform);
                myEffectManager.myEffectWrappers[i].ProjectionTransform.SetValue(someCameraData.myToProjectionTransformSpace);
                myEffectManager.myEffectWrappers[i].FarPlane.SetValue(someCameraData.myFarPlane);
                for (int j = 0; j < 7; j++)
                {
                    myEffectManager.myEffectWrappers[i].SHGrids[j].SetValue(Core.Instance.myCurrentScene.myEnviroments.mySHGridArray[j]);
                }
                myEffectManager.myEffectWrappers[i].SHBase.SetValue(Core.Instance.myCurrentScene.myEnviroments.mySHBase);
                myEffectManager.myEffectWrappers[i].SHScale.SetValue(Core.Instance.myCurrentScene.myEnviroments.mySHScale);
                myEffectManager.myEffectWrappers[i].SHRes.SetValue(Core.Instance.myCurrentScene.myEnviroments.mySHRes);
            }
            myViewTransform = someCameraData .myToViewSpaceTransform;
        }
        public void Render(ModelMeshRenderTarget aModelMeshRenderTarget)
        {

            // A mesh with no opaque passes, or a target with no instances, produces no draws.
            if (!aModelMeshRenderTarget.myModelMesh.myHasOpaquePasses)
            {
                return;
            }
            if (aModelMeshRenderTarget.myInstanceData.Count > 0)
            {
                // Threshold example: 11 instances take the instanced path with one draw per pass
                // per surface, while 10 instances take the per-instance path with ten draws per
                // pass per surface.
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

        void RenderInternal(ModelMeshRenderTarget aModelMeshRenderTarget, bool aIsInstancedFlag)
        {


            GraphicsDevice device = Core.Instance.myDevice;

            Model_Mesh mesh = aModelMeshRenderTarget.myModelMesh;

            device.Indices = mesh.myIndexData.myIndexBuffer;

            for (int i = 0; i < mesh.mySurfaces.Count; i++)
            {
                

                // The instance upload and the buffer binding sit inside the surface loop, so they
                // are repeated for every surface of the mesh.
                if (aIsInstancedFlag)
                {

                    #region Instancing Path

                    
                    DynamicVertexBufferWrapper wrapper = myVertexManager.GetVertexBuffer(ModelMeshRenderTarget.myInstancedVertexDeclaration, aModelMeshRenderTarget.myInstanceData.Count);

                    // XNA does not allow SetData on a vertex buffer that is still bound to the
                    // device, so the binding is cleared first; Discard lets the driver supply
                    // fresh memory instead of waiting on earlier draws.
                    device.SetVertexBuffer(null);
                    wrapper.myBuffer.SetData<ModelStruct>(aModelMeshRenderTarget.myInstanceData.myInnerArray, 0, aModelMeshRenderTarget.myInstanceData.Count, SetDataOptions.Discard);
                    // Stream 0 carries the mesh vertices and stream 1 carries the per-instance
                    // ModelStruct data described by the instanced declaration.
                    device.SetVertexBuffers(mesh.myVertexData.myBinding, wrapper.myBinding);
                
                #endregion
                }
                else
                {
                    device.SetVertexBuffer(mesh.myVertexData.myVertexBuffer);
                    
                }

                // Sky targets are registered before the opaque-data check and independently of it,
                // once per instance for each sky surface.
                if (mesh.mySurfaces[i].myMaterial.myIsSky)
                {
                    for (int j = 0, count = aModelMeshRenderTarget.myInstanceData.Count; j < count; j++)
                    {
                        Core.Instance.myRenderer.myGodRayHandler.AddSkyTarget(myViewTransform, aModelMeshRenderTarget.myInstanceData[j].myMatrix);
                    }
                }



                if (mesh.mySurfaces[i].myMaterial.myHasOpaqueData)
                {
                    Core.Instance.myStats.myNrOfSwitches++;

                    Surface surface = mesh.mySurfaces[i];
                    
                    // Activate picks the instanced or plain opaque technique and sets the material
                    // parameters; it has to come before the pass Apply so those values are
                    // committed.
                    surface.myMaterial.Activate(aModelMeshRenderTarget.myModelMesh.myEffect, true, aIsInstancedFlag);


                    for (int pass = 0; pass < mesh.myEffect.CurrentTechnique.Passes.Count; pass++)
                    {
                        if (aIsInstancedFlag)
                        {
                            Core.Instance.myStats.myDrawCalls++;
                            Core.Instance.myStats.myDrawnModels += aModelMeshRenderTarget.myInstanceData.Count;

                            mesh.myEffect.CurrentTechnique.Passes[pass].Apply();
                            device.DrawInstancedPrimitives(surface.myPrimitiveType, surface.myVertexStart, 0, mesh.myVertexData.myNrOfVertices, surface.myIndexStart, surface.myNrOfTriangles, aModelMeshRenderTarget.myInstanceData.Count);
                        }
                        else
                        {


                            #region Non-Instaning Path
                            // For each instance, the world matrix, tint and substance tint are set
                            // and the pass is applied again before the draw, because Apply commits
                            // the parameter values current at that moment.
                            int count = aModelMeshRenderTarget.myInstanceData.Count;

                            for (int j = 0; j < count; j++)
                            {
                                Core.Instance.myStats.myDrawCalls++;
                                Core.Instance.myStats.myDrawnModels++;

                                aModelMeshRenderTarget.myEffect.WorldTransform.SetValue(aModelMeshRenderTarget.myInstanceData[j].myMatrix);
                                aModelMeshRenderTarget.myEffect.ColorTint.SetValue(aModelMeshRenderTarget.myInstanceData[j].myTint);
                                aModelMeshRenderTarget.myEffect.SubstanceTint.SetValue(aModelMeshRenderTarget.myInstanceData[j].mySubstanceTint);
                                mesh.myEffect.CurrentTechnique.Passes[pass].Apply();
                                device.DrawIndexedPrimitives(surface.myPrimitiveType, surface.myVertexStart, 0, mesh.myVertexData.myNrOfVertices, surface.myIndexStart, surface.myNrOfTriangles);
                            }

                            #endregion
                        }
                    }
                }


            }
        }
        #endregion
    }
}
