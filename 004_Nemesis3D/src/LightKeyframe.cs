/*
 * One light animation keyframe: transform and position offsets, color and intensity at a time
 * stamp.
 */
using Microsoft.Xna.Framework;

namespace Nemesis3D
{
    public struct LightKeyframe
    {
        public Matrix myLightTransformOffset;
        public Vector4 myColor;
        public Vector3 myLightPositionOffset;
        public float myIntensity;
        public float myTimeStamp;
    }
}
