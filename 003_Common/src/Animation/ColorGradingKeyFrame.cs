/*
 * A timed color-grading step made of a Texture3D, its file name and a blend factor, which defaults
 * to 1. myTime is excluded from content serialization, so loaded frames keep 0 until code sets it.
 * The texture is written as a shared resource, so frames that refer to one texture load a single
 * instance.
 */
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Common.Animation
{
    public class ColorGradingKeyFrame
    {
        [ContentSerializerIgnore]
        public double myTime;

        [ContentSerializer(SharedResource = true)]
        public Texture3D myTexture;
        public string myTextureFile;
        public float myBlendFactor;

        public ColorGradingKeyFrame()
        {
            myTime = 0;
            myTexture = null;
            myTextureFile = null;
            myBlendFactor = 1;
        }

        public ColorGradingKeyFrame(double aTime, Texture3D aTexture, string aTextureFile, float aBlendFactor)
        {
            myTime = aTime;
            myTexture = aTexture;
            myTextureFile = aTextureFile;
            myBlendFactor = aBlendFactor;
        }
    }
}
