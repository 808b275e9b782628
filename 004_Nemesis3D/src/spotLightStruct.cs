/*
 * Spot light data: two matrices, color, position, direction, distance falloff values, and the
 * start and end of the angular falloff.
 */
using Microsoft.Xna.Framework;

namespace Nemesis3D
{
    public struct spotLightStruct
    {
        public Matrix myMatrix;
        public Matrix myLightProjectionClipMatrix;
        public Vector4 myColor;
        public Vector3 myPosition;
        public Vector3 myDirection;
        public float myFallOffEndFactor;
        public float myFallOff;
        public float mySpotAngleFallOffStart;
        public float mySpotAngleFallOffEnd;
        public float myFallOffConstant3;
    }
}
