/*
 * Reads an Image from compiled content: a 32-bit width, a 32-bit height, then width×height bytes,
 * one per pixel.
 */
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using Common;

namespace Nemesis3D
{
    class ImageReader : ContentTypeReader<Image>
    {
        protected override Image Read(ContentReader input, Image existingInstance)
        {
            int x = input.ReadInt32();
            int y = input.ReadInt32();
            return new Image(x,y,input.ReadBytes(x*y));
        }
    }
}
