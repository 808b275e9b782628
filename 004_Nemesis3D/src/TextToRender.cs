/*
 * Holds one piece of text to draw, with its position, font, color and scale.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Nemesis3D
{
    public struct TextToRender
    {
        public Vector2 myPosition;
        public string myText;
        public SpriteFont myFont;
        public Color myColor;
        public Vector2 myScale;
    }
}
