/*
 * Maintains one light's shadow map: it decides when the map needs refreshing, gathers
 * shadow-casting instances into collectors, and renders and optionally blurs the map. State is
 * double-buffered by myCurrentFrame, which Sync flips between 0 and 1. PerformCulling fills the
 * collector and flags at the current index, while RenderToBuffer draws the collector at the other
 * index, so a Sync must fall between filling and drawing. Intersects and Update raise an update
 * weight from distances, and non-reflective maps are drawn only once that weight reaches 1. The
 * SetAs methods choose the shadow type, rebuild the target and render helper, and force a draw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Nemesis3D
{
    public class ShadowManager : IDisposable
    {
        /// <summary>
        /// Number of blur pass pairs run for the ESM shadow types in RenderToBuffer.
        /// </summary>
        private const int BLURSTEPS = 1;

        #region IDisposable Members

        /// <summary>
        /// Disposes the shadow render target and drops the other references. Afterwards the
        /// collectors, target and helper are null, so no other member of this instance may be used.
        /// </summary>
        public void Dispose()
        {
            myShadowRenderTarget.Dispose();
            myShadowRenderTarget = null;

            myShadowToRenderSetup = null;
            myShadowingObjects = null;
            myDynamicShadowingObjectsCollectors[0] = null;
            myDynamicShadowingObjectsCollectors[1] = null;
            myDynamicShadowingObjectsCollectors = null;
            myLightInstance = null;
            myCurrentInstances.Clear();
            myAnimatedInstances.Clear();
            myCurrentCount[0] = 0;
            myCurrentCount[1] = 0;
            myRenderHelper = null;
        }

        #endregion

        /// <summary>
        /// Starts signalled and acts as a lock: each WaitOne admits one guarded section and the
        /// matching Set releases it. As a result, the collector swap in Update, the gathering in
        /// PerformCulling and the drawing in RenderToBuffer never overlap.
        /// </summary>
        private AutoResetEvent ThreadSafer = new AutoResetEvent(true);
               

        private int[] myCurrentCount = new int[2];
        /// <summary>
        /// Index (0 or 1) of the buffer that PerformCulling fills; RenderToBuffer draws index
        /// myCurrentFrame ^ 1.
        /// </summary>
        public int myCurrentFrame;
        public Nemesis3D.Shadows.ShadowToRenderSetup myShadowToRenderSetup;
        public Nemesis3D.Shadows.ShadowRenderTargetWrapper myShadowRenderTarget;

        protected RenderTargetCollector myShadowingObjects;
        protected LightInstance myLightInstance;
        protected BoundingSphere mySphere;
        protected List<Nemesis3D.Enviromental.EnvInstance> myAnimatedInstances = new List<Nemesis3D.Enviromental.EnvInstance>();

        /// <summary>
        /// Per buffer: set when that buffer must be regathered on its next PerformCulling, and
        /// cleared once it has been.
        /// </summary>
        public bool[] myIsUpdatedFlag = new bool[2];

        public Vector3 myPlayerPosition;

        protected List<Instance> myCurrentInstances = new List<Instance>();
        /// <summary>
        /// One dynamic collector per buffer index, so one can be filled while the other is drawn.
        /// </summary>
        protected ShadowRenderTargetCollector[] myDynamicShadowingObjectsCollectors = new ShadowRenderTargetCollector[2];
        public ShadowType myShadowType;

        public void Clear()
        {
        }

        public void Sync()
        {
            // XOR with 1 toggles between 0 and 1, swapping which buffer is filled and which is
            // drawn.
            myCurrentFrame = myCurrentFrame ^ 1;
        }

        /// <summary>
        /// Offers one scene instance as a dynamic shadow caster. Instances that are null,
        /// transparent, outside the light's bounding sphere or outside the light frustum are
        /// ignored. The rest flag the current buffer for update, and those within 80 units of the
        /// player are also queued and add to the update weight.
        /// </summary>
        public void Intersects(BoundingBox aBox, Instance aInstance)
        {
            if (aInstance == null)
            {
                return;
            }

            if (aInstance.myIsTransparentFlag)
            {
                return;
            }

            if (!mySphere.Intersects(aBox))
            {
                return;
            }

            if (!myShadowToRenderSetup.myLightFrustrumInWorldSpace._Intersects(aBox))
            {
                return;
            }

            float dist = (myPlayerPosition - aInstance.myOrientation.Translation).Length();
            if (dist < 80)
            {
                if (dist < myDist)
                {
                    myDist = dist;
                }

                // Weight is 1 / max(1, dist/2 - 15). Every caster within 32 units adds a full 1,
                // while one at 60 units adds 1/15 (about 0.067), so distant casters need several
                // calls before a refresh is accepted.
                myWeightUpdateCount = myWeightUpdateCount + 1.0f / (Math.Max(1f, dist / 2.0f - 15));

                if (!myCurrentInstances.Contains(aInstance))
                {
                    myCurrentInstances.Add(aInstance);
                }

                // RenderToBuffer leaves -1 here after drawing, so this records the render frame of
                // the first caster queued since then.
                if (myUpdateFrame == -1)
                {
                    myUpdateFrame = Core.Instance.myLogicRenderer.myRenderFrame;
                }
            }

            myIsUpdatedFlag[myCurrentFrame] = true;
        }

        /// <summary>
        /// Above graphics level 0, adds a weight from the light's distance to the camera, using the
        /// same formula as Intersects. Once the total reaches 1, it flags the current buffer and
        /// sets first so that the next PerformCulling regathers the static casters.
        /// </summary>
        public void Update()
        {
            if (Core.Instance.myGraphicsLevel > 0)
            {
                float dist = (myLightInstance.myPosition - Core.Instance.myLogicRenderer.myRenderProcessTarget.GetCameraData().myPosition).Length();
                myWeightUpdateCount = myWeightUpdateCount + 1.0f / (Math.Max(1f, dist / 2.0f - 15));

                if (myWeightUpdateCount >= 1)
                {
                    myIsUpdatedFlag[myCurrentFrame] = true;
                    myUpdateFrame = Core.Instance.myLogicRenderer.myRenderFrame;

                    if (!first)
                    {
                        ThreadSafer.WaitOne();
                        // A null collector also fails the is test, so a collector that
                        // RenderToBuffer dropped is recreated here too.
                        if (!(myShadowingObjects is DynamicShadowRenderTarget))
                        {
                            myShadowingObjects = new DynamicShadowRenderTarget();
                        }
                        ThreadSafer.Set();
                    }

                    first = true;
                }
            }
        }

        /// <summary>
        /// Starts far below any frame number. RenderToBuffer resets it to -1, which Intersects
        /// treats as not yet recorded.
        /// </summary>
        public int myUpdateFrame = -1000000;
        /// <summary>
        /// Smallest player distance among the casters seen since the last draw; RenderToBuffer
        /// resets it to 100000.
        /// </summary>
        public float myDist = 100000f;
        /// <summary>
        /// Accumulated update weight. RenderToBuffer draws non-reflective maps only when it is at
        /// least 1 and zeroes it afterwards, and the SetAs methods set it to 10 to force the next
        /// draw.
        /// </summary>
        public float myWeightUpdateCount = 1;
        /// <summary>
        /// Per buffer: true once PerformCulling has filled that buffer, telling RenderToBuffer
        /// there is something to draw.
        /// </summary>
        public bool[] myRenderFrame = new bool[2];

        /// <summary>
        /// Builds the light's bounding sphere from five light-space points: the origin, plus four
        /// points offset by ±myWidth on X or Y at depth -myFallOffDistance. The sphere is then
        /// moved to world space with the light matrix. Both buffers start flagged for update and
        /// neither as rendered, and linear ESM is the initial shadow type.
        /// </summary>
        public ShadowManager(LightInstance aLightInstance)
        {
            // Heap-size snapshots kept in the debug fields; they do not affect rendering.
            start = GC.GetTotalMemory(false);
            myLightInstance = aLightInstance;

            myDynamicShadowingObjectsCollectors[0] = new ShadowRenderTargetCollector();
            myDynamicShadowingObjectsCollectors[1] = new ShadowRenderTargetCollector();
            myShadowingObjects = new ShadowRenderTargetCollector();

            myShadowToRenderSetup = new Nemesis3D.Shadows.ShadowToRenderSetup();
            before = GC.GetTotalMemory(false);
            myShadowToRenderSetup.Update(myLightInstance);
            after = GC.GetTotalMemory(false);

            List<Vector3> vertices = new List<Vector3>();

            Vector3 cameraPosition = Vector3.Zero;

            vertices.Add(cameraPosition);
            vertices.Add(cameraPosition +
                         new Vector3(0, myLightInstance.myLightData.myWidth, -myLightInstance.myLightData.myFallOffDistance));

            vertices.Add(cameraPosition +
                         new Vector3(0, -myLightInstance.myLightData.myWidth, -myLightInstance.myLightData.myFallOffDistance));


            vertices.Add(cameraPosition +
                         new Vector3(-myLightInstance.myLightData.myWidth, 0, -myLightInstance.myLightData.myFallOffDistance));

            vertices.Add(cameraPosition +
                         new Vector3(myLightInstance.myLightData.myWidth, 0, -myLightInstance.myLightData.myFallOffDistance));

            mySphere = BoundingSphere.CreateFromPoints(vertices);
            mySphere = mySphere.Transform(myLightInstance.myMatrix);

            myRenderFrame[0] = false;
            myRenderFrame[1] = false;

            myIsUpdatedFlag[0] = true;
            myIsUpdatedFlag[1] = true;

            SetAsLinearESM();

            myCurrentCount[0] = 0;
            myCurrentCount[1] = 0;
        }

        #region Debug stuff
        /// <summary>
        /// Set when PerformCulling gathers the static casters; the graphics-level-0 path in
        /// RenderToBuffer bakes them once and clears it.
        /// </summary>
        private bool firstWasTrue = false;
        private long after;
        private long before;
        private long start;
        #endregion

        /// <summary>
        /// True until the first PerformCulling; Update sets it again to force a fresh gather of the
        /// static casters.
        /// </summary>
        private bool first = true;
        /// <summary>
        /// Gathers casters into the current buffer. If the other buffer is still marked as filled,
        /// the current buffer is forced to update as well; otherwise nothing happens unless its
        /// update flag is set.
        /// </summary>
        public virtual void PerformCulling(Scene aScene)
        {
            if (myRenderFrame[myCurrentFrame ^ 1])
            {
                myIsUpdatedFlag[myCurrentFrame] = true;
            }

            if (!myIsUpdatedFlag[myCurrentFrame])
            {
                return;
            }

            ThreadSafer.WaitOne();

            // Full regather: the scene refills the static collector and the animated list from the
            // light frustum and shadow-space transforms. Both dynamic collectors then take the
            // same camera data, so either buffer draws with it.
            if (first)
            {
                firstWasTrue = true;
                myShadowToRenderSetup.Update(myLightInstance);
                myShadowingObjects.Clear();
                myAnimatedInstances.Clear();

                aScene.RenderShadows(myAnimatedInstances, myShadowingObjects,
                                     myShadowToRenderSetup.myLightFrustrumInWorldSpace,
                                     myShadowToRenderSetup.myFixedLightFrustrumInWorldSpace,
                                     myShadowToRenderSetup.myToShadowSpace,
                                     myShadowToRenderSetup.myShadowSpaceProjection,
                                     myLightInstance.myLightData.myFallOffDistance,
                                     myLightInstance.myPosition,
                                     ref myShadowToRenderSetup.myLightFrustumInLocalSpace
                                     );

                myDynamicShadowingObjectsCollectors[0].SetCameraData(myShadowingObjects.GetCameraData());
                myDynamicShadowingObjectsCollectors[1].SetCameraData(myShadowingObjects.GetCameraData());
                myShadowToRenderSetup.Update(myLightInstance);
            }

            myDynamicShadowingObjectsCollectors[myCurrentFrame].Clear();

            for (int i = 0; i < myAnimatedInstances.Count; i++)
            {
                // Each animated instance's environment is set on the collector just before the
                // instance adds itself, so the pairing depends on this order.
                myDynamicShadowingObjectsCollectors[myCurrentFrame].SetEnvironment(Core.Instance.myCurrentScene.myEnviroments.myEnviroments[myAnimatedInstances[i].myEnvID]);
                myAnimatedInstances[i].myInstance.AddToProcessTargetShadows(myDynamicShadowingObjectsCollectors[myCurrentFrame]);
            }

            for (int i = 0; i < myCurrentInstances.Count; i++)
            {
                myCurrentInstances[i].AddToProcessTarget(myDynamicShadowingObjectsCollectors[myCurrentFrame]);
            }

            // Marks this buffer drawable and clears its update flag and the queued instances, so
            // Intersects must queue casters again before the next fill.
            myRenderFrame[myCurrentFrame] = true;

            myIsUpdatedFlag[myCurrentFrame] = false;
            myCurrentInstances.Clear();

            ThreadSafer.Set();
            first = false;
        }

        private RenderHelper myRenderHelper;

        /// <summary>
        /// Draws the shadow map from the buffer filled before the last Sync. For non-reflective
        /// types it returns early when that buffer is not filled, and when the weight is below 1 it
        /// also consumes that buffer's filled flag. Reflective maps draw on every call.
        /// </summary>
        public virtual void RenderToBuffer(Matrix aToViewTransform)
        {
            DepthStencilState lastDepthState = Core.Instance.myDevice.DepthStencilState;

            if (myShadowType != ShadowType.REFLECTIVE)
            {
                if (!myRenderFrame[myCurrentFrame ^ 1])
                {
                    return;
                }
                if (myWeightUpdateCount < 1)
                {
                    myRenderFrame[myCurrentFrame ^ 1] = false;
                    return;
                }
            }

            myShadowRenderTarget.SetAsActive();
            Core.Instance.myEffectManager.SetFloat("ShadowScale", myShadowToRenderSetup.myLight.myLightData.myScale);
            ThreadSafer.WaitOne();

            // Above graphics level 0, the static collector is drawn on every call. At level 0 the
            // static casters are baked once into the static target and copied in with the
            // RenderPoint pass, and later calls only repeat that copy.
            if (Core.Instance.myGraphicsLevel != 0 || firstWasTrue)
            {
                if (Core.Instance.myGraphicsLevel == 0 && firstWasTrue)
                {
                    Core.Instance.myDevice.SetRenderTarget(myShadowRenderTarget.myStaticShadowRenderTarget);
                    Core.Instance.myDevice.Clear(ClearOptions.DepthBuffer | ClearOptions.Target, Color.White, 1.0f, 0);
                    myShadowingObjects.Render(myRenderHelper);

                    myShadowRenderTarget.SetAsActive();

                    DepthStencilState lastStencilState = Core.Instance.myDevice.DepthStencilState;
                    Core.Instance.myDevice.DepthStencilState = DepthStencilState.None;
                    Core.Instance.myRenderer.myPostProcess.Process(myShadowRenderTarget.myStaticShadowRenderTarget, "RenderPoint", false);
                    Core.Instance.myDevice.DepthStencilState = lastStencilState;

                    firstWasTrue = false;
                    myShadowingObjects.Clear();
                    // The baked collector is dropped; its contents now live only in
                    // myStaticShadowRenderTarget.
                    myShadowingObjects = null;
                }
                else
                {
                    myShadowingObjects.Render(myRenderHelper);
                }
            }
            else
            {
                DepthStencilState lastDState = Core.Instance.myDevice.DepthStencilState;
                Core.Instance.myDevice.DepthStencilState = DepthStencilState.None;

                Core.Instance.myRenderer.myPostProcess.Process(myShadowRenderTarget.myStaticShadowRenderTarget, "RenderPoint", false);

                Core.Instance.myDevice.DepthStencilState = lastDState;
            }


            // Dynamic casters come from the other buffer index, matching what PerformCulling
            // filled before the last Sync.
            if (myRenderFrame[myCurrentFrame ^ 1] || myAnimatedInstances.Count > 0)
            {
                myDynamicShadowingObjectsCollectors[myCurrentFrame ^ 1].Render(myRenderHelper);
            }
            ThreadSafer.Set();


            // Resets the weight, the frame marker and the nearest distance, so the next refresh
            // must build up its weight again.
            myWeightUpdateCount = 0;
            myUpdateFrame = -1;
            myDist = 100000f;

            // Linear ESM blurs through a HalfSingle bounce target of the shadow size, running one
            // horizontal then one vertical 5-tap Gaussian per step. Each pass swaps the roles of
            // the bounce target and the shadow map, and depth testing is off during the blur.
            if (myShadowType == ShadowType.LINEAR_ESM)
            {
                RenderTarget2D lSource =
                        Core.Instance.myBounceTargetWrapper.GetBounceTarget(myShadowRenderTarget.myShadowSize, SurfaceFormat.HalfSingle);

                Core.Instance.myDevice.DepthStencilState = DepthStencilState.None;

                for (int i = 0; i < BLURSTEPS; i++)
                {
                    Core.Instance.myRenderer.myPostProcess.Process(
                        lSource,
                        myShadowRenderTarget.myShadowRenderTarget,
                        "PostProcessLogShadows5TapHorGaussian", false);
                    Core.Instance.myRenderer.myPostProcess.Process(
                        myShadowRenderTarget.myShadowRenderTarget,
                        lSource,
                        "PostProcessLogShadows5TapVerGaussian", false);
                }
            }


            // Log ESM uses a Single-format bounce target and runs the vertical pass first.
            if (myShadowType == ShadowType.LOG_ESM)
            {
                RenderTarget2D lSource =
                        Core.Instance.myBounceTargetWrapper.GetBounceTarget(myShadowRenderTarget.myShadowSize, SurfaceFormat.Single);

                Core.Instance.myDevice.DepthStencilState = DepthStencilState.None;

                for (int i = 0; i < BLURSTEPS; i++)
                {
                    Core.Instance.myRenderer.myPostProcess.Process(
                        lSource,
                        myShadowRenderTarget.myShadowRenderTarget,
                        "PostProcessBlur5x5VerticalPointGaussian", false);
                    Core.Instance.myRenderer.myPostProcess.Process(
                        myShadowRenderTarget.myShadowRenderTarget,
                        lSource, 
                        "PostProcessBlur5x5HorizontalPointGaussian", false);
                }
            }

            // Restores the depth-stencil state read at entry, since the passes above change it.
            Core.Instance.myDevice.DepthStencilState = lastDepthState;
        }

        /// <summary>
        /// Binds the shadow map texture and its square size for another effect to sample.
        /// </summary>
        public virtual void UseAsShadowBuffer(Effect aEffect, Matrix aToViewTransform)
        {
            aEffect.Parameters["ShadowSize"].SetValue(new Vector2(myShadowRenderTarget.myShadowSize, myShadowRenderTarget.myShadowSize));
            aEffect.Parameters["ShadowDepthTextureMap"].SetValue(myShadowRenderTarget.myShadowRenderTarget);
        }

        /// <summary>
        /// Each SetAs method disposes the current target, builds a new one sized myWidth · myScale
        /// and picks a render helper. It then flags the current buffer and sets the weight to 10 so
        /// that the next RenderToBuffer draws.
        /// </summary>
        public virtual void SetAsReflective()
        {
            if (myShadowRenderTarget != null)
            {
                myShadowRenderTarget.Dispose();
                myShadowRenderTarget = null;
            }

            myShadowRenderTarget = new Shadows.ShadowRenderTargetWrapperRSM(myLightInstance.myLightData.myWidth * myLightInstance.myLightData.myScale);

            // myFallOffType values 0, 1 and 2 choose the technique; any other value keeps
            // whichever helper was set before.
            if (myLightInstance.myLightData.myFallOffType == 0)
            {
                myRenderHelper = new RSMRenderHelper(Core.Instance.myDynamicVertexManager,
                                                      Core.Instance.myEffectManager,
                                                      myLightInstance,
                                                      "ReflectiveShadowMap");
            }

            if (myLightInstance.myLightData.myFallOffType == 1)
            {
                myRenderHelper = new RSMRenderHelper(Core.Instance.myDynamicVertexManager,
                                                      Core.Instance.myEffectManager,
                                                      myLightInstance,
                                                      "ReflectiveShadowMapLinear");
            }

            if (myLightInstance.myLightData.myFallOffType == 2)
            {
                myRenderHelper = new RSMRenderHelper(Core.Instance.myDynamicVertexManager,
                                                      Core.Instance.myEffectManager,
                                                      myLightInstance,
                                                      "ReflectiveShadowMapQuadratic");
            }

            myIsUpdatedFlag[myCurrentFrame] = true;
            myShadowType = ShadowType.REFLECTIVE;
            myWeightUpdateCount = 10f;
        }

        public virtual void SetAsStandard()
        {
            if (myShadowRenderTarget != null)
            {
                myShadowRenderTarget.Dispose();
                myShadowRenderTarget = null;
            }

            myShadowRenderTarget = new Shadows.ShadowRenderTargetWrapper(true, myLightInstance.myLightData.myWidth * myLightInstance.myLightData.myScale);

            myIsUpdatedFlag[myCurrentFrame] = true;
            myShadowType = ShadowType.STANDARD;
            myWeightUpdateCount = 10f;
            myRenderHelper = new Nemesis3D.ShadowDepthRenderHelper(Core.Instance.myDynamicVertexManager, Core.Instance.myEffectManager, "ShadowDepth");
        }

        public virtual void SetAsLinearESM()
        {
            if (myShadowRenderTarget != null)
            {
                myShadowRenderTarget.Dispose();
                myShadowRenderTarget = null;
            }

            myShadowRenderTarget = new Shadows.ShadowRenderTargetWrapper(true, myLightInstance.myLightData.myWidth * myLightInstance.myLightData.myScale);

            myRenderHelper = new Nemesis3D.ShadowDepthRenderHelper(Core.Instance.myDynamicVertexManager, Core.Instance.myEffectManager, "ShadowDepthLinearESM");
            myIsUpdatedFlag[myCurrentFrame] = true;
            myShadowType = ShadowType.LINEAR_ESM;
            myWeightUpdateCount = 10f;
        }

        public virtual void SetAsLogESM()
        {
            if (myShadowRenderTarget != null)
            {
                myShadowRenderTarget.Dispose();
                myShadowRenderTarget = null;
            }

            // The first constructor argument is false only here, for log ESM.
            myShadowRenderTarget = new Shadows.ShadowRenderTargetWrapper(false, myLightInstance.myLightData.myWidth * myLightInstance.myLightData.myScale);

            myRenderHelper = new Nemesis3D.ShadowDepthRenderHelper(Core.Instance.myDynamicVertexManager, Core.Instance.myEffectManager, "ShadowDepthLogESM");
            myIsUpdatedFlag[myCurrentFrame] = true;
            myShadowType = ShadowType.LOG_ESM;
            myWeightUpdateCount = 10f;
        }
    }
}
