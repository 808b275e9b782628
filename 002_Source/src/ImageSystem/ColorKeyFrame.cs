/*
 * Pairs a Color with a float Time as one key frame.
 */
using Microsoft.Xna.Framework;

namespace EuphoriaGame.ImageSystem
{
    public struct ColorKeyFrame
    {
        public Color Color;
        public float Time;
    }
}
