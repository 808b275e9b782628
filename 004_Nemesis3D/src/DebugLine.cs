/*
 * Holds a debug line's two endpoints and its RGBA color.
 */
using Microsoft.Xna.Framework;

namespace Nemesis3D
{
    public struct DebugLine
    {
        public Vector3 myFirstPosition;
        public Vector3 mySecondPosition;
        public Vector4 myColor;
    }
}
