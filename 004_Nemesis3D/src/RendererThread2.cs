using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Nemesis3D.Effects;

namespace Nemesis3D
{
    /// <summary>
    /// Draws the frame that the <see cref="T:Nemesis3D.Renderer_Logic"/> has culled and synced:
    /// shadow maps, G-buffer, lights, transparent objects, post processing and the GUI layers.
    /// It draws on the calling thread, since the graphics device only draws on the thread that owns it.
    /// </summary>
    public class RendererThread2
    {
        /// <summary>
        /// Init lightens each base color 25 % toward white; for example, Red (255, 0, 0) becomes
        /// about (255, 64, 64).
        /// </summary>
        private static readonly Color[] ourAvatarBaseColors = new Color[]
        {
            Color.Red, Color.Green, Color.Blue, Color.Magenta, Color.Cyan, Color.Pink,
            Color.Black, Color.Crimson, Color.GreenYellow, Color.Orange, Color.Navy, Color.MediumVioletRed
        };

        public PostProcessRenderer myPostProcess;
        public ToneMapper myToneMapper;
        public BloomHandler myBloomHandler;
        public FXAAHandler myFXAAHandler;
        public DepthOfFieldHandler myDepthOfFieldHandler;
        public MotionBlurManager myMotionBlurManager;
        public GodRaysHandler myGodRayHandler;
        public CharacterBlurHandler myCharacterBlurHandler;
        public SSAORenderer mySSAORenderer;
        public VPLBaker myVPLBaker;

        /// <summary>
        /// The render process target of the last synced frame; its camera data is used by effects and debug drawing.
        /// </summary>
        public RenderProcessTarget myRenderProcessTarget;

        public List<PostEffect> myHDRPostEffects = new List<PostEffect>();
        public List<PostEffect> myLDRPostEffects = new List<PostEffect>();

        /// <summary>
        /// G-buffer: linear depth (depth / far plane, 1 at the far plane), encoded view space normal, albedo (alpha is the glow mask).
        /// </summary>
        public RenderTarget2D myDepthTarget;
        public RenderTarget2D myNormalTarget;
        public RenderTarget2D myAlbedoTarget;

        /// <summary>
        /// Direct light accumulation, and the indirect light of the virtual point lights.
        /// </summary>
        public RenderTarget2D myLightTarget;
        public RenderTarget2D myGITarget;

        public Color[] myAvatarColors;
        public bool myUseDepthOfField = true;
        public float myElapsedTime;

        /// <summary>
        /// Ping-pong pairs: each pass reads one and writes the other, since a target cannot be
        /// sampled while it is bound for drawing.
        /// </summary>
        private RenderTarget2D[] myHDRTargets = new RenderTarget2D[2];
        private RenderTarget2D[] myLDRTargets = new RenderTarget2D[2];
        private RenderTargetBinding[] myGBufferBindings;
        /// <summary>
        /// Only targets in this list are disposed by DisposeRenderTargets.
        /// </summary>
        private List<RenderTarget2D> myOwnTargets = new List<RenderTarget2D>();

        private RenderSync mySyncPackage;
        private RenderTarget2D myCurrentTarget;
        private Core.GraphicsLevel myGraphicsLevel;

        private BlendState myDepthOnlyBlendState;
        private BlendState myLightBlendState;

        public void Init()
        {
            Point size = new Point(Core.Instance.myDevice.PresentationParameters.BackBufferWidth, Core.Instance.myDevice.PresentationParameters.BackBufferHeight);

            myPostProcess = new PostProcessRenderer();
            myToneMapper = new ToneMapper(myPostProcess);
            myBloomHandler = new BloomHandler(myPostProcess);
            myFXAAHandler = new FXAAHandler(myPostProcess);
            myDepthOfFieldHandler = new DepthOfFieldHandler(myPostProcess);
            myMotionBlurManager = new MotionBlurManager(myPostProcess);
            myGodRayHandler = new GodRaysHandler(myPostProcess);
            myCharacterBlurHandler = new CharacterBlurHandler(myPostProcess);
            mySSAORenderer = new SSAORenderer(myPostProcess, size);
            myVPLBaker = new VPLBaker(myPostProcess);
            myGraphicsLevel = Core.Instance.myGraphicsLevel;

            // Writes no color channel, so the z pre-pass fills only the depth buffer of the
            // G-buffer.
            myDepthOnlyBlendState = new BlendState();
            myDepthOnlyBlendState.ColorWriteChannels = ColorWriteChannels.None;
            myDepthOnlyBlendState.ColorWriteChannels1 = ColorWriteChannels.None;
            myDepthOnlyBlendState.ColorWriteChannels2 = ColorWriteChannels.None;
            myDepthOnlyBlendState.ColorWriteChannels3 = ColorWriteChannels.None;

            // Additive, so each light pass adds to what earlier lights wrote.
            myLightBlendState = new BlendState();
            myLightBlendState.ColorSourceBlend = Blend.One;
            myLightBlendState.ColorDestinationBlend = Blend.One;
            myLightBlendState.AlphaSourceBlend = Blend.One;
            myLightBlendState.AlphaDestinationBlend = Blend.One;

            myAvatarColors = new Color[ourAvatarBaseColors.Length];
            for (int i = 0; i < ourAvatarBaseColors.Length; ++i)
            {
                myAvatarColors[i] = Color.Lerp(ourAvatarBaseColors[i], Color.White, 0.25f);
            }

            // Runs last because it calls RenderTargets on the handlers created above.
            CreateRenderTargets(size);
        }

