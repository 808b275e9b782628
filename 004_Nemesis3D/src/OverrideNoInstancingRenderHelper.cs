/*
 * Draws every surface of a mesh with one fixed technique name given at construction, one draw per
 * instance, with no hardware instancing and no material activation. Setup writes only camera data
 * into the effect wrappers, and skinned objects are not drawn.
 */
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

namespace Nemesis3D
{
    public class OverrideNoInstancingRenderHelper : RenderHelper
    {
        DynamicVertexBufferManager myVertexManager;
        EffectWrapperManager myEffectManager;

        /// <summary>
        /// Looked up in each mesh's own effect, so every mesh drawn here needs a technique with
        /// this name.
        /// </summary>
        string myTechnique;

        public OverrideNoInstancingRenderHelper(DynamicVertexBufferManager aVertexManager, EffectWrapperManager aEffectManager, string aTechnique)
        {
            myVertexManager = aVertexManager;
            myEffectManager = aEffectManager;
            myTechnique = aTechnique;
        }

        #region RenderHelper Members

        public void RenderSkinned(SkinnedObjectsRenderTarget aSkinnedObjectRenderTarget)
        {
            //do nothing
        }

        public void Setup(ref CameraStruct someCameraData)
        {
            for (int i = 0; i < myEffectManager.myEffectWrappers.Count; i++)
            {
                myEffectManager.myEffectWrappers[i].CameraPosition.SetValue(someCameraData.myPosition);
                myEffectManager.myEffectWrappers[i].ViewTransform.SetValue(someCameraData.myToViewSpaceTransform);
                myEffectManager.myEffectWrappers[i].ProjectionTransform.SetValue(someCameraData.myToProjectionTransformSpace);
                myEffectManager.myEffectWrappers[i].FarPlane.SetValue(someCameraData.myFarPlane);
            }
        }
        public void Render(ModelMeshRenderTarget aModelMeshRenderTarget)
        {
            // Any instance count above zero goes through the same per-instance loop; no instancing
            // threshold applies here.
            if (aModelMeshRenderTarget.myInstanceData.Count > 0)
            {
                RenderInternal(aModelMeshRenderTarget);
            }
        }
        void RenderInternal(ModelMeshRenderTarget aModelMeshRenderTarget)
        {
            GraphicsDevice device = Core.Instance.myDevice;

            Model_Mesh mesh = aModelMeshRenderTarget.myModelMesh;

            // The buffers are bound once per mesh, before the surface loop, because no instance
            // stream is ever added.
            device.SetVertexBuffer(mesh.myVertexData.myVertexBuffer);

            device.Indices = mesh.myIndexData.myIndexBuffer;

            // Nothing checks the material or myHasOpaqueData: every surface is drawn, and no
            // material parameters are set here.
            for (int i = 0; i < mesh.mySurfaces.Count; i++)
            {
                Core.Instance.myStats.myNrOfSwitches++;

                Surface surface = mesh.mySurfaces[i];


                EffectTechnique technique = mesh.myEffect.Techniques[myTechnique];
                for (int pass = 0; pass < technique.Passes.Count; pass++)
                {

                    int count = aModelMeshRenderTarget.myInstanceData.Count;
                    
                        for (int j = 0; j < count; j++)
                        {
                            Core.Instance.myStats.myDrawCalls++;
                            Core.Instance.myStats.myDrawnModels++;

                            // Only the world transform and tint are set per instance; substance
                            // tint is not written, so the effect keeps its current value.
                            aModelMeshRenderTarget.myEffect.WorldTransform.SetValue(aModelMeshRenderTarget.myInstanceData[j].myMatrix);
                            aModelMeshRenderTarget.myEffect.ColorTint.SetValue(aModelMeshRenderTarget.myInstanceData[j].myTint);

                            technique.Passes[pass].Apply();
                            device.DrawIndexedPrimitives(surface.myPrimitiveType, surface.myVertexStart, 0, mesh.myVertexData.myNrOfVertices, surface.myIndexStart, surface.myNrOfTriangles);
                        }

                    
                }
            }
        }
        #endregion
    }
}
