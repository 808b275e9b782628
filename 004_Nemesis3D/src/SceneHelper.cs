namespace Nemesis3D
{
    /// <summary>
    /// A helper interface that can be used by the ultimate class to get access to scene.
    /// </summary>
    public interface SceneHelper
    {
        /// <summary>
        /// Sets a scene to be connected to this helper.
        /// </summary>
        /// <param name="aScene">The scene to connect to.</param>
        void Connect(Scene aScene);
        /// <summary>
        /// Removes a connected scene from this helper.
        /// </summary>
        void Disconnect();
        /// <summary>
        /// Updates the connected scene
        /// </summary>
        bool Update();
        /// <summary>
        /// Renders the connected scene
        /// </summary>
        bool Render();
    }
}