        public void Shutdown()
        {
            Clear();
            DisposeRenderTargets();
            mySSAORenderer.Dispose();
        }

        public void Clear()
        {
            myHDRPostEffects.Clear();
            myLDRPostEffects.Clear();
            mySyncPackage = new RenderSync();
        }

        public void CreateRenderTargets(Point aSize)
        {
            // Disposes the previous set first, so this can run again when the size changes.
            DisposeRenderTargets();

            // The G-buffer and light targets preserve their contents because they are rebound
            // alone after the multi-target pass, for decals and for transparent objects. With
            // discarding, what was drawn before could be lost. The other targets are cleared or
            // fully rewritten before use.
            myDepthTarget = CreateRenderTarget(aSize, SurfaceFormat.Single, DepthFormat.Depth24Stencil8, RenderTargetUsage.PreserveContents);
            myNormalTarget = CreateRenderTarget(aSize, SurfaceFormat.Color, DepthFormat.None, RenderTargetUsage.PreserveContents);
            myAlbedoTarget = CreateRenderTarget(aSize, SurfaceFormat.Color, DepthFormat.None, RenderTargetUsage.PreserveContents);
            myLightTarget = CreateRenderTarget(aSize, SurfaceFormat.HdrBlendable, DepthFormat.None, RenderTargetUsage.PreserveContents);
            myGITarget = CreateRenderTarget(aSize, SurfaceFormat.HdrBlendable, DepthFormat.None, RenderTargetUsage.DiscardContents);
            for (int i = 0; i < 2; ++i)
            {
                myHDRTargets[i] = CreateRenderTarget(aSize, SurfaceFormat.HdrBlendable, DepthFormat.None, RenderTargetUsage.DiscardContents);
                myLDRTargets[i] = CreateRenderTarget(aSize, SurfaceFormat.Color, DepthFormat.None, RenderTargetUsage.DiscardContents);
            }
            // Depth comes first: with several targets bound, the depth buffer of the first one is
            // used, and only myDepthTarget has one.
            myGBufferBindings = new RenderTargetBinding[] { myDepthTarget, myNormalTarget, myAlbedoTarget };

            if (myGraphicsLevel != Core.Instance.myGraphicsLevel)
            {
                // These two choose their techniques by graphics level when they are created.
                myGraphicsLevel = Core.Instance.myGraphicsLevel;
                myGodRayHandler = new GodRaysHandler(myPostProcess);
                mySSAORenderer.Dispose();
                mySSAORenderer = new SSAORenderer(myPostProcess, aSize);
            }

            myBloomHandler.RenderTargets(aSize);
            myDepthOfFieldHandler.RenderTargets(aSize);
            myGodRayHandler.RenderTargets(aSize);
            mySSAORenderer.RenderTargets(aSize);
        }

        public void Sync(RenderSync aSyncPackage, RenderTarget2D aRenderTarget)
        {
            mySyncPackage = aSyncPackage;
            myCurrentTarget = aRenderTarget;
            myElapsedTime = aSyncPackage.myElapsedTime;

            // A GUI-only package has no render process target; the previous one is kept so effects
            // and debug drawing still have camera data.
            if (aSyncPackage.myRenderTarget != null)
            {
                myRenderProcessTarget = aSyncPackage.myRenderTarget;
            }
        }

        public void AddPostEffect(PostEffect aEffect, bool aIsLDRFlag)
        {
            if (aIsLDRFlag == true)
            {
                myLDRPostEffects.Add(aEffect);
            }
            else
            {
                myHDRPostEffects.Add(aEffect);
            }
        }

