using System.Collections.ObjectModel;
using Microsoft.Xna.Framework;
using Nemesis3D.Enviromental;
using Nemesis3D.InstanceHierarchy;
using Nemesis3DCommon;

namespace Nemesis3D
{
    /// <summary>
    /// An interface for collecting Renderdata from scene/level, can be replaced by a level 
    /// specifically built for something else.
    /// </summary>
    public interface RenderTargetCollector
    {
        /// <summary>
        /// Sets the cameradata used by the collector
        /// </summary>
        /// <param name="aCameraStruct">The CameraStruct.</param>
        void SetCameraData(CameraStruct aCameraStruct);
        /// <summary>
        /// Gets the cameradata used by the collector
        /// </summary>
        /// <returns>A cameraStruct is returned.</returns>
        CameraStruct GetCameraData();
        /// <summary>
        /// Sets the environment used by the collector
        /// </summary>
        /// <param name="aEnvironment">The environment data.</param>
        void SetEnvironment(Enviroment aEnvironment);
        /// <summary>
        /// Adds a Skinned Object to be rendered.
        /// </summary>
        /// <param name="aObject">The ModelNode containing the skinned object.</param>
        /// <param name="someBoneMatrixes">The bonematrixes to be used to render the object.</param>        
        /// <param name="aTint">The color to tint the model.</param>
        /// <param name="aSubstanceTint">A value between 0 and 1 indicating how much of a substance to apply, 0 being just the model</param>
        void AddSkinnedObject(ModelNode aObject, ReadOnlyCollection<Matrix> someBoneMatrixes, ref Vector4 aTint, float aSubstanceTint);
        /// <summary>
        /// Adds a Model to be rendered.
        /// </summary>
        /// <param name="aModelMesh">The mesh to be rendered.</param>
        /// <param name="aMatrix">The matrix to render it at.</param>
        /// <param name="aTint">The color to tint the model.</param>
        /// <param name="aSubstanceTint">A value between 0 and 1 indicating how much of a substance to apply</param>
        void AddModel(Model_Mesh aModelMesh, ref Matrix aMatrix, ref Vector4 aTint, float aSubstanceTint);
        /// <summary>
        /// Adds a Decal to be rendered.
        /// </summary>
        /// <param name="aModelMesh">The mesh</param>
        /// <param name="aMatrix">The Model Matrix to render it at.</param>
        /// <param name="aInverseMatrix">The Matrix to be used to find the texture.</param>
        /// <param name="aTint">The color to tint the decal.</param>
        void AddDecal(Model_Mesh aModelMesh, ref Matrix aMatrix, ref Matrix aInverseMatrix, ref Vector4 aTint);
        /// <summary>
        /// Adds a Light to be used when rendering.
        /// </summary>
        /// <param name="aLightInstance">The lightinstance to be rendered.</param>
        void AddLight(LightInstance aLightInstance);
        /// <summary>
        /// Adds a VPLLight to be used when rendering.
        /// </summary>
        /// <param name="aVPLLightInstance">The VPLLightInstance to be rendered.</param>
        void AddVPLLight(VPL aVPLLightInstance);
        /// <summary>
        /// Adds a ParticleCloud to be rendered, or its contents rather
        /// </summary>
        /// <param name="aParticleCloud">The ParticleCloud to be rendered</param>
        void AddParticleCloud(ParticleCloud aParticleCloud);
        /// <summary>
        /// Renders the collected data using a given RenderHelper.
        /// </summary>
        /// <param name="aRenderHelper">The RenderHelper used for rendering.</param>
        void Render(RenderHelper aRenderHelper);
        /// <summary>
        /// Clears render lists and sets things up to be ready for a new rendering loop.
        /// </summary>
        void Clear();
    }
}
