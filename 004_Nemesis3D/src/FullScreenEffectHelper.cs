/*
 * Builds one quad that spans clip space from -1 to 1 at depth 0.1 and draws it as a two-triangle
 * strip, which is the usual way to run a pixel shader over the whole screen. Each vertex carries a
 * texture coordinate with (0,0) at the top-left, plus a corner number from 0 to 3 in the third
 * component. halfPixel holds half a back-buffer pixel in texture units. It is computed once, from
 * the back buffer size at construction.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Nemesis3D
{
    public class FullScreenEffectHelper
    {
        private VertexBuffer myVertexBuffer;
        private GraphicsDevice myDevice;

        /// <summary>
        /// Half a pixel in UV units. For example, a 1280x720 back buffer gives (0.5/1280, 0.5/720),
        /// about (0.00039, 0.00069).
        /// </summary>
        public Vector2 halfPixel;

        public FullScreenEffectHelper(GraphicsDevice aDevice)
        {
            myDevice = aDevice;
            halfPixel.X = 0.5f / myDevice.PresentationParameters.BackBufferWidth;
            halfPixel.Y = 0.5f / myDevice.PresentationParameters.BackBufferHeight;

            // The strip order (1,1), (1,-1), (-1,1), (-1,-1) yields triangles 0-1-2 and 1-2-3.
            // Corner numbers run 0 at top-left, 1 at top-right, 2 at bottom-right and 3 at
            // bottom-left.
            VertexPositionTextureIndex[] points = new VertexPositionTextureIndex[4];
            points[0].myPosition = new Vector3(1.0f, 1.0f, 0.1f);
            points[0].myTexCoordAndCornerIndex = new Vector3(1.0f, 0.0f, 1.0f);
            points[1].myPosition = new Vector3(1.0f, -1.0f, 0.1f);
            points[1].myTexCoordAndCornerIndex = new Vector3(1.0f, 1.0f, 2.0f);
            points[2].myPosition = new Vector3(-1.0f, 1.0f, 0.1f);
            points[2].myTexCoordAndCornerIndex = new Vector3(0.0f, 0.0f, 0.0f);
            points[3].myPosition = new Vector3(-1.0f, -1.0f, 0.1f);
            points[3].myTexCoordAndCornerIndex = new Vector3(0.0f, 1.0f, 3.0f);
            myVertexBuffer = new VertexBuffer(aDevice, new VertexDeclaration(VertexPositionTextureIndex.VertexElements), points.Length, BufferUsage.WriteOnly);
            myVertexBuffer.SetData(points);
        }

        /// <summary>
        /// A true aSetupFlag skips binding, so the draw uses whatever vertex buffer the caller
        /// already bound. Two triangles are drawn from vertex 0.
        /// </summary>
        public void Render(bool aSetupFlag)
        {
            if (!aSetupFlag)
            {
                myDevice.SetVertexBuffer(myVertexBuffer);
            }
            myDevice.DrawPrimitives(PrimitiveType.TriangleStrip, 0, 2);
        }
    }
}
