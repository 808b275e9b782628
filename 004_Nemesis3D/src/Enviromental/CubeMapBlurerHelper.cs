/*
 * Builds a cross-shaped mesh of five squares from 12 vertices and 10 triangles and uses it for
 * full-screen post-processing passes. The constructor loads the effect, caches its parameters by
 * name and fills the buffers. It then renders the mesh once with the CubeNormal technique into
 * myNormalTarget. Process later binds that target as the tertiary source on every pass, draws the
 * mesh from a source into a destination with a named technique, and leaves the destination bound.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Nemesis3D.Enviromental
{
    internal class CubeMapBlurerHelper
    {
        public Effect myFullScreenEffect;
        public FullScreenEffectHelper myFullScreenHelper;
        public EffectParameter postProcessingSourceSize;
        public EffectParameter postProcessingSource;
        public EffectParameter halfPixel;
        public EffectParameter pixelSizeHigh;
        public EffectParameter pixelSizeLow;
        public EffectParameter myRoughness;
        public EffectParameter postProcessingSecondarySource;
        public EffectParameter postProcessingTertiarySource;
        public EffectParameter postProcessingQuaternarySource;
        VertexBuffer myVertexBuffer;
        IndexBuffer myIndexBuffer;
        GraphicsDevice myDevice;
        public RenderTarget2D myNormalTarget;
        public void Process(RenderTarget2D aDestination, RenderTarget2D aSource, string aTechnique)
        {
            //Draw to the intermediate buffer
            Core.Instance.myDevice.SetRenderTarget(aDestination);
            myFullScreenEffect.CurrentTechnique = myFullScreenEffect.Techniques[aTechnique];

            // The source size and halfPixel are derived from the source each call. For a 256-wide
            // source, halfPixel.x is 0.5/256, about 0.00195.
            postProcessingSourceSize.SetValue(new Vector2(aSource.Width, aSource.Height));
            postProcessingSource.SetValue(aSource);
            halfPixel.SetValue(new Vector2(0.5f / aSource.Width, 0.5f / aSource.Height));
            postProcessingTertiarySource.SetValue(myNormalTarget);
            // Culling is switched off so the mesh draws whatever its winding. Only the rasterizer
            // state is restored; the render target stays set to aDestination for the caller to
            // change.
            RasterizerState tOldState = Core.Instance.myDevice.RasterizerState;
            Core.Instance.myDevice.RasterizerState = RasterizerState.CullNone;
            myFullScreenEffect.CurrentTechnique.Passes[0].Apply();
            Render();
            Core.Instance.myDevice.RasterizerState = tOldState;
        }

        public void Render()
        {
            myDevice.SetVertexBuffer(myVertexBuffer);
            myDevice.Indices = myIndexBuffer;
            // Counts must match the buffers: 12 vertices, and 10 triangles read from the 30
            // indices.
            myDevice.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, 12, 0, 10);
        }
        public CubeMapBlurerHelper(GraphicsDevice aDevice)
        {
            myFullScreenEffect = Core.Instance.myContent.Load<Effect>("Shaders/VertexUV_Shader");
            myFullScreenHelper = new FullScreenEffectHelper(Core.Instance.myDevice);
            halfPixel = myFullScreenEffect.Parameters["halfPixel"];
            postProcessingSourceSize = myFullScreenEffect.Parameters["PostProcessingSourceSize"];
            postProcessingSource = myFullScreenEffect.Parameters["postProcessingSource"];
            pixelSizeHigh = myFullScreenEffect.Parameters["pixelSizeHigh"];
            pixelSizeLow = myFullScreenEffect.Parameters["pixelSizeLow"];
            postProcessingSecondarySource = myFullScreenEffect.Parameters["postProcessingSecondarySource"];
            postProcessingTertiarySource = myFullScreenEffect.Parameters["postProcessingTertiarySource"];
            postProcessingQuaternarySource = myFullScreenEffect.Parameters["postProcessingQuaternarySource"];
            myRoughness = myFullScreenEffect.Parameters["RoughnessValue"];
            // Render draws on this device while the other steps set state on
            // Core.Instance.myDevice, so the two must be the same device for drawing to land in
            // the target that was set.
            myDevice = aDevice;
            // Positions use x and y from -1, -1/3, 1/3 and 1, and UVs map them to 0..1. The four
            // inner vertices have normal z = +1, the eight outer ones z = -1.
            VertexPositionUvNormal[] lVerts = new VertexPositionUvNormal[12];
            lVerts[0].Position = new Vector3(-0.333333f, -1.0f, 0.1f);
            lVerts[0].Normal = new Vector3(-1.0f, -1.0f, -1.0f);
            lVerts[0].TextureCoordinate = new Vector2(0.333333f, 0.0f);

            lVerts[1].Position = new Vector3(0.333333f, -1.0f, 0.1f);
            lVerts[1].Normal = new Vector3(1.0f, -1.0f, -1.0f);
            lVerts[1].TextureCoordinate = new Vector2(0.666667f, 0.0f);

            lVerts[2].Position = new Vector3(-1.0f, -0.333333f, 0.1f);
            lVerts[2].Normal = new Vector3(-1.0f, -1.0f, -1.0f);
            lVerts[2].TextureCoordinate = new Vector2(0.0f, 0.333333f);

            lVerts[3].Position = new Vector3(-0.333333f, -0.333333f, 0.1f);
            lVerts[3].Normal = new Vector3(-1.0f, -1.0f, 1.0f);
            lVerts[3].TextureCoordinate = new Vector2(0.333333f, 0.333333f);

            lVerts[4].Position = new Vector3(0.333333f, -0.333333f, 0.1f);
            lVerts[4].Normal = new Vector3(1.0f, -1.0f, 1.0f);
            lVerts[4].TextureCoordinate = new Vector2(0.666667f, 0.333333f);

            lVerts[5].Position = new Vector3(1.0f, -0.333333f, 0.1f);
            lVerts[5].Normal = new Vector3(1.0f, -1.0f, -1.0f);
            lVerts[5].TextureCoordinate = new Vector2(1.0f, 0.333333f);

            lVerts[6].Position = new Vector3(-1.0f, 0.333333f, 0.1f);
            lVerts[6].Normal = new Vector3(-1.0f, 1.0f, -1.0f);
            lVerts[6].TextureCoordinate = new Vector2(0.0f, 0.666667f);

            lVerts[7].Position = new Vector3(-0.333333f, 0.333333f, 0.1f);
            lVerts[7].Normal = new Vector3(-1.0f, 1.0f, 1.0f);
            lVerts[7].TextureCoordinate = new Vector2(0.333333f, 0.666667f);

            lVerts[8].Position = new Vector3(0.333333f, 0.333333f, 0.1f);
            lVerts[8].Normal = new Vector3(1.0f, 1.0f, 1.0f);
            lVerts[8].TextureCoordinate = new Vector2(0.666667f, 0.666667f);

            lVerts[9].Position = new Vector3(1.0f, 0.333333f, 0.1f);
            lVerts[9].Normal = new Vector3(1.0f, 1.0f, -1.0f);
            lVerts[9].TextureCoordinate = new Vector2(1.0f, 0.666667f);

            lVerts[10].Position = new Vector3(-0.333333f, 1.0f, 0.1f);
            lVerts[10].Normal = new Vector3(-1.0f, 1.0f, -1.0f);
            lVerts[10].TextureCoordinate = new Vector2(0.333333f, 1.0f);

            lVerts[11].Position = new Vector3(0.333333f, 1.0f, 0.1f);
            lVerts[11].Normal = new Vector3(1.0f, 1.0f, -1.0f);
            lVerts[11].TextureCoordinate = new Vector2(0.666667f, 1.0f);
            myVertexBuffer = new VertexBuffer(aDevice, new VertexDeclaration(VertexPositionUvNormal.VertexElements), lVerts.Length, BufferUsage.WriteOnly);
            myVertexBuffer.SetData(lVerts);

            // Two triangles per square: bottom, left, centre, right and top of the cross.
            int[] lIndices = new int[30];
            lIndices[0] = 0;	lIndices[1] = 1;	lIndices[2] = 4;
            lIndices[3] = 0;	lIndices[4] = 4;	lIndices[5] = 3;
            lIndices[6] = 2;	lIndices[7] = 3;	lIndices[8] = 7;
            lIndices[9] = 2;	lIndices[10] = 7;	lIndices[11] = 6;
            lIndices[12] = 3;	lIndices[13] = 4;	lIndices[14] = 8;
            lIndices[15] = 3;	lIndices[16] = 8;	lIndices[17] = 7;
            lIndices[18] = 4;	lIndices[19] = 5;	lIndices[20] = 9;
            lIndices[21] = 4;	lIndices[22] = 9;	lIndices[23] = 8;
            lIndices[24] = 7;	lIndices[25] = 8;	lIndices[26] = 11;
            lIndices[27] = 7;	lIndices[28] = 11;	lIndices[29] = 10;
            myIndexBuffer = new IndexBuffer(aDevice, IndexElementSize.ThirtyTwoBits, lIndices.Length, BufferUsage.WriteOnly);
            myIndexBuffer.SetData(lIndices);

            // A half-float format, so the normal pass can store negative components; no depth
            // buffer is needed for a flat pass.
            myNormalTarget = new RenderTarget2D(Core.Instance.myDevice, 768, 768, false, SurfaceFormat.HalfVector4, DepthFormat.None);

            Core.Instance.myDevice.SetRenderTarget(myNormalTarget);

            Core.Instance.myDevice.Clear(Color.Black);

            myFullScreenEffect.CurrentTechnique = myFullScreenEffect.Techniques["CubeNormal"];
            postProcessingSourceSize.SetValue(new Vector2(myNormalTarget.Width,myNormalTarget.Height));
            halfPixel.SetValue(new Vector2(0.5f / myNormalTarget.Width, 0.5f / myNormalTarget.Height));

            RasterizerState tOldState = Core.Instance.myDevice.RasterizerState;
            DepthStencilState tOldDepthState = Core.Instance.myDevice.DepthStencilState;
            // Depth testing is turned off and blending set to opaque so the pass overwrites the
            // target. The blend state is not put back, while rasterizer and depth states are
            // restored and the back buffer rebound.
            Core.Instance.myDevice.DepthStencilState = DepthStencilState.None;
            Core.Instance.myDevice.RasterizerState = RasterizerState.CullNone;
            Core.Instance.myDevice.BlendState = BlendState.Opaque;
            myFullScreenEffect.CurrentTechnique.Passes[0].Apply();
            Render();
            Core.Instance.myDevice.RasterizerState = tOldState;
            Core.Instance.myDevice.DepthStencilState = tOldDepthState;
            Core.Instance.myDevice.SetRenderTarget(null);
        }
    }
}
