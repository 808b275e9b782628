/*
 * Runs one full-screen FXAA pass: it binds aTarget, selects the FXAA technique on the post-process
 * renderer's full-screen effect, and sets texel-size and threshold parameters derived from
 * aSource. It then draws a screen quad that samples aSource. The effect belongs to the
 * PostProcessRenderer given to the constructor, so each call overwrites that effect's current
 * technique and these parameters.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Nemesis3D
{
    public class FXAAHandler
    {
        public FXAAHandler(PostProcessRenderer aPostprocessHandler)
        {
            myPostProcess = aPostprocessHandler;
        }

        private PostProcessRenderer myPostProcess;

        public void PerformFXAA(RenderTarget2D aTarget, RenderTarget2D aSource)
        {
            // aTarget is bound first so that the quad drawn at the end lands in it.
            Core.Instance.myDevice.SetRenderTarget(aTarget);


            myPostProcess.myFullScreenEffect.CurrentTechnique = myPostProcess.myFullScreenEffect.Techniques["FXAA"];


            // Reciprocal of the source size in texels. For a 1280x720 source this is (1/1280,
            // 1/720), about (0.00078, 0.00139). Each named parameter must exist in the effect,
            // since the indexer result is used directly.
            myPostProcess.myFullScreenEffect.Parameters["fxaaQualityRcpFrame"].SetValue(new Vector2(1f / aSource.Width,
                                                                                                          1f / aSource.Height));

            // Half-texel offsets as negative x, negative y, then positive x, positive y, all
            // scaled by the same reciprocals.
            myPostProcess.myFullScreenEffect.Parameters["fxaaConsoleRcpFrameOpt"].SetValue(new Vector4(-0.5f / aSource.Width,
                                                                                                             -0.5f / aSource.Height,
                                                                                                             0.5f / aSource.Width,
                                                                                                             0.5f / aSource.Height));

            // Same layout as the half-texel vector but at two texels.
            myPostProcess.myFullScreenEffect.Parameters["fxaaConsoleRcpFrameOpt2"].SetValue(new Vector4(-2.0f / aSource.Width,
                                                                                                              -2.0f / aSource.Height,
                                                                                                              2.0f / aSource.Width,
                                                                                                              2.0f / aSource.Height));

            // Eight-texel values come first and minus-four-texel values second, so this vector's
            // sign order differs from the two above.
            myPostProcess.myFullScreenEffect.Parameters["fxaaConsole360RcpFrameOpt2"].SetValue(new Vector4(8.0f / aSource.Width,
                                                                                                                8.0f / aSource.Height,
                                                                                                                -4.0f / aSource.Width,
                                                                                                                -4.0f / aSource.Height));
            // Fixed tuning constants that do not depend on the source size.
            myPostProcess.myFullScreenEffect.Parameters["fxaaQualitySubpix"].SetValue(0.75f);
            myPostProcess.myFullScreenEffect.Parameters["fxaaQualityEdgeThreshold"].SetValue(0.166f);
            myPostProcess.myFullScreenEffect.Parameters["fxaaQualityEdgeThresholdMin"].SetValue(0.0833f);

            myPostProcess.myFullScreenEffect.Parameters["fxaaConsoleEdgeSharpness"].SetValue(8.0f);
            myPostProcess.myFullScreenEffect.Parameters["fxaaConsoleEdgeThreshold"].SetValue(0.125f);
            myPostProcess.myFullScreenEffect.Parameters["fxaaConsoleEdgeThresholdMin"].SetValue(0.05f);

            // The half-pixel offset and source texture go through the renderer's cached parameter
            // handles. Every value must be set before Apply, which commits the parameters for the
            // following draw.
            myPostProcess.halfPixel.SetValue(myPostProcess.myFullScreenHelper.halfPixel);
            myPostProcess.postProcessingSource.SetValue(aSource);
            myPostProcess.myFullScreenEffect.CurrentTechnique.Passes[0].Apply();

            myPostProcess.myFullScreenHelper.Render(true);
        }
    }
}
