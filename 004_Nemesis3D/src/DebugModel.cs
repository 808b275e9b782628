/*
 * Pairs a mesh with a transform matrix and a color for debug drawing.
 */
using Microsoft.Xna.Framework;

namespace Nemesis3D
{
    public struct DebugModel
    {
        public Model_Mesh myMesh;
        public Matrix myMatrix;
        public Vector4 myColor;
    }
}
