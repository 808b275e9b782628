/*
 * Builds a blurred layer from the albedo and normal buffers and blends it into the frame. Process
 * runs PerformCharacterBlur into a half-size HDR buffer. It then blurs that with a horizontal and
 * then a vertical 7x7 Gaussian, which ping-pong between the two buffers. Last, ResolveGodRays
 * combines the source image with the blurred result into the destination.
 */
using Microsoft.Xna.Framework.Graphics;

namespace Nemesis3D
{
    public class CharacterBlurHandler
    {
        RenderTarget2D myBlurBufferTarget;
        RenderTarget2D myBlurBounceBufferTarget;
        EffectTechnique PerformBlur;
        EffectTechnique ResolveGodRays;
        PostProcessRenderer myPostProcess;

        public CharacterBlurHandler(PostProcessRenderer aPostProcess)
        {
            myPostProcess = aPostProcess;
            // Each axis is half the back buffer with integer division, e.g. 1280x720 gives
            // 640x360. Both buffers are registered with Common.Root.
            myBlurBufferTarget = new RenderTarget2D(Core.Instance.myDevice, Core.Instance.myDevice.PresentationParameters.BackBufferWidth / 2, Core.Instance.myDevice.PresentationParameters.BackBufferHeight / 2, false, SurfaceFormat.HdrBlendable, DepthFormat.None);
            Common.Root.Instance.AddRendertarget(myBlurBufferTarget);
            myBlurBounceBufferTarget = new RenderTarget2D(Core.Instance.myDevice, Core.Instance.myDevice.PresentationParameters.BackBufferWidth / 2, Core.Instance.myDevice.PresentationParameters.BackBufferHeight / 2, false, SurfaceFormat.HdrBlendable, DepthFormat.None);
            Common.Root.Instance.AddRendertarget(myBlurBounceBufferTarget);

            PerformBlur = myPostProcess.myFullScreenEffect.Techniques["PerformCharacterBlur"];
            ResolveGodRays = myPostProcess.myFullScreenEffect.Techniques["ResolveGodRays"];
        }

        public void Process(RenderTarget2D aDestRenderTarget, RenderTarget2D aSourceRenderTarget, RenderTarget2D aAlbedoRenderTarget, RenderTarget2D aNormalRenderTarget)
        {
            myPostProcess.ProcessDual(myBlurBufferTarget, aAlbedoRenderTarget, aNormalRenderTarget, PerformBlur, false);
            // Opaque blending makes the blur passes replace the buffer contents instead of mixing
            // with them.
            Core.Instance.myDevice.BlendState = BlendState.Opaque;
            myPostProcess.Process(myBlurBounceBufferTarget, myBlurBufferTarget, "PostProcessBlur7x7HorizontalPointGaussian", false);
            // The vertical pass reads the bounce buffer, so the final blur ends up back in
            // myBlurBufferTarget, which the resolve reads.
            myPostProcess.Process(myBlurBufferTarget, myBlurBounceBufferTarget, "PostProcessBlur7x7VerticalPointGaussian", false);

            myPostProcess.ProcessDual(aDestRenderTarget, aSourceRenderTarget, myBlurBufferTarget, ResolveGodRays, false);
        }
    }
}
