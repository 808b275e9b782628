/*
 * Gathers meshes and skinned objects for a shadow pass into a DynamicModelRenderTarget, alongside
 * a stored camera, and draws them on Render. Callers add geometry and set the camera data before
 * Render, and use Clear to empty the collected geometry.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Nemesis3D.Enviromental;
using Nemesis3D.InstanceHierarchy;
using Nemesis3DCommon;
using System.Collections.ObjectModel;

namespace Nemesis3D
{
    /// <summary>
    /// Contains rendering data for dynamic shadows and does processing to prepare rendertargets for shadows.
    /// </summary>
    public class DynamicShadowRenderTarget : RenderTargetCollector
    {
        /// <summary>
        /// Built when this object is created, so Core.Instance and its effect manager must already
        /// exist by then.
        /// </summary>
        private DynamicModelRenderTarget myMeshes = new DynamicModelRenderTarget(Core.Instance.myEffectManager);
        private CameraStruct myCameraData;

        public CameraStruct GetCameraData()
        {
            return myCameraData;
        }

        public void SetCameraData(CameraStruct aCamera)
        {
            myCameraData = aCamera;
        }
        public void SetEnvironment(Enviroment aEnvironment)
        {

        }

        public void AddModel(Model_Mesh aModelMesh, ref Matrix aMatrix, ref Vector4 aTint, float aSubstanceTint)
        {
            myMeshes.AddModel(aModelMesh, ref aMatrix, ref aTint, aSubstanceTint);
        }

        public void AddDecal(Model_Mesh aModelMesh, ref Matrix aMatrix, ref Matrix aInverseMatrix, ref Vector4 aTint)
        {

        }

        public void AddSkinnedObject(ModelNode aObject, ReadOnlyCollection<Matrix> someBoneMatrixes, ref Vector4 aTint, float aSubstanceTint)
        {
            myMeshes.AddSkinnedObject(aObject, someBoneMatrixes, ref aTint, aSubstanceTint);
        }

        public void Clear()
        {
            myMeshes.Clear();
        }

        public void AddLight(LightInstance aLightInstance)
        {
        }

        public void AddVPLLight(VPL aVPLLightInstance)
        {
        }

        public void AddParticleCloud(ParticleCloud aParticleCloud)
        {
        }

        /// <summary>
        /// The helper is given the stored camera before the meshes draw, so camera data must be set
        /// before this call.
        /// </summary>
        public void Render(RenderHelper aRenderHelper)
        {
            aRenderHelper.Setup(ref myCameraData);
            myMeshes.Render(aRenderHelper);
        }
    }
}
