/*
 * Point light data: a matrix, color, position and three falloff parameters.
 */
using Microsoft.Xna.Framework;

namespace Nemesis3D
{
    public struct pointLightStruct
    {
        public Matrix myMatrix;
        public Vector4 myColor;
        public Vector3 myPosition;
        public float myFallOff;
        public float myFallOffEndFactor;
        public float myFallOffConstant3;
    }
}
