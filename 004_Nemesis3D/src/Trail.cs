/*
 * Plain data holders for streaks. StreakVertex pairs a four-component position and a UV with a
 * depth value that can be set only through its constructor. StreakSegment groups an array of these
 * vertices with a colour, a main texture and an overlay texture.
 */
using Common;
using Common.Animation;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Nemesis3D
{
    /// <summary>
    /// C# structs use sequential layout by default, so the fields sit in declaration order: 16 + 8
    /// + 4 = 28 bytes. A default-constructed value has a depth of 0.
    /// </summary>
    public struct StreakVertex
    {
        public Vector4 myPosition;
        public Vector2 myUV;
        private float myDepth;

        public StreakVertex(Vector4 aPos, Vector2 aUV, float aDepth)
        {
            myPosition = aPos;
            myUV = aUV;
            myDepth = aDepth;
        }
    }

    public struct StreakSegment
    {
        public Vector4 myColor;
        public StreakVertex[] myPoints;
        public Texture myTexture;
        public Texture myOverlayTexture;

        /// <summary>
        /// Only the array reference is stored, so later changes to the caller's array are visible
        /// through myPoints. The textures arrive as Texture2D but are kept in Texture fields.
        /// </summary>
        public StreakSegment(StreakVertex[] somePoints, Texture2D aTexture, Texture2D aOverlayTexture, Vector4 aColor)
        {
            myPoints = somePoints;
            myTexture = aTexture;
            myOverlayTexture = aOverlayTexture;
            myColor = aColor;
        }
    }
}