        public void PerformFrame()
        {
            GraphicsDevice device = Core.Instance.myDevice;
            RenderProcessTarget renderTarget = mySyncPackage.myRenderTarget;
            // Stays 0 when no 3D data came with the package.
            float farPlane = 0.0f;

            if (renderTarget != null)
            {
                CameraStruct camera = renderTarget.GetCameraData();
                farPlane = camera.myFarPlane;

                // Shadow maps are drawn first, before any pass that may sample them.
                SetStates(BlendState.Opaque, DepthStencilState.Default, RasterizerState.CullCounterClockwise);
                for (int i = 0; i < mySyncPackage.myShadowManagers.Count; ++i)
                {
                    mySyncPackage.myShadowManagers[i].RenderToBuffer(camera.myToViewSpaceTransform);
                }

                if (mySyncPackage.aRenderGBufferFlag == true)
                {
                    RenderGBuffer(renderTarget);
                }
                if (mySyncPackage.aRenderLightFlag == true)
                {
                    RenderLights(renderTarget);
                }
                if (mySyncPackage.aRenderTransparentFlag == true)
                {
                    // Transparent objects and particles blend straight into the lit image with
                    // depth testing off; they are given the depth target as a texture.
                    device.SetRenderTarget(myLightTarget);
                    SetStates(BlendState.NonPremultiplied, DepthStencilState.None, RasterizerState.CullCounterClockwise);
                    renderTarget.RenderTransparent(null, null, myDepthTarget);
                    renderTarget.RenderParticlesBlend(myDepthTarget);
                    renderTarget.RenderParticlesAdd(myDepthTarget);
                }
                if (mySyncPackage.aRenderGBufferFlag == true)
                {
                    SetStates(BlendState.Opaque, DepthStencilState.None, RasterizerState.CullNone);
                    if (mySyncPackage.aPerformPostProcessingFlag == true)
                    {
                        PostProcess(camera);
                    }
                    else
                    {
                        // Without post processing, the lit image reaches the output target through
                        // the "RenderPoint" pass.
                        myPostProcess.Process(myCurrentTarget, myLightTarget, "RenderPoint", false);
                    }
                }
            }

            device.SetRenderTarget(myCurrentTarget);
            if (mySyncPackage.aRenderGUIFlag == true)
            {
                // Cleared only when no 3D image was written to the output this frame.
                if (renderTarget == null || mySyncPackage.aRenderGBufferFlag == false)
                {
                    device.Clear(Color.Black);
                }

                DebugRenderer debugRenderer = Core.Instance.myLogicRenderer.myDebugRenderer;
                debugRenderer.myActivePackage = mySyncPackage.myDebugRenderPackage;
                if (renderTarget != null)
                {
                    debugRenderer.RenderDebugLines();
                    debugRenderer.RenderDebugModels(myDepthTarget, farPlane);
                }
                debugRenderer.Render(myDepthTarget, farPlane);
            }
            else if (mySyncPackage.myDebugRenderPackage != null)
            {
                // With the GUI off, the queued debug items are discarded unseen.
                mySyncPackage.myDebugRenderPackage.Clear();
            }

            Core.Instance.RenderFinished();
        }

        private void RenderGBuffer(RenderProcessTarget aRenderTarget)
        {
            GraphicsDevice device = Core.Instance.myDevice;

            // Normal and albedo are cleared to 0, so albedo alpha 0 means no glow. The depth
            // target is cleared to White, i.e. 1 = far plane, together with its depth buffer.
            device.SetRenderTargets(myNormalTarget, myAlbedoTarget);
            device.Clear(Color.Transparent);
            device.SetRenderTarget(myDepthTarget);
            device.Clear(ClearOptions.Target | ClearOptions.DepthBuffer, Color.White, 1.0f, 0);
            device.SetRenderTargets(myGBufferBindings);

            SetStates(myDepthOnlyBlendState, DepthStencilState.Default, RasterizerState.CullCounterClockwise);
            // Depth-only pre-pass; the following passes keep DepthStencilState.Default and test
            // against this depth.
            aRenderTarget.Render(aRenderTarget.myZPreePassRenderHelper);

            device.BlendState = BlendState.Opaque;
            aRenderTarget.RenderSkinned();
            aRenderTarget.Render();

            // Decals draw into albedo alone because they sample myDepthTarget, which cannot be
            // bound while it is read.
            device.SetRenderTarget(myAlbedoTarget);
            SetStates(BlendState.NonPremultiplied, DepthStencilState.None, RasterizerState.CullCounterClockwise);
            aRenderTarget.RenderDecals(myDepthTarget, 0);
            aRenderTarget.RenderDecalsFluids(myDepthTarget);
        }

