/*
 * Gathers shadow casters for one camera: non-decal meshes and skinned objects go into a single
 * StaticModelRenderTarget, while lights, decals, VPLs, particle clouds and environment calls are
 * accepted and ignored. Render passes the stored camera to the helper's Setup and then renders the
 * collected meshes through it.
 */
using System.Collections.ObjectModel;
using Microsoft.Xna.Framework;
using Nemesis3D.Enviromental;

namespace Nemesis3D
{
    public class ShadowRenderTargetCollector : RenderTargetCollector 
    {
        StaticModelRenderTarget myMeshes = new StaticModelRenderTarget(Core.Instance.myEffectManager);
        /// <summary>
        /// Held by value, so SetCameraData stores a copy; it has to be set before Render, which
        /// passes this field by reference to Setup.
        /// </summary>
        CameraStruct myCameraData;
        
        public CameraStruct GetCameraData() 
        {
            return myCameraData;
        }

        public void SetCameraData(CameraStruct aCamera)
        {
            myCameraData = aCamera;
        }

        public void SetEnvironment(Nemesis3D.Enviromental.Enviroment aEnvironment) 
        {

        }

        /// <summary>
        /// Decals are filtered here, so they never reach the mesh list.
        /// </summary>
        public void AddModel(Model_Mesh aModelMesh, ref Matrix aMatrix, ref Vector4 aTint, float aSubstanceTint)
        {
            if (!aModelMesh.myIsDecal)
            {
                myMeshes.AddModel(aModelMesh, ref aMatrix, ref aTint, aSubstanceTint);
            }
        }
        
        public void AddDecal(Model_Mesh aModelMesh, ref Matrix aMatrix, ref Matrix aInverseMatrix, ref Vector4 aTint) 
        {            
            
        }

        public void AddSkinnedObject(ModelNode aObject, ReadOnlyCollection<Matrix> someBoneMatrixes, ref Vector4 aTint, float aSubstanceTint)
        {           
            myMeshes.AddSkinnedObject(aObject, someBoneMatrixes, ref aTint, aSubstanceTint);
        }

        /// <summary>
        /// Empties the collected meshes but keeps the camera data.
        /// </summary>
        public void Clear()
        {            
            myMeshes.Clear();            
        }

        public void AddLight(LightInstance aLightInstance) 
        {
            
        }

        public void AddVPLLight(Nemesis3DCommon.VPL aVPLLightInstance) 
        {
            
        }

        public void AddParticleCloud(Nemesis3D.InstanceHierarchy.ParticleCloud aParticleCloud) 
        {
                
        }

        public void Render(RenderHelper aRenderHelper)
        {
            aRenderHelper.Setup(ref myCameraData);
            myMeshes.Render(aRenderHelper);
        }
    }
}
