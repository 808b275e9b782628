/*
 * Draws opaque model mesh instances using lighting values taken from one light. Setup writes
 * camera and light data into every effect wrapper. Render then skips meshes that have no opaque
 * passes or no instances, and RenderInternal draws each opaque surface once per pass and per
 * instance. Setup must run before Render so the effects hold the current camera and light.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;

namespace Nemesis3D
{
	class RSMRenderHelper : RenderHelper
	{

        DynamicVertexBufferManager myVertexManager;
        EffectWrapperManager myEffectManager;

        LightInstance myLight;

        /// <summary>
        /// Skinned objects draw nothing in this pass.
        /// </summary>
        public void RenderSkinned(SkinnedObjectsRenderTarget aSkinnedObjectRenderTarget)
        {
        }
        /// <summary>
        /// Passed to each surface material's Activate in RenderInternal; the constructor always
        /// replaces this initial value.
        /// </summary>
        string myNormalRender = "DepthNormalAlbedo";
		public RSMRenderHelper(DynamicVertexBufferManager aVertexManager, EffectWrapperManager aEffectManager, LightInstance aLight, string aNormalRender)
		{
			myVertexManager		= aVertexManager;
			myEffectManager		= aEffectManager;
			myNormalRender = aNormalRender;
			myLight				= aLight;
		}
		public void Setup(ref CameraStruct someCameraData)
		{		
			for (int i=0; i<myEffectManager.myEffectWrappers.Count; i++)
			{
				myEffectManager.myEffectWrappers[i].CameraPosition.SetValue		(someCameraData.myPosition);
				myEffectManager.myEffectWrappers[i].ViewTransform.SetValue		(someCameraData.myToViewSpaceTransform);
				myEffectManager.myEffectWrappers[i].ProjectionTransform.SetValue(someCameraData.myToProjectionTransformSpace);
				myEffectManager.myEffectWrappers[i].FarPlane.SetValue			(someCameraData.myFarPlane);
				
				// The falloff values are copied as stored. Direction and position are moved into
				// view space: TransformNormal ignores the matrix translation, which suits a
				// direction, while Transform applies it to the position.
				myEffectManager.myEffectWrappers[i].FallOffAngleStart.SetValue		(myLight.myLightData.myFallOffAngleStart);
				myEffectManager.myEffectWrappers[i].FallOffAngleEnd.SetValue			(myLight.myLightData.myFallOffAngleEnd);
				myEffectManager.myEffectWrappers[i].LightFallOffEndFactor.SetValue		(myLight.myLightData.myFallOffEndValue);
				myEffectManager.myEffectWrappers[i].LightFallOffConstant3.SetValue		(myLight.myLightData.myFallOffConstant3);
				myEffectManager.myEffectWrappers[i].LightDirection.SetValue(Vector3.TransformNormal	(myLight.myDirection, someCameraData.myToViewSpaceTransform));
				myEffectManager.myEffectWrappers[i].LightPosition.SetValue(Vector3.Transform		(myLight.myPosition, someCameraData.myToViewSpaceTransform));
				// The RGB part of the product is scaled to unit length so only its hue remains,
				// and W passes through unchanged; e.g. (1,1,0,2) becomes about (0.707,0.707,0,2).
				Vector4 color = myLight.GetColor() * myLight.GetIntensity();
				Vector3 temp = new Vector3(color.X, color.Y, color.Z);
				temp.Normalize();
				myEffectManager.myEffectWrappers[i].LightColor.SetValue(new Vector4(temp.X, temp.Y, temp.Z, color.W));
			}
		}
	
		public void Render(ModelMeshRenderTarget aModelMeshRenderTarget)
		{
			if (!aModelMeshRenderTarget.myModelMesh.myHasOpaquePasses)
			{
				return;
			}
			
			// Instances come from myInstanceData; when it is empty, nothing is bound or drawn.
			if (aModelMeshRenderTarget.myInstanceData.Count > 0)
			{
				RenderInternal(aModelMeshRenderTarget);
			}
		}
		
		private void RenderInternal(ModelMeshRenderTarget aModelMeshRenderTarget)
		{
			GraphicsDevice device = Core.Instance.myDevice;
			Model_Mesh modelMesh = aModelMeshRenderTarget.myModelMesh;

			// Only the mesh's own vertex buffer is bound; all instances reuse it and differ only
			// by world matrix and tint.
			device.SetVertexBuffer(modelMesh.myVertexData.myVertexBuffer);
			device.Indices = modelMesh.myIndexData.myIndexBuffer;
			
			for (int j = 0; j < modelMesh.mySurfaces.Count; ++j)
			{			
				if(modelMesh.mySurfaces[j].myMaterial.myHasOpaqueData)
				{
					Core.Instance.myStats.myNrOfSwitches++;
					Surface mySurface = modelMesh.mySurfaces[j];	
					mySurface.myMaterial.Activate(
						aModelMeshRenderTarget.myEffect.myEffect,
						myNormalRender, true);
					for (int i = 0; i < modelMesh.myEffect.CurrentTechnique.Passes.Count; ++i)
					{
                        // For each instance, the world matrix and tint are set before Apply so
                        // they reach the following draw; one draw call and one drawn model are
                        // counted per instance and pass.
                        for (int c = 0, d = aModelMeshRenderTarget.myInstanceData.Count; c < d; ++c)
						{
							Core.Instance.myStats.myDrawCalls++;
							Core.Instance.myStats.myDrawnModels++;
							aModelMeshRenderTarget.myEffect.WorldTransform.SetValue(
								aModelMeshRenderTarget.myInstanceData[c].myMatrix);
                            aModelMeshRenderTarget.myEffect.ColorTint.SetValue(
                                aModelMeshRenderTarget.myInstanceData[c].myTint);
							modelMesh.myEffect.CurrentTechnique.Passes[i].Apply();	
							device.DrawIndexedPrimitives(	mySurface.myPrimitiveType,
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
