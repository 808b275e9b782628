/*
 * Builds a bloom glow from a rendered frame and writes the source plus the glow into a destination
 * target, using the full-screen effect and draw helper owned by a PostProcessRenderer. The
 * constructor sizes a chain of render targets from the back buffer and looks up effect techniques
 * by name, and RenderTargets can be called again later with a new size to rebuild that chain.
 * PerFormBloom picks one of three paths per call: with bloom off it runs the Render technique from
 * source to destination, the high-quality path downsamples to three small levels, blurs each and
 * combines them with the source, and the other path blurs a single sixteenth-size level. The glow
 * source argument is read only by the high-quality path.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Nemesis3D
{
    public class BloomHandler
    {
        /// <summary>
        /// Supplies the shared full-screen effect, its parameter handles and the Process,
        /// ProcessDual and SimpleProcess calls every bloom step goes through.
        /// </summary>
        PostProcessRenderer myPostProcess;
        /// <summary>
        /// Half and quarter of the given size; the high-quality path steps down through these
        /// before reaching the bloom levels.
        /// </summary>
        RenderTarget2D myHalfResBloomTarget;
        RenderTarget2D myQuaterResBloomTarget;
        /// <summary>
        /// Bloom levels at 1/8, 1/16 and 1/24 of the given size, built in RenderTargets.
        /// </summary>
        RenderTarget2D[] myBloomTargets = new RenderTarget2D[3];
        /// <summary>
        /// Same size as myBloomTargets index for index, so each blur can write its vertical pass
        /// here and its horizontal pass back into the matching bloom target.
        /// </summary>
        RenderTarget2D[] myBloomBounceTargets = new RenderTarget2D[3];
        /// <summary>
        /// Technique handles are fetched once by name in the constructor so the high-quality path
        /// needs no string lookups per frame.
        /// </summary>
        EffectTechnique PostProcessDownSample2x2;
        EffectTechnique RenderBloomHQ;
        EffectTechnique PostProcessGaussianBlur9x9Vertical;
        EffectTechnique PostProcessGaussianBlur9x9Horizontal;
        EffectTechnique PostProcessGaussianBlur11x11Vertical;
        EffectTechnique PostProcessGaussianBlur11x11Horizontal;
        EffectTechnique PostProcessGaussianBlur15x15Vertical;
        EffectTechnique PostProcessGaussianBlur15x15Horizontal;
        EffectTechnique RenderBloomAdd3Levels;
        EffectTechnique RenderBloomAdd3LevelsWithFXXA;

        /// <summary>
        /// Read on every PerFormBloom call; when false the frame is passed straight through and no
        /// bloom target is touched.
        /// </summary>
        public bool myDoBloomFlag = true;
        /// <summary>
        /// Chooses the three-level path over the single-level one; it is read only when
        /// myDoBloomFlag is true.
        /// </summary>
        public bool myHQBloomFlag = true;
        public BloomHandler(PostProcessRenderer aPostProcess)
        {
            myPostProcess = aPostProcess;
            // The targets must exist before the first PerFormBloom, so they are built here at the
            // current back buffer size.
            RenderTargets(new Point(Core.Instance.myDevice.PresentationParameters.BackBufferWidth, Core.Instance.myDevice.PresentationParameters.BackBufferHeight));
            PostProcessDownSample2x2 = myPostProcess.myFullScreenEffect.Techniques["PostProcessDownSample2x2"];
            RenderBloomHQ = myPostProcess.myFullScreenEffect.Techniques["RenderBloomHQ"];
            PostProcessGaussianBlur9x9Vertical = myPostProcess.myFullScreenEffect.Techniques["PostProcessGaussianBlur9x9Vertical"];
            PostProcessGaussianBlur9x9Horizontal = myPostProcess.myFullScreenEffect.Techniques["PostProcessGaussianBlur9x9Horizontal"];
            PostProcessGaussianBlur11x11Vertical = myPostProcess.myFullScreenEffect.Techniques["PostProcessGaussianBlur11x11Vertical"];
            PostProcessGaussianBlur11x11Horizontal = myPostProcess.myFullScreenEffect.Techniques["PostProcessGaussianBlur11x11Horizontal"];
            PostProcessGaussianBlur15x15Vertical = myPostProcess.myFullScreenEffect.Techniques["PostProcessGaussianBlur15x15Vertical"];
            PostProcessGaussianBlur15x15Horizontal = myPostProcess.myFullScreenEffect.Techniques["PostProcessGaussianBlur15x15Horizontal"];
            RenderBloomAdd3Levels = myPostProcess.myFullScreenEffect.Techniques["RenderBloomAdd3Levels"];
            RenderBloomAdd3LevelsWithFXXA = myPostProcess.myFullScreenEffect.Techniques["RenderBloomAdd3LevelsWithFXAA"];
        }
        void BloomInput()
        {
        }
        /// <summary>
        /// Rebuilds every bloom target for a new size. Existing targets are disposed and nulled
        /// first, then new Color targets without depth are created and each is registered with
        /// Common.Root.Instance.AddRendertarget. The half and quarter targets use the plain integer
        /// quotient of the size.
        /// </summary>
        public void RenderTargets(Point aSize)
        {
            //Retarget
            if (myQuaterResBloomTarget != null)
                myQuaterResBloomTarget.Dispose();
            myQuaterResBloomTarget = null;
            if (myHalfResBloomTarget != null)
                myHalfResBloomTarget.Dispose();
            myHalfResBloomTarget = null;
            for (int i = 0; i < 3; i++)
            {
                if (myBloomTargets[i] != null)
                    myBloomTargets[i].Dispose();
                myBloomTargets[i] = null;
                if (myBloomBounceTargets[i] != null)
                    myBloomBounceTargets[i].Dispose();
                myBloomBounceTargets[i] = null;
            }
            myQuaterResBloomTarget = new RenderTarget2D(Core.Instance.myDevice, aSize.X / 4, aSize.Y / 4, false, SurfaceFormat.Color, DepthFormat.None);
            Common.Root.Instance.AddRendertarget(myQuaterResBloomTarget);
            myHalfResBloomTarget = new RenderTarget2D(Core.Instance.myDevice, aSize.X / 2, aSize.Y / 2, false, SurfaceFormat.Color, DepthFormat.None);
            Common.Root.Instance.AddRendertarget(myHalfResBloomTarget);
            for (int i = 0; i < 3; i++)
            {
                // Divisors are 8, 16 and 24 and Math.Max keeps each side at least one pixel:
                // 1280x720 gives 160x90, 80x45 and 53x30, while 20x10 gives 2x1, 1x1 and 1x1.
                myBloomTargets[i] = new RenderTarget2D(Core.Instance.myDevice, Math.Max(aSize.X / (8 * (i + 1)), 1), Math.Max(aSize.Y / (8 * (i + 1)), 1), false, SurfaceFormat.Color, DepthFormat.None);
                Common.Root.Instance.AddRendertarget(myBloomTargets[i]);
                myBloomBounceTargets[i] = new RenderTarget2D(Core.Instance.myDevice, Math.Max(aSize.X / (8 * (i + 1)), 1), Math.Max(aSize.Y / (8 * (i + 1)), 1), false, SurfaceFormat.Color, DepthFormat.None);
                Common.Root.Instance.AddRendertarget(myBloomBounceTargets[i]);
            }
        }
        /// <summary>
        /// Writes the bloomed image of aSourceRenderTarget into aDestRenderTarget. Each step reads
        /// the previous step's output, so the calls below must keep their order.
        /// </summary>
        public void PerFormBloom(RenderTarget2D aDestRenderTarget, RenderTarget2D aSourceRenderTarget, RenderTarget2D aGlowSource)
        {
            BloomInput();
            if (myDoBloomFlag)
            {
                if (myHQBloomFlag)
                {
                    //Down to smaller size
                    myPostProcess.Process(myHalfResBloomTarget, aSourceRenderTarget, PostProcessDownSample2x2, false);
                    myPostProcess.Process(myQuaterResBloomTarget, myHalfResBloomTarget, PostProcessDownSample2x2, true);
                    myPostProcess.Process(myBloomBounceTargets[0], myQuaterResBloomTarget, PostProcessDownSample2x2, true);
                    // RenderBloomHQ combines the eighth-size scene with aGlowSource into level 0,
                    // which seeds all three levels.
                    myPostProcess.ProcessDual(myBloomTargets[0], myBloomBounceTargets[0], aGlowSource, RenderBloomHQ, true);
                    // Level 1 is downsampled from level 0 before level 0 is blurred; moving this
                    // below the blur would feed already blurred data into the smaller levels.
                    myPostProcess.Process(myBloomTargets[1], myBloomTargets[0], PostProcessDownSample2x2, true);
                    // Separable blur: the vertical pass writes the bounce target and the
                    // horizontal pass writes back, leaving the blurred result in
                    // myBloomTargets[0].
                    myPostProcess.SimpleProcess(myBloomBounceTargets[0], myBloomTargets[0], PostProcessGaussianBlur11x11Vertical, true);
                    myPostProcess.SimpleProcess(myBloomTargets[0], myBloomBounceTargets[0], PostProcessGaussianBlur11x11Horizontal, true);
                    // Level 2 likewise comes from level 1 before level 1 is blurred.
                    myPostProcess.Process(myBloomTargets[2], myBloomTargets[1], PostProcessDownSample2x2, true);
                    myPostProcess.SimpleProcess(myBloomBounceTargets[1], myBloomTargets[1], PostProcessGaussianBlur11x11Vertical, true);
                    myPostProcess.SimpleProcess(myBloomTargets[1], myBloomBounceTargets[1], PostProcessGaussianBlur11x11Horizontal, true);
                    // The smallest level gets the wider 15x15 kernel.
                    myPostProcess.Process(myBloomBounceTargets[2], myBloomTargets[2], PostProcessGaussianBlur15x15Vertical, true);
                    myPostProcess.SimpleProcess(myBloomTargets[2], myBloomBounceTargets[2], PostProcessGaussianBlur15x15Horizontal, true);
                    // The composite is set up by hand because it needs four textures: the source
                    // plus the three blurred levels.
                    Core.Instance.myDevice.SetRenderTarget(aDestRenderTarget);
                    myPostProcess.myFullScreenEffect.CurrentTechnique = RenderBloomAdd3Levels;
                    myPostProcess.postProcessingSecondarySource.SetValue(myBloomTargets[0]);
                    myPostProcess.postProcessingTertiarySource.SetValue(myBloomTargets[1]);
                    myPostProcess.postProcessingQuaternarySource.SetValue(myBloomTargets[2]);
                    myPostProcess.postProcessingSourceSize.SetValue(new Vector2(aSourceRenderTarget.Width, aSourceRenderTarget.Height));
                    myPostProcess.postProcessingSource.SetValue(aSourceRenderTarget);
                    // Half a texel in the source's UV units, for example 0.5 / 1280 = 0.000390625
                    // for a 1280-pixel-wide source.
                    myPostProcess.halfPixel.SetValue(new Vector2(0.5f / (float)aSourceRenderTarget.Width, 0.5f / (float)aSourceRenderTarget.Height));
                    // Apply commits the technique and the parameters set above, so every SetValue
                    // has to come before it.
                    myPostProcess.myFullScreenEffect.CurrentTechnique.Passes[0].Apply();
                    myPostProcess.myFullScreenHelper.Render(true);
                    // Returning here keeps the single-level path below from running after the
                    // composite.
                    return;
                }
                // Single-level path: the bloom is built straight from the full-size source into
                // the sixteenth-size level 1, and bounce target 1 is reused for each blur.
                myPostProcess.Process(myBloomTargets[1], aSourceRenderTarget, "RenderBloom", false);
                // Two rounds of vertical then horizontal blur, each round ending back in
                // myBloomTargets[1].
                myPostProcess.Process(myBloomBounceTargets[1], myBloomTargets[1], "PostProcessBlur11x11Vertical", true);
                myPostProcess.Process(myBloomTargets[1], myBloomBounceTargets[1], "PostProcessBlur11x11Horizontal", true);
                myPostProcess.Process(myBloomBounceTargets[1], myBloomTargets[1], "PostProcessGaussianBlur11x11Vertical", true);
                myPostProcess.Process(myBloomTargets[1], myBloomBounceTargets[1], "PostProcessGaussianBlur11x11Horizontal", true);
                Core.Instance.myDevice.SetRenderTarget(aDestRenderTarget);
                // Here the technique and parameters are looked up by name on every call instead of
                // through the cached handles.
                myPostProcess.myFullScreenEffect.CurrentTechnique = myPostProcess.myFullScreenEffect.Techniques["RenderBloomAdd"];
                myPostProcess.myFullScreenEffect.Parameters["bloomTexture"].SetValue(myBloomTargets[1]);
                myPostProcess.myFullScreenEffect.Parameters["PostProcessingSourceSize"].SetValue(new Vector2(aSourceRenderTarget.Width, aSourceRenderTarget.Height));
                myPostProcess.myFullScreenEffect.Parameters["postProcessingSource"].SetValue(aSourceRenderTarget);
                myPostProcess.myFullScreenEffect.Parameters["halfPixel"].SetValue(new Vector2(0.5f / (float)aSourceRenderTarget.Width, 0.5f / (float)aSourceRenderTarget.Height));
                myPostProcess.myFullScreenEffect.CurrentTechnique.Passes[0].Apply();
                myPostProcess.myFullScreenHelper.Render(true);
                return;
            }
            // With bloom disabled the source is drawn into the destination with the Render
            // technique.
            myPostProcess.Process(aDestRenderTarget, aSourceRenderTarget, "Render", false);
        }
    }
}
