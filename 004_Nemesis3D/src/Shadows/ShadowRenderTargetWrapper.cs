/*
 * Creates a square shadow-map render target sized from a world length and the current graphics
 * level, and registers it with Common.Root. At High level it also creates and registers a second
 * static target of the same size and format. SetAsActive binds the dynamic target and clears it
 * before shadow casters are drawn into it.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Linq;


namespace Nemesis3D.Shadows
{

    public class ShadowRenderTargetWrapper : IDisposable
    {
        /// <summary>
        /// Both per-level tables are indexed by the graphics level cast to int, so that level must
        /// fall in 0 to 4.
        /// </summary>
        private readonly float[] ShadowTexelToMeterRatios = { 0.075f, 0.055f, 0.045f, 0.03f, 0.015f };
        private readonly int[] myMaxSize = { 512, 512, 1024, 1024, 2048 };
        public RenderTarget2D myShadowRenderTarget;
        public RenderTarget2D myStaticShadowRenderTarget;
        public int myShadowSize = 256;
        /// <summary>
        /// Static and shared by all instances, it records the largest shadow size created so far.
        /// </summary>
        private static int maxSize;

        public void Dispose()
        {
            myShadowRenderTarget.Dispose();
            myShadowRenderTarget = null;
            // The static target is disposed only at High level, matching the condition under which
            // the constructor creates it.
            if (Core.Instance.myGraphicsLevel == Core.GraphicsLevel.High)
            {
                myStaticShadowRenderTarget.Dispose();
                myStaticShadowRenderTarget = null;
            }
        }

        public ShadowRenderTargetWrapper(bool aUse16BitFlag, float aLength)
        {
            int size = (int)(aLength/ShadowTexelToMeterRatios[(int)Core.Instance.myGraphicsLevel]);
            // Adding 0.9 before truncating the exponent rounds the size up to a power of two,
            // unless it is within 0.1 of an exponent above one. For example, length 30 at ratio
            // 0.075 gives 400, log2 is about 8.64, plus 0.9 is 9.54, so the size is 512. A size of
            // 270 gives 8.98, which truncates to 8, so the size is 256.
            double exp = Math.Log(size, 2) + 0.9F;
            int newsize = (int)Math.Pow(2, (int)exp);
            myShadowSize = newsize;

            // After rounding, the size is capped by the per-level maximum, so at level 0 a
            // computed 1024 becomes 512.
            if (myShadowSize > myMaxSize[(int)Core.Instance.myGraphicsLevel]) myShadowSize = myMaxSize[(int)Core.Instance.myGraphicsLevel];
            if (myShadowSize > maxSize) maxSize = myShadowSize;

            if (aUse16BitFlag)
            {
                myShadowRenderTarget = new RenderTarget2D(Core.Instance.myDevice, myShadowSize, myShadowSize, false, SurfaceFormat.HalfSingle, DepthFormat.Depth16);

                if (Core.Instance.myGraphicsLevel == Core.GraphicsLevel.High)
                {
                    myStaticShadowRenderTarget = new RenderTarget2D(Core.Instance.myDevice, myShadowSize, myShadowSize, false, SurfaceFormat.HalfSingle, DepthFormat.Depth16);
                    // The second argument to ShadowAddRendertarget depends on the format: 4 for
                    // HalfSingle targets and 6 for Single targets.
                    Common.Root.Instance.ShadowAddRendertarget(myStaticShadowRenderTarget, 4);
                }

                Common.Root.Instance.ShadowAddRendertarget(myShadowRenderTarget, 4);
            }
            else
            {
                myShadowRenderTarget = new RenderTarget2D(Core.Instance.myDevice, myShadowSize, myShadowSize, false, SurfaceFormat.Single, DepthFormat.Depth16);

                if (Core.Instance.myGraphicsLevel == Core.GraphicsLevel.High)
                {
                    myStaticShadowRenderTarget = new RenderTarget2D(Core.Instance.myDevice, myShadowSize, myShadowSize, false, SurfaceFormat.Single, DepthFormat.Depth16);
                    Common.Root.Instance.ShadowAddRendertarget(myStaticShadowRenderTarget, 6);
                }

                Common.Root.Instance.ShadowAddRendertarget(myShadowRenderTarget, 6);
            }
        }

        public virtual void SetAsActive()
        {
            Core.Instance.myDevice.SetRenderTarget(myShadowRenderTarget);
            var viewport = new Viewport();
            viewport.MinDepth = 0;
            viewport.MaxDepth = 1;
            viewport.Width = myShadowSize;
            viewport.Height = myShadowSize;
            viewport.X = 0;
            viewport.Y = 0;
            Core.Instance.myDevice.Viewport = viewport;
            // Clears colour to white and depth to 1, so texels that no caster covers hold the
            // maximum value.
            Core.Instance.myDevice.Clear(ClearOptions.Target | ClearOptions.DepthBuffer, Color.White, 1, 0);
        }
    }
}
