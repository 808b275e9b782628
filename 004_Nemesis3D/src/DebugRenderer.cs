/*
 * Draws screen-space debug images and text held in a DebugRenderPackage, and offers separate calls
 * that draw its 3D debug lines and debug models with the engine's device and camera. Each 2D list
 * in the package is indexed by layer 0 to 2. Render walks the layers in ascending order and draws
 * a layer's images before its text, so higher layers, and text within a layer, land on top. After
 * drawing, Render empties every list in the package, including lines and models, so
 * RenderDebugLines and RenderDebugModels only see those items if they run before Render in the
 * same frame.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;

namespace Nemesis3D
{
    public class DebugRenderer
    {
        /// <summary>
        /// One SpriteBatch is reused for every Begin/End pair in DrawImages and DrawTexts; it is
        /// bound to the device Core.Instance held when this object was built.
        /// </summary>
        SpriteBatch spriteBatch;

        /// <summary>
        /// Loaded in the constructor; RenderDebugLines selects its RenderLine technique and sets
        /// its view and projection matrices on every call.
        /// </summary>
        public Effect myLineEffect;

        /// <summary>
        /// Pending debug items read by every draw method and emptied by Clear; while it is null,
        /// Render returns at once.
        /// </summary>
        public DebugRenderPackage myActivePackage;

        /// <summary>
        /// Empties every package list; each per-layer list must have at least three entries,
        /// because layers 0, 1 and 2 are all cleared.
        /// </summary>
        void Clear()
        {
            myActivePackage.myDebugModels.Clear();
            myActivePackage.myDebugLines.Clear();

            for (int i = 0; i < 3; i++)
            {
                myActivePackage.myTextToRender[i].Clear();
                myActivePackage.myAddidativeTextToRender[i].Clear();
                myActivePackage.myImagesToRenderOpaque[i].Clear();
                myActivePackage.myImagesToRenderAlpha[i].Clear();
                myActivePackage.myImagesToRenderAdd[i].Clear();
                myActivePackage.myImagesToRenderAlphaNoPremul[i].Clear();
            }
        }

        /// <summary>
        /// Draws one layer's text in two batches: normal text with alpha blending first, then
        /// additive text, so additive text always lands over normal text of the same layer. Normal
        /// text is scaled uniformly by myScale.X alone, with no rotation and the top-left as
        /// origin, while additive entries use the default scale of 1.
        /// </summary>
        public void DrawTexts(int aLayer)
        {
            //draw Text

            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend);

            for (int i = 0; i < myActivePackage.myTextToRender[aLayer].Count; ++i)
            {
                spriteBatch.DrawString(myActivePackage.myTextToRender[aLayer][i].myFont, myActivePackage.myTextToRender[aLayer][i].myText, myActivePackage.myTextToRender[aLayer][i].myPosition,
                    myActivePackage.myTextToRender[aLayer][i].myColor, 0, Vector2.Zero, myActivePackage.myTextToRender[aLayer][i].myScale.X, SpriteEffects.None, 0);
            }
            spriteBatch.End();

            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.Additive);
            for (int i = 0; i < myActivePackage.myAddidativeTextToRender[aLayer].Count; ++i)
            {
                spriteBatch.DrawString(myActivePackage.myAddidativeTextToRender[aLayer][i].myFont, myActivePackage.myAddidativeTextToRender[aLayer][i].myText, myActivePackage.myAddidativeTextToRender[aLayer][i].myPosition,
                    myActivePackage.myAddidativeTextToRender[aLayer][i].myColor);
            }
            spriteBatch.End();
        }

        /// <summary>
        /// Draws one layer's images in four batches with their own blend states, in the order
        /// opaque, non-premultiplied alpha, alpha blend, additive, so later groups overlay earlier
        /// ones. Each entry maps a source rectangle built from myStart and myUVSize (truncated to
        /// ints) onto a destination at the truncated myPosition. mySize is rounded by adding 0.5
        /// before truncation, so 99.6 by 40.2 becomes 100 by 40. Depth testing is off in every
        /// batch.
        /// </summary>
        public void DrawImages(int aLayer)
        {
            //draw Images
            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.Opaque,
                SamplerState.LinearClamp, DepthStencilState.None, RasterizerState.CullCounterClockwise);

            // Opaque images ignore myRotation and have no origin, so they are drawn unrotated from
            // their top-left corner.
            for (int i = 0; i < myActivePackage.myImagesToRenderOpaque[aLayer].Count; ++i)
            {
                spriteBatch.Draw(myActivePackage.myImagesToRenderOpaque[aLayer][i].myTexture, new Rectangle((int)myActivePackage.myImagesToRenderOpaque[aLayer][i].myPosition.X,
                    (int)myActivePackage.myImagesToRenderOpaque[aLayer][i].myPosition.Y, (int)(myActivePackage.myImagesToRenderOpaque[aLayer][i].mySize.X + 0.5f), (int)(myActivePackage.myImagesToRenderOpaque[aLayer][i].mySize.Y + 0.5f)),
                    new Rectangle((int)myActivePackage.myImagesToRenderOpaque[aLayer][i].myStart.X, (int)myActivePackage.myImagesToRenderOpaque[aLayer][i].myStart.Y, (int)myActivePackage.myImagesToRenderOpaque[aLayer][i].myUVSize.X, (int)myActivePackage.myImagesToRenderOpaque[aLayer][i].myUVSize.Y),
                    myActivePackage.myImagesToRenderOpaque[aLayer][i].myColor);
            }

            spriteBatch.End();

            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied,
                SamplerState.LinearClamp, DepthStencilState.None, RasterizerState.CullCounterClockwise);

            for (int i = 0; i < myActivePackage.myImagesToRenderAlphaNoPremul[aLayer].Count; ++i)
            {
                spriteBatch.Draw(myActivePackage.myImagesToRenderAlphaNoPremul[aLayer][i].myTexture, new Rectangle((int)myActivePackage.myImagesToRenderAlphaNoPremul[aLayer][i].myPosition.X,
                    (int)myActivePackage.myImagesToRenderAlphaNoPremul[aLayer][i].myPosition.Y, (int)(myActivePackage.myImagesToRenderAlphaNoPremul[aLayer][i].mySize.X + 0.5f), (int)(myActivePackage.myImagesToRenderAlphaNoPremul[aLayer][i].mySize.Y + 0.5f)),
                    new Rectangle((int)myActivePackage.myImagesToRenderAlphaNoPremul[aLayer][i].myStart.X, (int)myActivePackage.myImagesToRenderAlphaNoPremul[aLayer][i].myStart.Y, (int)myActivePackage.myImagesToRenderAlphaNoPremul[aLayer][i].myUVSize.X, (int)myActivePackage.myImagesToRenderAlphaNoPremul[aLayer][i].myUVSize.Y),
                    myActivePackage.myImagesToRenderAlphaNoPremul[aLayer][i].myColor, myActivePackage.myImagesToRenderAlphaNoPremul[aLayer][i].myRotation, Vector2.Zero, SpriteEffects.None, 0);

            }
            spriteBatch.End();

            // Only this alpha-blend batch samples with LinearWrap, so a source rectangle larger
            // than the texture repeats the texture instead of clamping to its edge.
            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend,
                SamplerState.LinearWrap, DepthStencilState.None, RasterizerState.CullCounterClockwise);

            for (int i = 0; i < myActivePackage.myImagesToRenderAlpha[aLayer].Count; ++i)
            {
                Vector2 origin = new Vector2();
                // With myHasOrigin set, the sprite pivots on the texture centre, found by integer
                // division: a 257 by 128 texture gives origin (128, 64). Without it, the sprite
                // pivots on its top-left corner.
                if (myActivePackage.myImagesToRenderAlpha[aLayer][i].myHasOrigin == true)
                {
                    origin.X = myActivePackage.myImagesToRenderAlpha[aLayer][i].myTexture.Width / 2;
                    origin.Y = myActivePackage.myImagesToRenderAlpha[aLayer][i].myTexture.Height / 2;
                }
                else
                {
                    origin = Vector2.Zero;
                }
                spriteBatch.Draw(myActivePackage.myImagesToRenderAlpha[aLayer][i].myTexture, new Rectangle((int)myActivePackage.myImagesToRenderAlpha[aLayer][i].myPosition.X,
                    (int)myActivePackage.myImagesToRenderAlpha[aLayer][i].myPosition.Y, (int)(myActivePackage.myImagesToRenderAlpha[aLayer][i].mySize.X + 0.5f), (int)(myActivePackage.myImagesToRenderAlpha[aLayer][i].mySize.Y + 0.5f)),
                    new Rectangle((int)myActivePackage.myImagesToRenderAlpha[aLayer][i].myStart.X, (int)myActivePackage.myImagesToRenderAlpha[aLayer][i].myStart.Y, (int)myActivePackage.myImagesToRenderAlpha[aLayer][i].myUVSize.X, (int)myActivePackage.myImagesToRenderAlpha[aLayer][i].myUVSize.Y),
                    myActivePackage.myImagesToRenderAlpha[aLayer][i].myColor, myActivePackage.myImagesToRenderAlpha[aLayer][i].myRotation, origin, SpriteEffects.None, 0);

            }

            spriteBatch.End();
            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.Additive,
                SamplerState.LinearClamp, DepthStencilState.None, RasterizerState.CullCounterClockwise);

            for (int i = 0; i < myActivePackage.myImagesToRenderAdd[aLayer].Count; ++i)
            {
                // Additive images always pivot on the texture centre, using the same integer
                // halving as the alpha batch.
                Vector2 origin = new Vector2
                {
                    X = myActivePackage.myImagesToRenderAdd[aLayer][i].myTexture.Width / 2,
                    Y = myActivePackage.myImagesToRenderAdd[aLayer][i].myTexture.Height / 2
                };

                spriteBatch.Draw(myActivePackage.myImagesToRenderAdd[aLayer][i].myTexture, new Rectangle((int)myActivePackage.myImagesToRenderAdd[aLayer][i].myPosition.X,
                    (int)myActivePackage.myImagesToRenderAdd[aLayer][i].myPosition.Y, (int)(myActivePackage.myImagesToRenderAdd[aLayer][i].mySize.X + 0.5f), (int)(myActivePackage.myImagesToRenderAdd[aLayer][i].mySize.Y + 0.5f)),
                    new Rectangle((int)myActivePackage.myImagesToRenderAdd[aLayer][i].myStart.X, (int)myActivePackage.myImagesToRenderAdd[aLayer][i].myStart.Y, (int)myActivePackage.myImagesToRenderAdd[aLayer][i].myUVSize.X, (int)myActivePackage.myImagesToRenderAdd[aLayer][i].myUVSize.Y),
                    myActivePackage.myImagesToRenderAdd[aLayer][i].myColor, myActivePackage.myImagesToRenderAdd[aLayer][i].myRotation, origin, SpriteEffects.None, 0);
            }
            spriteBatch.End();
        }

        /// <summary>
        /// Draws every queued line as a world-space line list, using the camera of the renderer's
        /// current render process target. The blend state is set to opaque even when there are no
        /// lines to draw.
        /// </summary>
        public void RenderDebugLines()
        {
            GraphicsDevice aDevice = Core.Instance.myDevice;
            Core.Instance.myDevice.BlendState = BlendState.Opaque;

            //Lines
            if (myActivePackage.myDebugLines.Count > 0)
            {
                VertexPositionColor[] vertexPositionColorLines;

                // Each line takes two vertices of the same colour, in slots 2i and 2i+1: three
                // lines fill six vertices, and DrawUserPrimitives gets a primitive count of 3.
                vertexPositionColorLines = new VertexPositionColor[2 * myActivePackage.myDebugLines.Count];

                for (int i = 0; i < myActivePackage.myDebugLines.Count; ++i)
                {
                    vertexPositionColorLines[i * 2].Color = new Color(myActivePackage.myDebugLines[i].myColor);
                    vertexPositionColorLines[i * 2 + 1].Color = new Color(myActivePackage.myDebugLines[i].myColor);
                    vertexPositionColorLines[i * 2].Position = myActivePackage.myDebugLines[i].myFirstPosition;
                    vertexPositionColorLines[i * 2 + 1].Position = myActivePackage.myDebugLines[i].mySecondPosition;
                }


                // The technique and both camera matrices are set before Apply, because Apply
                // pushes the current parameter values to the device for the draw that follows.
                myLineEffect.CurrentTechnique = myLineEffect.Techniques["RenderLine"];
                myLineEffect.Parameters["ViewTransform"].SetValue(Core.Instance.myRenderer.myRenderProcessTarget.GetCameraData().myToViewSpaceTransform);
                myLineEffect.Parameters["ProjectionTransform"].SetValue(Core.Instance.myRenderer.myRenderProcessTarget.GetCameraData().myToProjectionTransformSpace);
                myLineEffect.CurrentTechnique.Passes[0].Apply();

                aDevice.DrawUserPrimitives(PrimitiveType.LineList, vertexPositionColorLines, 0, myActivePackage.myDebugLines.Count);
            }
        }

        /// <summary>
        /// Draws each queued debug model tinted by its colour, with alpha blending, depth read but
        /// not written, and no culling. The mesh effect also receives aDepthTexture and aFarPlane.
        /// When the loop ends, blend and depth-stencil states are reset to opaque and default.
        /// </summary>
        public void RenderDebugModels(Texture2D aDepthTexture, float aFarPlane)
        {
            GraphicsDevice aDevice = Core.Instance.myDevice;
            Core.Instance.myDevice.BlendState = BlendState.AlphaBlend;
            Core.Instance.myDevice.DepthStencilState = DepthStencilState.DepthRead;
            Core.Instance.myDevice.RasterizerState = RasterizerState.CullNone;

            for (int i = 0; i < myActivePackage.myDebugModels.Count; ++i)
            {
                // Each model's mesh vertex and index buffers are bound once; every surface then
                // draws its own range of them.
                Model_Mesh mesh = myActivePackage.myDebugModels[i].myMesh;
                aDevice.SetVertexBuffer(mesh.myVertexData.myVertexBuffer);
                aDevice.Indices = mesh.myIndexData.myIndexBuffer;

                EffectParameter worldTransform = mesh.myEffect.Parameters["WorldTransform"];

                mesh.myEffect.Parameters["debugColor"].SetValue(myActivePackage.myDebugModels[i].myColor);
                worldTransform.SetValue(myActivePackage.myDebugModels[i].myMatrix);

                EffectParameter depthTextureMap = mesh.myEffect.Parameters["depthTextureMap"];
                mesh.myEffect.Parameters["FarPlane"].SetValue(aFarPlane);
                depthTextureMap.SetValue(aDepthTexture);

                for (int j = 0; j < mesh.mySurfaces.Count; j++)
                {
                    Surface surfaceToRender = mesh.mySurfaces[j];
                    // Each surface's material is activated with Debug before its passes run. The
                    // inner loop applies every pass of the effect's current technique and draws
                    // the surface's index range once per pass.
                    surfaceToRender.myMaterial.Activate(mesh.myEffect, "Debug", false);

                    for (int p = 0; p < mesh.myEffect.CurrentTechnique.Passes.Count; p++)
                    {
                        mesh.myEffect.CurrentTechnique.Passes[p].Apply();
                        aDevice.DrawIndexedPrimitives(surfaceToRender.myPrimitiveType, surfaceToRender.myVertexStart, 0, mesh.myVertexData.myNrOfVertices, surfaceToRender.myIndexStart, surfaceToRender.myNrOfTriangles);
                    }
                }
            }
            Core.Instance.myDevice.BlendState = BlendState.Opaque;
            Core.Instance.myDevice.DepthStencilState = DepthStencilState.Default;
        }

        /// <summary>
        /// Core.Instance's device and content manager must be ready before this runs, because it
        /// creates the SpriteBatch and loads the line shader at once.
        /// </summary>
        public DebugRenderer()
        {
            spriteBatch = new SpriteBatch(Core.Instance.myDevice);
            myLineEffect = Core.Instance.myContent.Load<Effect>("Shaders/Line_PositionColor_Shader");
        }

        /// <summary>
        /// Draws layers 0, 1 and 2 in that order, each as images and then text, and then clears the
        /// package so the next frame's items start from empty lists.
        /// </summary>
        public void Render(Texture2D aDepthTexture, float aFarPlane)
        {
            if (myActivePackage == null) //no data to render
                return;
            for (int i = 0; i < 3; ++i)
            {
                DrawImages(i);
                DrawTexts(i);
            }
            Clear();
        }
    }
}
