/*
 * Produces sun light shafts as a reduced-resolution screen-space post process. During a frame,
 * AddSkyTarget calls choose the nearest sky transform in front of the camera. Process or
 * ProcessPost then turns the sun direction into a screen position, seeds a god-ray buffer from the
 * scene colour and normal targets, filters it by ping-ponging between two private targets, and
 * composites the result onto the destination. Both methods reset the sky choice, so it lasts one
 * frame.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Nemesis3D
{
    public class GodRaysHandler
    {
        RenderTarget2D myGodRayBufferTarget;
        RenderTarget2D myFinishedGodRayBufferTarget;
        EffectTechnique InitGodRays;
        EffectTechnique PerformGodRays;
        EffectTechnique ResolveGodRays;
        PostProcessRenderer myPostProcess;
        Matrix mySkyTransform = Matrix.Identity;
        Vector3 mySunPos = new Vector3(0, -0.164765f, 1);
        /// <summary>
        /// Sentinel depth meaning no sky target has been chosen this frame.
        /// </summary>
        float mySkyDistance = 1e24f;

        /// <summary>
        /// Sizes the buffers from the back buffer and looks up the techniques once; Ultra gets the
        /// ULTRA variant, Medium up to below Ultra the standard one, and lower levels the LOW one.
        /// </summary>
        public GodRaysHandler(PostProcessRenderer aPostProcess)
        {
            myPostProcess = aPostProcess;

            RenderTargets(new Point(Core.Instance.myDevice.PresentationParameters.BackBufferWidth, Core.Instance.myDevice.PresentationParameters.BackBufferHeight));

            InitGodRays = myPostProcess.myFullScreenEffect.Techniques["CreateGodRayBuffer"];
            if (Core.Instance.myGraphicsLevel == Core.GraphicsLevel.Ultra)
            {
                PerformGodRays = myPostProcess.myFullScreenEffect.Techniques["PerformGodRaysULTRA"];
            }
            else if(Core.Instance.myGraphicsLevel >= Core.GraphicsLevel.Medium)
            {
                PerformGodRays = myPostProcess.myFullScreenEffect.Techniques["PerformGodRays"];
            }
            else
            {
                PerformGodRays = myPostProcess.myFullScreenEffect.Techniques["PerformGodRaysLOW"];
            }
            ResolveGodRays = myPostProcess.myFullScreenEffect.Techniques["ResolveGodRays"];
        }

        /// <summary>
        /// Keeps the candidate with the smallest positive view depth; negating view-space Z rejects
        /// targets at or behind the camera. Example: targets at Z = -30 then Z = -10 leave
        /// mySkyDistance at 10 with the second transform chosen.
        /// </summary>
        public void AddSkyTarget(Matrix aView, Matrix aSkyTarget)
        {
            var skyTargetInViewSpace = Vector3.Transform(aSkyTarget.Translation, aView);
            if (0f < -skyTargetInViewSpace.Z && -skyTargetInViewSpace.Z < mySkyDistance)
            {
                mySkyDistance = -skyTargetInViewSpace.Z;
                mySkyTransform = aSkyTarget;
            }
        }

        /// <summary>
        /// Disposes the old pair, then divides each dimension by 2 at High or above, 4 from Low,
        /// and 6 below that, using integer division: 1920x1080 becomes 960x540 or 320x180.
        /// </summary>
        public void RenderTargets(Point aSize)
        {
            if (myGodRayBufferTarget != null)
            {
                myGodRayBufferTarget.Dispose();
            }
            myGodRayBufferTarget = null;

            if (myFinishedGodRayBufferTarget != null)
            {
                myFinishedGodRayBufferTarget.Dispose();
            }
            myFinishedGodRayBufferTarget = null;

            if (Core.Instance.myGraphicsLevel >= Core.GraphicsLevel.High)
            {
                myGodRayBufferTarget = new RenderTarget2D(Core.Instance.myDevice, aSize.X / 2, aSize.Y / 2, false, SurfaceFormat.Rgba1010102, DepthFormat.None);
                myFinishedGodRayBufferTarget = new RenderTarget2D(Core.Instance.myDevice, aSize.X / 2, aSize.Y / 2, false, SurfaceFormat.Rgba1010102, DepthFormat.None);
            }
            else if (Core.Instance.myGraphicsLevel >= Core.GraphicsLevel.Low)
            {
                myGodRayBufferTarget = new RenderTarget2D(Core.Instance.myDevice, aSize.X / 4, aSize.Y / 4, false, SurfaceFormat.Rgba1010102, DepthFormat.None);
                myFinishedGodRayBufferTarget = new RenderTarget2D(Core.Instance.myDevice, aSize.X / 4, aSize.Y / 4, false, SurfaceFormat.Rgba1010102, DepthFormat.None);
            }
            else
            {
                myGodRayBufferTarget = new RenderTarget2D(Core.Instance.myDevice, aSize.X / 6, aSize.Y / 6, false, SurfaceFormat.Rgba1010102, DepthFormat.None);
                myFinishedGodRayBufferTarget = new RenderTarget2D(Core.Instance.myDevice, aSize.X / 6, aSize.Y / 6, false, SurfaceFormat.Rgba1010102, DepthFormat.None);
            }

            Common.Root.Instance.AddRendertarget(myGodRayBufferTarget);
            Common.Root.Instance.AddRendertarget(myFinishedGodRayBufferTarget);
        }

        /// <summary>
        /// The sun direction is rotated by the chosen sky transform and then by the view;
        /// TransformNormal drops translation, so only direction matters.
        /// </summary>
        public void Process(RenderTarget2D aDestRenderTarget, RenderTarget2D aSourceRenderTarget, RenderTarget2D aNormalRenderTarget, Matrix aView, Matrix aProjection)
        {
            var sunpos = Vector3.TransformNormal(mySunPos, mySkyTransform);
            var skyPosInViewSpace = Vector3.TransformNormal(sunpos, aView);

            myPostProcess.ProcessDual(myGodRayBufferTarget, aSourceRenderTarget, aNormalRenderTarget, InitGodRays, false);

            // GodRayAngle eases the clamped view-space Z of the sun direction with 1 - (1 - z)^3:
            // z = 0.5 gives 0.875, z at or below 0 gives 0.
            var i = MathHelper.Clamp(Vector3.Normalize(skyPosInViewSpace).Z, 0, 1);
            i = 1f - (1f - i) * (1f - i) * (1f - i);

            // Identity view and world are used because the direction is already in view space; the
            // pixel result is scaled by the god-ray buffer size.
            var finalSunPos = Core.Instance.myDevice.Viewport.Project(skyPosInViewSpace, aProjection, Matrix.Identity, Matrix.Identity);
            myPostProcess.myFullScreenEffect.Parameters["ScreenLightPos"].SetValue(new Vector2(finalSunPos.X / myFinishedGodRayBufferTarget.Width, finalSunPos.Y / myFinishedGodRayBufferTarget.Height));
            myPostProcess.myFullScreenEffect.Parameters["GodRayAngle"].SetValue(i);

            // Each pass reads what the previous one wrote: the Ultra pre-blur goes buffer to
            // finished and back, so PerformGodRays always reads myGodRayBufferTarget.
            if (Core.Instance.myGraphicsLevel >= Core.GraphicsLevel.Ultra)
            {
                myPostProcess.Process(myFinishedGodRayBufferTarget, myGodRayBufferTarget, "PostProcessBlur7x7VerticalPointGaussian", false);
                myPostProcess.Process(myGodRayBufferTarget, myFinishedGodRayBufferTarget, "PostProcessBlur7x7HorizontalPointGaussian", false);
            }

            myPostProcess.Process(myFinishedGodRayBufferTarget, myGodRayBufferTarget, PerformGodRays, false);

            // The separable blur ends in myFinishedGodRayBufferTarget, which the resolve
            // composites with the source; Low and above use 5x5, lower levels 7x7.
            if (Core.Instance.myGraphicsLevel >= Core.GraphicsLevel.Low)
            {
                myPostProcess.Process(myGodRayBufferTarget, myFinishedGodRayBufferTarget, "PostProcessGaussianBlur5x5Horizontal", false);
                myPostProcess.Process(myFinishedGodRayBufferTarget, myGodRayBufferTarget, "PostProcessGaussianBlur5x5Vertical", false);
            }
            else
            {
                myPostProcess.Process(myGodRayBufferTarget, myFinishedGodRayBufferTarget, "PostProcessGaussianBlur7x7Horizontal", false);
                myPostProcess.Process(myFinishedGodRayBufferTarget, myGodRayBufferTarget, "PostProcessGaussianBlur7x7Vertical", false);
            }

            myPostProcess.ProcessDual(aDestRenderTarget, aSourceRenderTarget, myFinishedGodRayBufferTarget, ResolveGodRays, false);

            mySkyTransform = Matrix.Identity;
            mySkyDistance = 1e24f;
        }

        /// <summary>
        /// Lighter variant without PerformGodRays, the final blur or a GodRayAngle update, so that
        /// parameter keeps its last value; after the Ultra pre-blur the data is back in
        /// myGodRayBufferTarget, which the resolve reads.
        /// </summary>
        public void ProcessPost(RenderTarget2D aDestRenderTarget, RenderTarget2D aSourceRenderTarget, RenderTarget2D aNormalRenderTarget, Matrix aView, Matrix aProjection)
        {
            var sunpos = Vector3.TransformNormal(mySunPos, mySkyTransform);
            var skyPosInViewSpace = Vector3.TransformNormal(sunpos, aView);

            myPostProcess.ProcessDual(myGodRayBufferTarget, aSourceRenderTarget, aNormalRenderTarget, InitGodRays, false);

            var finalSunPos = Core.Instance.myDevice.Viewport.Project(skyPosInViewSpace, aProjection, Matrix.Identity, Matrix.Identity);
            myPostProcess.myFullScreenEffect.Parameters["ScreenLightPos"].SetValue(new Vector2(finalSunPos.X / myFinishedGodRayBufferTarget.Width, finalSunPos.Y / myFinishedGodRayBufferTarget.Height));

            if (Core.Instance.myGraphicsLevel >= Core.GraphicsLevel.Ultra)
            {
                myPostProcess.Process(myFinishedGodRayBufferTarget, myGodRayBufferTarget, "PostProcessBlur7x7VerticalPointGaussian", false);
                myPostProcess.Process(myGodRayBufferTarget, myFinishedGodRayBufferTarget, "PostProcessBlur7x7HorizontalPointGaussian", false);
            }

            myPostProcess.ProcessDual(aDestRenderTarget, aSourceRenderTarget, myGodRayBufferTarget, ResolveGodRays, false);

            mySkyTransform = Matrix.Identity;
            mySkyDistance = 1e24f;
        }
    }
}
