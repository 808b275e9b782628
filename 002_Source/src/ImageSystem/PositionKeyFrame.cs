/*
 * Pairs a Vector2 position with a float Time as one key frame.
 */
using Microsoft.Xna.Framework;

namespace EuphoriaGame.ImageSystem
{
    public struct PositionKeyFrame
    {
        public Vector2 Position;
        public float Time;
    }
}
