/*
 * Describes one 2D image draw: its screen position and size, the start and size of its UV region
 * within the texture, a tint color, a rotation, and whether an origin is used.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Nemesis3D
{
    public struct ImageToRender
    {
        public Vector2 myPosition;
        public Vector2 mySize;
        public Vector2 myUVSize;
        public Vector2 myStart;
        public Texture2D myTexture;
        public Color myColor;
        public bool myHasOrigin;
        public float myRotation;
    }
}
