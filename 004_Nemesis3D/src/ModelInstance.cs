using System.Linq;
using Microsoft.Xna.Framework;

using Microsoft.Xna.Framework.Graphics;
using Nemesis3DCommon;

using Common.Audio;
using Common;


namespace Nemesis3D
{
    /// <summary>
    /// A 3D model. This class a model object from model asset such as .fbx
    /// </summary>
    public class ModelInstance
    {
        public Model_Mesh myModelMesh;

        /// <summary>
        /// Level Builder use, disable the mesh from rendering in the transparent pass
        /// </summary>
        public void DisableTransparentPass()
        {
            // The flag is stored on the shared Model_Mesh rather than on this instance, so it
            // applies wherever that mesh is drawn.
            myModelMesh.myHasTransparentPasses = false;
        }
        /// <summary>
        /// Level Builder use, enable the mesh for rendering in the transparent pass
        /// </summary>
        public void EnableTransparentPass()
        {
            myModelMesh.myHasTransparentPasses = true;
        }
        /// <summary>
        /// Initialise the instance
        /// </summary>
        public ModelInstance(Model_Mesh aModelMesh)
        {
            // The mesh is stored as given and not copied; both transparent-pass toggles write
            // through to it.
            myModelMesh = aModelMesh;
        }
        /// <summary>
        /// Update the instance
        /// </summary>
        public void Update(float aElapsedTime)
        {
        }
    }
}
