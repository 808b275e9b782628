using Microsoft.Xna.Framework;
using System.Collections.ObjectModel;

namespace Nemesis3D
{
    /// <summary>
    /// An interface for collecting mesh data, can be replaced by a level 
    /// specifically built for something else.
    /// </summary>
    interface ModelRenderTarget
    {
        /// <summary>
        /// Adds a model to be rendered this frame.
        /// </summary>
        /// <param name="aModelMesh">The model to be rendered.</param>
        /// <param name="aMatrix">The Matrix to render it at.</param>
        /// <param name="aTint">The tint to render it with.</param>
        /// <param name="aSubstanceTint">How much of a substance to use</param>
        void AddModel(Model_Mesh aModelMesh, ref Matrix aMatrix, ref Vector4 aTint, float aSubstanceTint);
        /// <summary>
        /// Adds a decal to be rendered this frame.
        /// </summary>
        /// <param name="aModelMesh">The model to be rendered.</param>
        /// <param name="aMatrix">The Matrix to render it at.</param>
        /// <param name="aInverseMatrix">The Matrix to render it to the right place for the texture.</param>
        /// <param name="aTint">The tint to render it with.</param>
        void AddDecal(Model_Mesh aModelMesh, ref Matrix aMatrix, ref Matrix aInverseMatrix, ref Vector4 aTint);
        /// <summary>
        /// Adds a skinned object to be rendered this frame, keep the ReadOnly collection alive until after rendering for performance (ref used to decrease copying)
        /// </summary>
        /// <param name="aObject">The model to render</param>
        /// <param name="someBoneMatrixes">A collection of transformation matrices for the bones</param>
        /// <param name="aTint">The tint to render the mesh with</param>
        /// <param name="aSubstanceTint">How much of a substance to use</param>
        void AddSkinnedObject(ModelNode aObject, ReadOnlyCollection<Matrix> someBoneMatrixes, ref Vector4 aTint, float aSubstanceTint);
        /// <summary>
        /// Sets the collector up to be ready for a new round of drawing. Typically done when rendering is 
        /// finished.
        /// </summary>
        void Clear();
        /// <summary>
        /// Sets up the target for new tasks to be added. Typically done before rendering has started.
        /// </summary>
        void UpdateLists();
    }
}
