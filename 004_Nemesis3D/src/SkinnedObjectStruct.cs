/*
 * Holds what is needed to draw one skinned instance: its bone matrices, its meshes and its tint
 * values.
 */
using System.Collections.ObjectModel;
using Microsoft.Xna.Framework;

namespace Nemesis3D
{
    public struct SkinnedObjectStruct
    {
        public SkinnedObjectStruct(ModelNode aNode, ReadOnlyCollection<Matrix> someMatrixes, Matrix[] aMatrixList, ref Vector4 aTint, float aSubstanceTint)
        {
            // The array comes from the caller and is filled in place, so it must hold at least
            // someMatrixes.Count entries, and any later write to it changes these bones.
            myBones = aMatrixList;
            for (int i = 0; i < someMatrixes.Count; i++)
            {
                myBones[i] = someMatrixes[i];
            }
            myMesh = null;
            aNode.GetModelMeshes(ref myMesh);
            myTint = aTint;
            mySubstanceTint = aSubstanceTint; ;
        }

        public Matrix[] myBones;
        public Model_Mesh myMesh;
        public Vector4 myTint;
        float mySubstanceTint;
    }

    


}
