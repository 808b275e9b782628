/*
 * Extends the shadow wrapper into a three-target shadow map that holds depth, normals and flux.
 * These are bound together as multiple render targets. It builds on the base sizing logic, then
 * replaces the base depth target with a Depth24Stencil8 one. SetAsActive binds all three at once
 * and clears them to black.
 */
using System;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Nemesis3D.Shadows
{
    public class ShadowRenderTargetWrapperRSM : ShadowRenderTargetWrapper
    {
        public RenderTarget2D myNormalRenderTarget;
        public RenderTarget2D myFluxRenderTarget;
        RenderTargetBinding[] myRenderTargetBinding;
        public ShadowRenderTargetWrapperRSM(float aLength) : base(false, aLength)
        {
          
            // This replaces the Single target the base constructor created and registered, giving
            // it a 24-bit depth buffer with stencil. Only this new target is bound below.
            myShadowRenderTarget = new RenderTarget2D(Core.Instance.myDevice, myShadowSize, myShadowSize, false, SurfaceFormat.Single, DepthFormat.Depth24Stencil8);
            myNormalRenderTarget = new RenderTarget2D(Core.Instance.myDevice, myShadowSize, myShadowSize, false, SurfaceFormat.Color, DepthFormat.None);
            myFluxRenderTarget = new RenderTarget2D(Core.Instance.myDevice, myShadowSize, myShadowSize, false, SurfaceFormat.Color, DepthFormat.None);


            // The binding order sets the shader output slots: depth goes to 0, normal to 1 and
            // flux to 2.
            myRenderTargetBinding = new RenderTargetBinding[3];
            myRenderTargetBinding[0] = new RenderTargetBinding(myShadowRenderTarget);
            myRenderTargetBinding[1] = new RenderTargetBinding(myNormalRenderTarget);
            myRenderTargetBinding[2] = new RenderTargetBinding(myFluxRenderTarget);

            Common.Root.Instance.ShadowAddRendertarget(myShadowRenderTarget, 8);

            Common.Root.Instance.ShadowAddRendertarget(myNormalRenderTarget, 4);
            Common.Root.Instance.ShadowAddRendertarget(myFluxRenderTarget, 4);
        }

        public override void SetAsActive()
        {
            // All three targets are bound together, so one pass writes depth, normal and flux for
            // each texel.
            Core.Instance.myDevice.SetRenderTargets(myRenderTargetBinding);
            var viewport = new Viewport();
            viewport.MinDepth = 0;
            viewport.MaxDepth = 1;
            viewport.Width = myShadowSize;
            viewport.Height = myShadowSize;
            viewport.X = 0;
            viewport.Y = 0;
            Core.Instance.myDevice.Viewport = viewport;
            // Unlike the base class, this clears to black, so unlit normal and flux texels start
            // at zero and the depth target starts at 0 rather than white.
            Core.Instance.myDevice.Clear(ClearOptions.Target | ClearOptions.DepthBuffer , Color.Black, 1, 0);	
        }
    }
}