        private void RenderLights(RenderProcessTarget aRenderTarget)
        {
            GraphicsDevice device = Core.Instance.myDevice;

            aRenderTarget.SetAccumulationTexture("depthTextureMap", myDepthTarget);
            aRenderTarget.SetAccumulationTexture("normalTextureMap", myNormalTarget);
            aRenderTarget.SetAccumulationTexture("albedoTextureMap", myAlbedoTarget);
            // Half a texel in texture coordinates; for example, a width of 1280 gives 0.000390625.
            aRenderTarget.SetAccumulationVector2("halfPixel", new Vector2(0.5f / myDepthTarget.Width, 0.5f / myDepthTarget.Height));

            SetStates(myLightBlendState, DepthStencilState.None, RasterizerState.CullCounterClockwise);

            // Cleared even when GI is off, so later passes read no indirect light rather than
            // leftover content.
            device.SetRenderTarget(myGITarget);
            device.Clear(Color.Transparent);
            if (Core.Instance.myUsingGiFlag == true)
            {
                aRenderTarget.RenderVPL();
            }

            device.SetRenderTarget(myLightTarget);
            device.Clear(Color.Transparent);
            aRenderTarget.RenderDirectionalLights();
            aRenderTarget.RenderPointLights();
            aRenderTarget.RenderHemiSphereLights();
            aRenderTarget.RenderSpotLights();
            aRenderTarget.RenderBoxLights();
        }

        private void PostProcess(CameraStruct aCamera)
        {
            // SSAO writes into HDR[0] from the light, normal, depth and GI targets, and each later
            // HDR pass writes the other HDR target. After tone mapping the chain continues in the
            // LDR pair, and FXAA writes the final image to myCurrentTarget.
            RenderTarget2D source = myHDRTargets[0];
            mySSAORenderer.DoSSAO(source, myLightTarget, myNormalTarget, myDepthTarget, myGITarget, aCamera);

            RenderTarget2D target = OtherTarget(source, myHDRTargets);
            myGodRayHandler.Process(target, source, myNormalTarget, aCamera.myToViewSpaceTransform, aCamera.myToProjectionTransformSpace);
            source = target;

            target = OtherTarget(source, myHDRTargets);
            myCharacterBlurHandler.Process(target, source, myAlbedoTarget, myNormalTarget);
            source = ProcessPostEffects(myHDRPostEffects, target, myHDRTargets);

            target = OtherTarget(source, myHDRTargets);
            myMotionBlurManager.Update(aCamera.myToViewSpaceTransform, aCamera.myToProjectionTransformSpace);
            myMotionBlurManager.DoMotionBlur(target, source);

            myToneMapper.ToneMap(myLDRTargets[0], target);
            // Bloom also reads myAlbedoTarget, whose alpha is the glow mask.
            myBloomHandler.PerFormBloom(myLDRTargets[1], myLDRTargets[0], myAlbedoTarget);
            source = myLDRTargets[1];

            if (myUseDepthOfField == true)
            {
                myDepthOfFieldHandler.DoDOF(myLDRTargets[0], source, myDepthTarget);
                source = myLDRTargets[0];
            }
            source = ProcessPostEffects(myLDRPostEffects, source, myLDRTargets);

            myFXAAHandler.PerformFXAA(myCurrentTarget, source);
        }

        /// <summary>
        /// Effects whose Update returns false are removed and not drawn, and the index only
        /// advances after a drawn effect. Returns aSource unchanged when no effect draws.
        /// </summary>
        private RenderTarget2D ProcessPostEffects(List<PostEffect> someEffects, RenderTarget2D aSource, RenderTarget2D[] someTargets)
        {
            int i = 0;
            while (i < someEffects.Count)
            {
                if (someEffects[i].Update(myElapsedTime) == false)
                {
                    someEffects.RemoveAt(i);
                }
                else
                {
                    RenderTarget2D target = OtherTarget(aSource, someTargets);
                    someEffects[i].Process(target, aSource);
                    aSource = target;
                    ++i;
                }
            }
            return aSource;
        }

        /// <summary>
        /// The second target of the pair, or any target outside the pair, yields the first.
        /// </summary>
        private RenderTarget2D OtherTarget(RenderTarget2D aTarget, RenderTarget2D[] someTargets)
        {
            if (aTarget == someTargets[0])
            {
                return someTargets[1];
            }
            return someTargets[0];
        }

        private void SetStates(BlendState aBlendState, DepthStencilState aDepthStencilState, RasterizerState aRasterizerState)
        {
            Core.Instance.myDevice.BlendState = aBlendState;
            Core.Instance.myDevice.DepthStencilState = aDepthStencilState;
            Core.Instance.myDevice.RasterizerState = aRasterizerState;
        }

        private RenderTarget2D CreateRenderTarget(Point aSize, SurfaceFormat aFormat, DepthFormat aDepthFormat, RenderTargetUsage aUsage)
        {
            // No mipmaps and no multisampling.
            RenderTarget2D target = new RenderTarget2D(Core.Instance.myDevice, aSize.X, aSize.Y, false, aFormat, aDepthFormat, 0, aUsage);
            Common.Root.Instance.AddRendertarget(target);
            myOwnTargets.Add(target);
            return target;
        }

        private void DisposeRenderTargets()
        {
            for (int i = 0; i < myOwnTargets.Count; ++i)
            {
                myOwnTargets[i].Dispose();
            }
            myOwnTargets.Clear();
        }
    }
}
