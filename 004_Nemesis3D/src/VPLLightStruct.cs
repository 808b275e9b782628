/*
 * Per-VPL light data: a matrix, color, position, direction and a cut-off value.
 */
using Microsoft.Xna.Framework;

namespace Nemesis3D
{
    public struct VPLLightStruct
    {
        public Matrix myMatrix;
        public Vector4 myColor;
        public Vector3 myPosition;
        public Vector3 myDirection;
        public float myCutOffValue;
    }
}
