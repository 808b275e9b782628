/*
 * A SceneHelper that only stores the Scene given to Connect and drops it on Disconnect; Update and
 * Render draw nothing and return true, and the constructor calls CreateRenderTargets, whose body
 * is empty.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Nemesis3D
{
    class ShadowBufferHelper : SceneHelper
    {
        const int shadowMapWidthHeight = 2048;
        Scene myScene;

        public ShadowBufferHelper()
        {
            CreateRenderTargets();
        }

        private void CreateRenderTargets()
        {
        }

        public void Connect(Scene aScene)
        {
            myScene = aScene;
        }

        public void Disconnect()
        {
            myScene = null;
        }

        public bool Update()
        {
            return true;
        }

        #region Rendering methods
        public bool Render()
        {
            return true;
        }
        #endregion
    }
}
