/*
 * Runs depth-of-field post-processing through a shared PostProcessRenderer and owns the
 * intermediate render targets its passes read and write. RenderTargets builds full-size and
 * quarter-size targets from a given size; the constructor calls it with the back buffer size and
 * then looks up techniques by name in the renderer's full-screen effect. DoDOF binds the depth map
 * and runs the gather chain: a full-size prepass, then two gather passes that end in the
 * destination. The other chains downsample to quarter size, blur by alternating between two
 * quarter-size targets, and blend sharp and blurred images in a final full-screen draw.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Nemesis3D
{
    public class DepthOfFieldHandler
    {
        private PostProcessRenderer myPostProcess;

        private RenderTarget2D myDOFTarget;
        private RenderTarget2D myBounceDOFTarget;
        private RenderTarget2D myDOFDist;
        private RenderTarget2D myGatherDOFTarget;
        private RenderTarget2D myAMDDOFTarget;
        private RenderTarget2D myAMDLOWDOFTarget;
        private RenderTarget2D myAMDLOWBounceDOFTarget;

        EffectTechnique AMDDOFPass;
        EffectTechnique PostProcessDownSample4x4Point;
        EffectTechnique PostProcessBlur5x5VerticalPointGaussian;
        EffectTechnique PostProcessBlur5x5HorizontalPointGaussian;
        EffectTechnique AMDDOF;

        public EffectParameter postProcessingSourceSize;
        public EffectParameter postProcessingSource;
        public EffectParameter halfPixel;
        public EffectParameter pixelSizeHigh;
        public EffectParameter pixelSizeLow;
        public EffectParameter postProcessingSecondarySource;

        public FullScreenEffectHelper myFullScreenHelper;

        public void RenderTargets(Point aSize)
        {

            // Existing targets are disposed before new ones are made, so repeated calls release
            // the previous set, and each field is set to null so none refers to a disposed target.
            if (myDOFTarget != null)
                myDOFTarget.Dispose();
            myDOFTarget = null;

            if (myBounceDOFTarget != null)
                myBounceDOFTarget.Dispose();
            myBounceDOFTarget = null;

            if (myGatherDOFTarget != null)
                myGatherDOFTarget.Dispose();
            myGatherDOFTarget = null;

            if (myAMDDOFTarget != null)
                myAMDDOFTarget.Dispose();
            myAMDDOFTarget = null;

            if (myAMDLOWDOFTarget != null)
                myAMDLOWDOFTarget.Dispose();
            myAMDLOWDOFTarget = null;

            if (myAMDLOWBounceDOFTarget != null)
                myAMDLOWBounceDOFTarget.Dispose();
            myAMDLOWBounceDOFTarget = null;

            if (myDOFDist != null)
                myDOFDist.Dispose();
            myDOFDist = null;

            // A 1x1 target with two float channels per texel.
            myDOFDist = new RenderTarget2D(Core.Instance.myDevice,
           1,
           1,
           false,
           SurfaceFormat.Vector2,
           DepthFormat.None);

            // Quarter-size targets use integer division, so 1280x720 gives 320x180, and a width of
            // 1283 also gives 320.
            myDOFTarget = new RenderTarget2D(Core.Instance.myDevice,
           aSize.X / 4,
           aSize.Y / 4,
           false,
           SurfaceFormat.Color,
           DepthFormat.None);

            Common.Root.Instance.AddRendertarget(myDOFTarget);

            myBounceDOFTarget = new RenderTarget2D(Core.Instance.myDevice,
           aSize.X / 4,
           aSize.Y / 4,
           false,
           SurfaceFormat.Color,
           DepthFormat.None);

            Common.Root.Instance.AddRendertarget(myBounceDOFTarget);

            // The gather and AMD targets are full size, matching the source image their passes
            // read.
            myGatherDOFTarget = new RenderTarget2D(Core.Instance.myDevice,
           aSize.X,
           aSize.Y,
           false,
           SurfaceFormat.Color,
           DepthFormat.None);

            Common.Root.Instance.AddRendertarget(myGatherDOFTarget);

            myAMDDOFTarget = new RenderTarget2D(Core.Instance.myDevice,
           aSize.X,
           aSize.Y,
           false,
           SurfaceFormat.Color,
           DepthFormat.None);

            Common.Root.Instance.AddRendertarget(myAMDDOFTarget);

            myAMDLOWDOFTarget = new RenderTarget2D(Core.Instance.myDevice,
           aSize.X / 4,
           aSize.Y / 4,
           false,
           SurfaceFormat.Color,
           DepthFormat.None);

            Common.Root.Instance.AddRendertarget(myAMDLOWDOFTarget);

            myAMDLOWBounceDOFTarget = new RenderTarget2D(Core.Instance.myDevice,
           aSize.X / 4,
           aSize.Y / 4,
           false,
           SurfaceFormat.Color,
           DepthFormat.None);

            Common.Root.Instance.AddRendertarget(myAMDLOWBounceDOFTarget);
        }

        public DepthOfFieldHandler(PostProcessRenderer aPostProcess)
        {
            myPostProcess = aPostProcess;

            RenderTargets(new Point(Core.Instance.myDevice.PresentationParameters.BackBufferWidth,
                Core.Instance.myDevice.PresentationParameters.BackBufferHeight));

            // These techniques are fetched once so DoAMDDOF can switch to them without string
            // lookups on each call; the other chains still pass technique names to Process.
            AMDDOFPass = myPostProcess.myFullScreenEffect.Techniques["AMDDOFPass"];
            PostProcessDownSample4x4Point = myPostProcess.myFullScreenEffect.Techniques["PostProcessDownSample4x4Point"];
            PostProcessBlur5x5VerticalPointGaussian = myPostProcess.myFullScreenEffect.Techniques["PostProcessBlur5x5VerticalPointGaussian"];
            PostProcessBlur5x5HorizontalPointGaussian = myPostProcess.myFullScreenEffect.Techniques["PostProcessBlur5x5HorizontalPointGaussian"];
            AMDDOF = myPostProcess.myFullScreenEffect.Techniques["AMDDOF"];
        }

        private void GatherDOF(RenderTarget2D aDestRenderTarget, RenderTarget2D aSourceRenderTarget)
        {
            // Each pass reads the output of the one before: the source goes to myAMDDOFTarget,
            // then to myGatherDOFTarget, then to aDestRenderTarget, so the three targets must stay
            // distinct.
            myPostProcess.Process(myAMDDOFTarget, aSourceRenderTarget, "AMDDOFPass", false);

            Core.Instance.myDevice.SetRenderTarget(aDestRenderTarget);
            myPostProcess.Process(myGatherDOFTarget, myAMDDOFTarget, "DOFGather", true);
            myPostProcess.Process(aDestRenderTarget, myGatherDOFTarget, "DOFGather2", true);
        }
        private void DoAMDDOF(RenderTarget2D aDestRenderTarget, RenderTarget2D aSourceRenderTarget)
        {
            // The same full-size prepass as GatherDOF, followed by a 4x4 point downsample into a
            // quarter-size target.
            myPostProcess.Process(myAMDDOFTarget, aSourceRenderTarget, AMDDOFPass, false);

            myPostProcess.SimpleProcess(myAMDLOWDOFTarget, myAMDDOFTarget, PostProcessDownSample4x4Point, true);
            // The separable 5x5 blur ping-pongs, vertical into the bounce target and horizontal
            // back, so no pass reads the texture it writes and the blurred result ends in
            // myAMDLOWDOFTarget.
            myPostProcess.Process(myAMDLOWBounceDOFTarget, myAMDLOWDOFTarget, PostProcessBlur5x5VerticalPointGaussian, true);
            myPostProcess.SimpleProcess(myAMDLOWDOFTarget, myAMDLOWBounceDOFTarget, PostProcessBlur5x5HorizontalPointGaussian, true);

            Core.Instance.myDevice.SetRenderTarget(aDestRenderTarget);
            myPostProcess.myFullScreenEffect.CurrentTechnique = AMDDOF;
            // Pixel sizes are the reciprocals of the target sizes: a 1280-wide source gives 1/1280
            // for the high-resolution step and its 320-wide quarter target gives 1/320; halfPixel
            // is half the high-resolution step.
            myPostProcess.pixelSizeHigh.SetValue(new Vector2(1f / ((Texture2D)aSourceRenderTarget).Width, 1f / ((Texture2D)aSourceRenderTarget).Height));
            myPostProcess.pixelSizeLow.SetValue(new Vector2(1f / ((Texture2D)myAMDLOWDOFTarget).Width, 1f / ((Texture2D)myAMDLOWDOFTarget).Height));
            myPostProcess.postProcessingSourceSize.SetValue(new Vector2(((Texture2D)aSourceRenderTarget).Width, ((Texture2D)aSourceRenderTarget).Height));
            // The final pass reads three textures: the full-size prepass output, the blurred
            // quarter-size copy and the original source.
            myPostProcess.postProcessingSource.SetValue((Texture)myAMDDOFTarget);
            myPostProcess.postProcessingSecondarySource.SetValue((Texture)myAMDLOWDOFTarget);
            myPostProcess.postProcessingTertiarySource.SetValue((Texture)aSourceRenderTarget);
            myPostProcess.halfPixel.SetValue(new Vector2(0.5f / ((Texture2D)aSourceRenderTarget).Width, 0.5f / ((Texture2D)aSourceRenderTarget).Height));

            // All parameters are set before Apply so the pass picks them up, then a full-screen
            // quad is drawn into aDestRenderTarget.
            myPostProcess.myFullScreenEffect.CurrentTechnique.Passes[0].Apply();
            myPostProcess.myFullScreenHelper.Render(true);
            
        }

        private void DoSimpleDOF(RenderTarget2D aDestRenderTarget, RenderTarget2D aSourceRenderTarget)
        {
            // Downsamples the source to quarter size; then five rounds of 9x9 vertical and
            // horizontal blur alternate between the two quarter-size targets, and each round ends
            // in myDOFTarget, which the final pass reads.
            myPostProcess.Process(myDOFTarget, aSourceRenderTarget, "PostProcessDownSample4x4Point", false);

            myPostProcess.Process(myBounceDOFTarget, myDOFTarget, "PostProcessBlur9x9VerticalPointGaussian", true);
            myPostProcess.Process(myDOFTarget, myBounceDOFTarget, "PostProcessBlur9x9HorizontalPointGaussian", true);

            myPostProcess.Process(myBounceDOFTarget, myDOFTarget, "PostProcessBlur9x9VerticalPointGaussian", true);
            myPostProcess.Process(myDOFTarget, myBounceDOFTarget, "PostProcessBlur9x9HorizontalPointGaussian", true);

            myPostProcess.Process(myBounceDOFTarget, myDOFTarget, "PostProcessBlur9x9VerticalPointGaussian", true);
            myPostProcess.Process(myDOFTarget, myBounceDOFTarget, "PostProcessBlur9x9HorizontalPointGaussian", true);

            myPostProcess.Process(myBounceDOFTarget, myDOFTarget, "PostProcessBlur9x9VerticalPointGaussian", true);
            myPostProcess.Process(myDOFTarget, myBounceDOFTarget, "PostProcessBlur9x9HorizontalPointGaussian", true);

            myPostProcess.Process(myBounceDOFTarget, myDOFTarget, "PostProcessBlur9x9VerticalPointGaussian", true);
            myPostProcess.Process(myDOFTarget, myBounceDOFTarget, "PostProcessBlur9x9HorizontalPointGaussian", true);

            Core.Instance.myDevice.SetRenderTarget(aDestRenderTarget);
            // The technique and parameters are looked up by string on each call; the DOF technique
            // blends the full-size source with the blurred quarter-size myDOFTarget.
            myPostProcess.myFullScreenEffect.CurrentTechnique = myPostProcess.myFullScreenEffect.Techniques["DOF"];

            myPostProcess.myFullScreenEffect.Parameters["PostProcessingSourceSize"].SetValue(new Vector2(((Texture2D)aSourceRenderTarget).Width, ((Texture2D)aSourceRenderTarget).Height));
            myPostProcess.myFullScreenEffect.Parameters["postProcessingSource"].SetValue((Texture)aSourceRenderTarget);
            myPostProcess.myFullScreenEffect.Parameters["postProcessingSecondarySource"].SetValue((Texture)myDOFTarget);
            // halfPixel is half a source texel, for example 0.5/1280 for a 1280-wide source.
            myPostProcess.myFullScreenEffect.Parameters["halfPixel"].SetValue(new Vector2(0.5f / ((Texture2D)aSourceRenderTarget).Width, 0.5f / ((Texture2D)aSourceRenderTarget).Height));

            myPostProcess.myFullScreenEffect.CurrentTechnique.Passes[0].Apply();
            myPostProcess.myFullScreenHelper.Render(true);
        }

        public void DoDOF(RenderTarget2D aDestRenderTarget, RenderTarget2D aSourceRenderTarget, RenderTarget2D aDepthRenderTarget)
        {
            // The depth map is bound before the passes so it is already set when the gather
            // techniques are applied; only the gather chain runs here.
            myPostProcess.myFullScreenEffect.Parameters["depthTextureMap"].SetValue((Texture)aDepthRenderTarget);
            GatherDOF(aDestRenderTarget, aSourceRenderTarget);
        }
    }
}
