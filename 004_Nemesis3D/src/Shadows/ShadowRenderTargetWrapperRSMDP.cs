/*
 * Prepares four square render targets of size myShadowSize for a shadow pass and binds them
 * together as one multiple-render-target set. The constructor allocates depth, normal, flux and
 * view-space targets, fixes their binding order and registers each one with Root. SetAsActive then
 * binds the set, sets a viewport covering the whole target and clears the targets before drawing.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Common;


namespace Nemesis3D.Shadows
{
    // BackBufferGroup == mrt == multiple render target
    class ShadowRenderTargetWrapperRSMDP : ShadowRenderTargetWrapper
    {
        public RenderTarget2D myNormalRenderTarget;
        public RenderTarget2D myFluxRenderTarget;
        public RenderTarget2D myViewSpaceRenderTarget;


        RenderTargetBinding[] myRenderTargetBinding;

        public ShadowRenderTargetWrapperRSMDP(float aLength)
            : base(false, aLength)
        {
            // This target stores one float per texel and is the only one with a depth buffer. It
            // takes slot 0, whose depth buffer XNA uses for the whole set.
            myShadowRenderTarget = new RenderTarget2D(Core.Instance.myDevice, myShadowSize, myShadowSize, false, SurfaceFormat.Single, DepthFormat.Depth24);

            myNormalRenderTarget = new RenderTarget2D(Core.Instance.myDevice, myShadowSize, myShadowSize, false, SurfaceFormat.Color, DepthFormat.None);
            myFluxRenderTarget = new RenderTarget2D(Core.Instance.myDevice, myShadowSize, myShadowSize, false, SurfaceFormat.Color, DepthFormat.None);

            myViewSpaceRenderTarget = new RenderTarget2D(Core.Instance.myDevice, myShadowSize, myShadowSize, false, SurfaceFormat.Color, DepthFormat.None);


            // Array order sets the output slot, 0 to 3, that each target receives when SetAsActive
            // binds them.
            myRenderTargetBinding = new RenderTargetBinding[4];

            myRenderTargetBinding[0] = new RenderTargetBinding(myShadowRenderTarget);
            myRenderTargetBinding[1] = new RenderTargetBinding(myNormalRenderTarget);
            myRenderTargetBinding[2] = new RenderTargetBinding(myFluxRenderTarget);
            myRenderTargetBinding[3] = new RenderTargetBinding(myViewSpaceRenderTarget);

            Root.Instance.ShadowAddRendertarget(myShadowRenderTarget, 4);

            Root.Instance.ShadowAddRendertarget(myNormalRenderTarget, 4);
            Root.Instance.ShadowAddRendertarget(myFluxRenderTarget, 4);
            Root.Instance.ShadowAddRendertarget(myViewSpaceRenderTarget, 4);

            
        }

        public override void SetAsActive()
        {
            Core.Instance.myDevice.SetRenderTargets(myRenderTargetBinding);
            Viewport lTempViewPort = new Viewport();
            lTempViewPort.MinDepth = 0;
            lTempViewPort.MaxDepth = 1.0f;
            lTempViewPort.Width = myShadowSize;
            lTempViewPort.Height = myShadowSize;
            lTempViewPort.X = 0;
            lTempViewPort.Y = 0;
            Core.Instance.myDevice.Viewport = lTempViewPort;
            // Clears every bound target to black and the depth to 1.0, the far end of the
            // viewport's 0 to 1 range.
            Core.Instance.myDevice.Clear(ClearOptions.Target | ClearOptions.DepthBuffer, Color.Black, 1.0f, 0);
        }
    }
}
