namespace Nemesis3D
{
    /// <summary>
    /// An interface for objects capable of taking a RenderTarget and drawing using 
    /// it.
    /// </summary>
    public interface RenderHelper
    {
        /// <summary>
        /// Sets up the renderer in a state where it is ready to start a new 
        /// rendering loop.
        /// </summary>
        void Setup(ref CameraStruct someCameraData);
        /// <summary>
        /// Renders a regular ModelMeshRenderTarget.
        /// </summary>
        /// <param name="aModelMeshRenderTarget">The ModelMeshRenderTarget to be rendered.</param>
        void Render(ModelMeshRenderTarget aModelMeshRenderTarget);
        /// <summary>
        /// Renders a SkinnedObjectsRenderTarget
        /// </summary>
        /// <param name="aSkinnedObjectRenderTarget">The SkinnedObjectsRenderTarget to be rendered.</param>
        void RenderSkinned(SkinnedObjectsRenderTarget aSkinnedObjectRenderTarget);
    }
}
