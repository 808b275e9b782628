/*
 * Runs full-screen shader passes from one effect loaded at construction. Each call selects a
 * technique by name or by object and sets the destination render target when one is given. It
 * fills in the source texture and related sizes, applies the technique's first pass and draws
 * through FullScreenEffectHelper. Parameter handles are looked up once and kept in public fields.
 * Values set on the effect stay there between calls, so callers such as the spawn effects set
 * extra parameters directly before calling Process.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Nemesis3D;

namespace Nemesis3D
{
    public class PostProcessRenderer
    {
        /// <summary>
        /// Shared by every technique; the Techniques[name] lookups below must match technique names
        /// in this shader.
        /// </summary>
        public Effect myFullScreenEffect;
        public FullScreenEffectHelper myFullScreenHelper;

        /// <summary>
        /// Handles are cached once in the constructor to avoid a name lookup per call; the trailing
        /// notes give the value type the shader expects.
        /// </summary>
        public EffectParameter effectTime; //float
        public EffectParameter postProcessingSourceSize; //vector2
        public EffectParameter postProcessingSource;
        public EffectParameter halfPixel;
        public EffectParameter pixelSizeHigh;
        public EffectParameter pixelSizeLow;
        public EffectParameter postProcessingSecondarySource;
        public EffectParameter postProcessingTertiarySource;
        public EffectParameter postProcessingQuaternarySource;


        /// <summary>
        /// Parameters are set before Apply, which commits them to the device, and Apply comes
        /// before the draw. halfPixel is half a texel in texture coordinates, so a 1280 by 720
        /// source gives about (0.00039, 0.00069).
        /// </summary>
        public void Process(RenderTarget2D aDestination, RenderTarget2D aSource, string aTechnique, bool aSetupFlag = false)
        {
            Core.Instance.myDevice.SetRenderTarget(aDestination);

            myFullScreenEffect.CurrentTechnique = myFullScreenEffect.Techniques[aTechnique];

            postProcessingSourceSize.SetValue(new Vector2(aSource.Width, aSource.Height));
            postProcessingSource.SetValue(aSource);

            halfPixel.SetValue(new Vector2(0.5f / aSource.Width, 0.5f / aSource.Height));

            myFullScreenEffect.CurrentTechnique.Passes[0].Apply();

            myFullScreenHelper.Render(aSetupFlag);
        }
        /// <summary>
        /// Sets no render target, so the draw lands in whatever target the caller bound last.
        /// </summary>
        public void Process(RenderTarget2D aSource, string aTechnique, bool aSetupFlag)
        {
            myFullScreenEffect.CurrentTechnique = myFullScreenEffect.Techniques[aTechnique];

            postProcessingSourceSize.SetValue(new Vector2(aSource.Width, aSource.Height));
            postProcessingSource.SetValue(aSource);

            halfPixel.SetValue(new Vector2(0.5f / aSource.Width, 0.5f / aSource.Height));

            myFullScreenEffect.CurrentTechnique.Passes[0].Apply();

            myFullScreenHelper.Render(aSetupFlag);
        }
        /// <summary>
        /// The second texture goes into the secondary slot, while the size and halfPixel still
        /// describe only the primary source.
        /// </summary>
        public void ProcessDual(RenderTarget2D aDestination, RenderTarget2D aSource, Texture aSecondSource, string aTechnique, bool aSetupFlag)
        {
            Core.Instance.myDevice.SetRenderTarget(aDestination);

            myFullScreenEffect.CurrentTechnique = myFullScreenEffect.Techniques[aTechnique];

            postProcessingSourceSize.SetValue(new Vector2(aSource.Width, aSource.Height));
            postProcessingSource.SetValue(aSource);

            postProcessingSecondarySource.SetValue(aSecondSource);
            halfPixel.SetValue(new Vector2(0.5f / aSource.Width, 0.5f / aSource.Height));

            myFullScreenEffect.CurrentTechnique.Passes[0].Apply();

            myFullScreenHelper.Render(aSetupFlag);
        }
        /// <summary>
        /// Same as the named ProcessDual but takes the technique object, skipping the name lookup.
        /// </summary>
        public void ProcessDual(RenderTarget2D aDestination, RenderTarget2D aSource, Texture aSecondSource, EffectTechnique aTechnique, bool aSetupFlag)
        {
            Core.Instance.myDevice.SetRenderTarget(aDestination);

            myFullScreenEffect.CurrentTechnique = aTechnique;

            postProcessingSourceSize.SetValue(new Vector2(aSource.Width, aSource.Height));
            postProcessingSource.SetValue(aSource);

            postProcessingSecondarySource.SetValue(aSecondSource);
            halfPixel.SetValue(new Vector2(0.5f / aSource.Width, 0.5f / aSource.Height));

            myFullScreenEffect.CurrentTechnique.Passes[0].Apply();

            myFullScreenHelper.Render(aSetupFlag);
        }
        /// <summary>
        /// Sets no textures or sizes, so the pass reads whatever values earlier calls or the caller
        /// left on the effect.
        /// </summary>
        public void Process(string aTechnique, bool aSetupFlag)
        {
            myFullScreenEffect.CurrentTechnique = myFullScreenEffect.Techniques[aTechnique];

            myFullScreenEffect.CurrentTechnique.Passes[0].Apply();

            myFullScreenHelper.Render(aSetupFlag);
        }
        /// <summary>
        /// Same as the named overload above, but takes the technique object directly.
        /// </summary>
        public void Process(RenderTarget2D aDestination, RenderTarget2D aSource, EffectTechnique aTechnique, bool aSetupFlag = false)
        {
            Core.Instance.myDevice.SetRenderTarget(aDestination);

            myFullScreenEffect.CurrentTechnique = aTechnique;

            postProcessingSourceSize.SetValue(new Vector2(aSource.Width, aSource.Height));
            postProcessingSource.SetValue(aSource);

            halfPixel.SetValue(new Vector2(0.5f / aSource.Width, 0.5f / aSource.Height));

            myFullScreenEffect.CurrentTechnique.Passes[0].Apply();

            myFullScreenHelper.Render(aSetupFlag);
        }
        /// <summary>
        /// Sets only the source texture, so PostProcessingSourceSize and halfPixel keep values from
        /// an earlier call.
        /// </summary>
        public void SimpleProcess(RenderTarget2D aDestination, RenderTarget2D aSource, EffectTechnique aTechnique, bool aSetupFlag)
        {
            Core.Instance.myDevice.SetRenderTarget(aDestination);

            myFullScreenEffect.CurrentTechnique = aTechnique;

            postProcessingSource.SetValue(aSource);


            myFullScreenEffect.CurrentTechnique.Passes[0].Apply();

            myFullScreenHelper.Render(aSetupFlag);
        }
        public void SimpleProcess(RenderTarget2D aDestination, RenderTarget2D aSource, string aTechnique, bool aSetupFlag)
        {
            Core.Instance.myDevice.SetRenderTarget(aDestination);

            myFullScreenEffect.CurrentTechnique = myFullScreenEffect.Techniques[aTechnique];

            postProcessingSource.SetValue(aSource);

            myFullScreenEffect.CurrentTechnique.Passes[0].Apply();

            myFullScreenHelper.Render(aSetupFlag);
        }

        /// <summary>
        /// Needs Core.Instance's content manager and device to be ready, and the parameter names
        /// below must match those declared in the loaded shader.
        /// </summary>
        public PostProcessRenderer()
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

            effectTime = myFullScreenEffect.Parameters["effectTime"];
        }
    }
}
