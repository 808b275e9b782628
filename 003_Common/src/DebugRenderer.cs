/*
 * Declares the drawing calls through which code puts textured images and text on screen and draws
 * 3D debug geometry. The interface fixes only names and parameter lists. How each call draws, and
 * in what order, is left to the implementing class.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Common
{
    public interface DebugRenderer
    {
        /// <summary>
        /// DrawImageAdd and DrawImageAddScale take identical parameters, so only the method name
        /// chooses between them.
        /// </summary>
        void DrawImageAdd(Vector2 aPosition, Vector2 aSize, Texture2D aTexture, Color aColor, float aRotation);
        void DrawImageAddScale(Vector2 aPosition, Vector2 aSize, Texture2D aTexture, Color aColor, float aRotation);

        /// <summary>
        /// Later overloads add, in turn, a size, a float rotation and an int layer; the value of an
        /// omitted argument is decided by the implementation.
        /// </summary>
        void DrawImageAlpha(Vector2 aPosition, Texture2D aTexture, Color aColor);
        void DrawImageAlpha(Vector2 aPosition, Texture2D aTexture, Color aColor, int aLayer);
        void DrawImageAlpha(Vector2 aPosition, Vector2 aSize, Texture2D aTexture, Color aColor);
        void DrawImageAlpha(Vector2 aPosition, Vector2 aSize, Texture2D aTexture, Color aColor, float aRotation);
        void DrawImageAlpha(Vector2 aPosition, Vector2 aSize, Texture2D aTexture, Color aColor, int aLayer);
        void DrawImageAlpha(Vector2 aPosition, Vector2 aSize, Texture2D aTexture, Color aColor, float aRotation, int aLayer);
        /// <summary>
        /// This is the only Alpha overload with aUVSize and aStart, both placed between aSize and
        /// aTexture.
        /// </summary>
        void DrawImageAlpha(Vector2 aPosition, Vector2 aSize, Vector2 aUVSize, Vector2 aStart, Texture2D aTexture, Color aColor, int aLayer);

        void DrawImageAlphaNoPremul(Vector2 aPosition, Texture2D aTexture, Color aColor);
        void DrawImageAlphaNoPremul(Vector2 aPosition, Texture2D aTexture, Color aColor, int aLayer);
        void DrawImageAlphaNoPremul(Vector2 aPosition, Vector2 aSize, Texture2D aTexture, Color aColor, int aLayer);

        /// <summary>
        /// Same parameter shape as the widest Alpha overload, offered both with and without a
        /// layer.
        /// </summary>
        void DrawImageAlphaNoPremul(Vector2 aPosition, Vector2 aSize, Vector2 aUVSize, Vector2 aStart, Texture2D aTexture, Color aColor);
        void DrawImageAlphaNoPremul(Vector2 aPosition, Vector2 aSize, Vector2 aUVSize, Vector2 aStart, Texture2D aTexture, Color aColor, int aLayer);

        /// <summary>
        /// Both Origin overloads require a rotation and a layer.
        /// </summary>
        void DrawImageAlphaOrigin(Vector2 aPosition, Texture2D aTexture, Color aColor, float aRotation, int aLayer);
        void DrawImageAlphaOrigin(Vector2 aPosition, Vector2 aSize, Texture2D aTexture, Color aColor, float aRotation, int aLayer);

        void DrawImageAlphaScale(Vector2 aPosition, Texture2D aTexture, Color aColor);
        void DrawImageAlphaScale(Vector2 aPosition, Vector2 aSize, Texture2D aTexture, Color aColor);
        void DrawImageAlphaScale(Vector2 aPosition, Vector2 aSize, Texture2D aTexture, Color aColor, float aRotation);

        /// <summary>
        /// Opaque calls take neither rotation nor layer; the second overload inserts aStart before
        /// aTexture.
        /// </summary>
        void DrawImageOpaque(Vector2 aPosition, Vector2 aSize, Texture2D aTexture, Color aColor);
        void DrawImageOpaque(Vector2 aPosition, Vector2 aSize, Vector2 aStart, Texture2D aTexture, Color aColor);
        void DrawImageOpaqueScale(Vector2 aPosition, Vector2 aSize, Texture2D aTexture, Color aColor);


        void DrawText(Vector2 aPosition, string aText, SpriteFont aFont, Color aColor);
        void DrawText(Vector2 aPosition, string aText, SpriteFont aFont, Color aColor, int aLayer);
        void DrawTextAddidative(Vector2 aPosition, string aText, SpriteFont aFont, Color aColor);
        void DrawTextScale(Vector2 aPosition, string aText, SpriteFont aFont, Color aColor);


        /// <summary>
        /// Debug shapes take a Vector4 colour rather than a Color, together with a Matrix.
        /// </summary>
        void RenderDebug(BoundingBox aBox, Matrix aOrientation, Vector4 aRenderColor);
        void RenderDebug(MeshData aMeshData, Matrix aOrientation, Vector4 aRenderColor);
        void RenderDebugData(float aFPS);
        void RenderDebugFull(BoundingBox aBox, Matrix aOrientation, Vector4 aRenderColor);
        /// <summary>
        /// RenderDebugLine takes a position and a direction, while RenderDebugLine2 takes two
        /// positions, so passing an end point here would be read as a direction.
        /// </summary>
        void RenderDebugLine(Vector3 aPosition, Vector3 aDirection, Vector4 aRenderColor);
        void RenderDebugLine2(Vector3 aPosition, Vector3 aPosition2, Vector4 aRenderColor);
    }
}
