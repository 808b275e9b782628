/*
 * Pairs an image name with a 2D position, both as plain public fields.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Common
{
    public class DisplayImage
    {
        public string myImageName;
        public Vector2 myPosition;
    }
}
