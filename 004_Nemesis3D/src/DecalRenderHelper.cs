/*
 * Draws decals onto model meshes. SetDepthBuffer stores a depth texture. Setup copies camera
 * values and that texture into every effect wrapper and keeps the view-to-world matrix. Render
 * filters each mesh, and RenderInternal binds its buffers and issues draws per surface, pass and
 * decal. The calls must come in that order: Setup copies whatever depth texture is stored at that
 * moment, and RenderInternal reads that texture's size and the saved matrix.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;

namespace Nemesis3D
{
    public class DecalRenderHelper : RenderHelper
    {
        DynamicVertexBufferManager myVertexManager;
        EffectWrapperManager myEffectManager;

        VertexBufferBinding myBinding;

        Microsoft.Xna.Framework.Matrix myViewToWorldMatrix;

        Texture2D myDepthTarget;

        /// <summary>
        /// Chooses which meshes this helper draws; see the check in Render.
        /// </summary>
        bool myIsSpecial;
		public void SetDepthBuffer(Texture2D aDepthTarget) 
		{
			myDepthTarget = aDepthTarget;
		}

        public DecalRenderHelper(DynamicVertexBufferManager aVertexManager, EffectWrapperManager aEffectManager, bool aIsSpecial)
        {
            myVertexManager = aVertexManager;
            myEffectManager = aEffectManager;

            myIsSpecial = aIsSpecial;
        }

        /// <summary>
        /// Skinned objects get no decals from this helper; the method draws nothing.
        /// </summary>
        public void RenderSkinned(SkinnedObjectsRenderTarget aSkinnedObjectRenderTarget)
        {
        }

        public void Setup(ref CameraStruct someCameraData)
        {
            for (int i = 0; i < myEffectManager.myEffectWrappers.Count; ++i)
            {
                myEffectManager.myEffectWrappers[i].CameraPosition.SetValue(someCameraData.myPosition);
                myEffectManager.myEffectWrappers[i].ViewTransform.SetValue(someCameraData.myToViewSpaceTransform);
                myEffectManager.myEffectWrappers[i].ProjectionTransform.SetValue(someCameraData.myToProjectionTransformSpace);
                myEffectManager.myEffectWrappers[i].FarPlane.SetValue(someCameraData.myFarPlane);

                myEffectManager.myEffectWrappers[i].DepthTarget.SetValue(myDepthTarget);
            }
            // Kept for RenderInternal, which uploads it as InverseViewTransform for each mesh it
            // draws.
            myViewToWorldMatrix = someCameraData.myViewToWorldTransform;
        }

        public void Render(ModelMeshRenderTarget aModelMeshRenderTarget)
        {
            // Meshes without opaque passes get no decals, and meshes with zero decals are skipped
            // below so no buffers are bound for nothing.
            if (!aModelMeshRenderTarget.myModelMesh.myHasOpaquePasses)
            {
                return;
            }
            // Only the first surface's material decides the match, so a helper built with true and
            // one built with false split meshes between them.
            if (aModelMeshRenderTarget.myModelMesh.mySurfaces[0].myMaterial.myHasSpecialPass != myIsSpecial)
            {
                return;
            }

            if (aModelMeshRenderTarget.myDecalData.Count > 0)
            {
                RenderInternal(aModelMeshRenderTarget, false);
            }
        }

        private void RenderInternal(ModelMeshRenderTarget aModelMeshRenderTarget, bool aIsInstancedFlag)
        {
			aModelMeshRenderTarget.myEffect.myEffect.Parameters["InverseViewTransform"].SetValue(myViewToWorldMatrix);
			// Half a texel in the depth texture's UV units, e.g. 0.5/1280 = 0.000390625
			// horizontally for a 1280-wide texture; SetDepthBuffer must have supplied a texture or
			// this line throws.
			aModelMeshRenderTarget.myEffect.myEffect.Parameters["halfPixel"].SetValue(new Microsoft.Xna.Framework.Vector2(.5f/myDepthTarget.Width, .5f/myDepthTarget.Height));

            GraphicsDevice device = Core.Instance.myDevice;
            Model_Mesh modelMesh = aModelMeshRenderTarget.myModelMesh;

            // Instancing is kept only for single-surface meshes; with more than one surface, every
            // decal gets its own draw call.
            if (modelMesh.mySurfaces.Count > 1)
            {
                aIsInstancedFlag = false;
            }

            if (aIsInstancedFlag)
            {
                // Gets a dynamic buffer large enough for all decals of this mesh in the instanced
                // decal vertex layout.
                DynamicVertexBufferWrapper dec = myVertexManager.GetVertexBuffer(ModelMeshRenderTarget.myInstancedDecalVertexDeclaration, aModelMeshRenderTarget.myDecalData.Count);
                // Vertex buffers are unbound before SetData, because XNA will not write into a
                // buffer that is currently set on the device. Discard lets the driver hand out
                // fresh memory instead of waiting on earlier draws.
                device.SetVertexBuffer(null);
                dec.myBuffer.SetData(aModelMeshRenderTarget.myDecalData.myInnerArray, 0, aModelMeshRenderTarget.myDecalData.Count, SetDataOptions.Discard);
                // Stream 0 carries the mesh vertices and stream 1 the per-decal instance data.
                device.SetVertexBuffers(modelMesh.myVertexData.myBinding, dec.myBinding);
            }
            else
            {
				device.SetVertexBuffer(modelMesh.myVertexData.myVertexBuffer);
            }
            device.Indices = modelMesh.myIndexData.myIndexBuffer;

            for (int j = 0; j < modelMesh.mySurfaces.Count; ++j)
            {
                // Surfaces without opaque data are skipped; each surface that is activated counts
                // as one material switch in the stats.
                if (modelMesh.mySurfaces[j].myMaterial.myHasOpaqueData)
                {
                    Core.Instance.myStats.myNrOfSwitches++;
                    Surface mySurface = modelMesh.mySurfaces[j];
					mySurface.myMaterial.Activate(
						aModelMeshRenderTarget.myModelMesh.myEffect,
						true, aIsInstancedFlag);

                    for (int i = 0; i < modelMesh.myEffect.CurrentTechnique.Passes.Count; ++i)
                    {
                        if (aIsInstancedFlag)
                        {
                            Core.Instance.myStats.myDrawCalls++;
                            Core.Instance.myStats.myDrawnModels += aModelMeshRenderTarget.myDecalData.Count;
                            modelMesh.myEffect.CurrentTechnique.Passes[i].Apply();
                            // One call draws the surface once per decal, so the draw-call count
                            // rises by one while drawn models rises by the decal count.
                            device.DrawInstancedPrimitives(mySurface.myPrimitiveType,
															mySurface.myVertexStart,
															0,
															modelMesh.myVertexData.myNrOfVertices,
															mySurface.myIndexStart,
															mySurface.myNrOfTriangles,
                                                            aModelMeshRenderTarget.myDecalData.Count);
                        }
                        else
                        {
                            // Each decal's world matrix, its inverse (as ToDecalSpace) and its
                            // tint are set before the pass is applied, because Apply commits the
                            // current parameter values; a value changed after Apply does not reach
                            // this draw.
                            for (int c = 0, d = aModelMeshRenderTarget.myDecalData.Count; c < d; ++c)
                            {
                                Core.Instance.myStats.myDrawCalls++;
                                Core.Instance.myStats.myDrawnModels++;
                                aModelMeshRenderTarget.myEffect.WorldTransform.SetValue(
                                    aModelMeshRenderTarget.myDecalData[c].myMatrix);
								aModelMeshRenderTarget.myEffect.myEffect.Parameters["ToDecalSpace"].SetValue(
									aModelMeshRenderTarget.myDecalData[c].myInverseMatrix);
                                aModelMeshRenderTarget.myEffect.ColorTint.SetValue(
                                    aModelMeshRenderTarget.myDecalData[c].myTint);
                                modelMesh.myEffect.CurrentTechnique.Passes[i].Apply();
                                device.DrawIndexedPrimitives(mySurface.myPrimitiveType,
																mySurface.myVertexStart,
																0,
																modelMesh.myVertexData.myNrOfVertices,
																mySurface.myIndexStart,
																mySurface.myNrOfTriangles);
                            }
                        }
                    }
                }
            }
        }


    }
}
