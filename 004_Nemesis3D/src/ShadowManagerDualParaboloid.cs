/*
 * Produces shadow data for one light using two maps, one per hemisphere, and renders each half
 * into its own target with a shared render helper. SetAsReflective and SetAsStandard swap the
 * targets and the helper between reflective shadow maps and plain depth maps; the constructor
 * starts in reflective mode. Each frame, PerformCulling recomputes both hemispheres and empties
 * both object collectors, RenderToBuffer draws each collector into its target, and
 * UseAsShadowBuffer binds both maps to a lighting effect. Mode switches and renders mark the
 * current frame's entry in myIsUpdatedFlag.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Nemesis3D.Shadows;

namespace Nemesis3D
{
    public class ShadowManagerDualParaboloid : ShadowManager
    {
        /// <summary>
        /// Setup for the second hemisphere; UseAsShadowBuffer takes its shadow-space transform.
        /// </summary>
        public ShadowToRenderSetup mySecondShadowToRenderSetup;

        public ShadowRenderTargetWrapper mySecondShadowRenderTarget;
        /// <summary>
        /// Objects that RenderToBuffer draws into the second target; PerformCulling empties it.
        /// </summary>
        private ShadowRenderTargetCollector mySecondShadowingObjects;
        private Boolean myIsReflective;

        private RenderHelper myRenderHelper;

        /// <summary>
        /// Creates reflective targets sized by the light's myLength and picks a helper by fall-off
        /// type 0, 1 or 2. Any other fall-off type leaves myRenderHelper as it was.
        /// </summary>
        public override void SetAsReflective()
        {
            myShadowRenderTarget = new ShadowRenderTargetWrapperRSMDP(myLightInstance.myLightData.myLength);
            mySecondShadowRenderTarget = new ShadowRenderTargetWrapperRSMDP(myLightInstance.myLightData.myLength);

            if (myLightInstance.myLightData.myFallOffType == 0)
                myRenderHelper = new OverrideNoInstancingRenderHelper(Core.Instance.myDynamicVertexManager, Core.Instance.myEffectManager, "ReflectiveShadowMap");
            if (myLightInstance.myLightData.myFallOffType == 1)
                myRenderHelper = new OverrideNoInstancingRenderHelper(Core.Instance.myDynamicVertexManager, Core.Instance.myEffectManager, "ReflectiveShadowMapLinear");
            if (myLightInstance.myLightData.myFallOffType == 2)
                myRenderHelper = new OverrideNoInstancingRenderHelper(Core.Instance.myDynamicVertexManager, Core.Instance.myEffectManager, "ReflectiveShadowMapQuadratic");

            myIsReflective = true;
            myIsUpdatedFlag[myCurrentFrame] = true;
        }

        /// <summary>
        /// Switches both hemispheres to plain depth targets of the same size, both drawn with the
        /// ShadowDepth helper.
        /// </summary>
        public override void SetAsStandard()
        {
            myShadowRenderTarget = new ShadowRenderTargetWrapper(false, myLightInstance.myLightData.myLength);
            myRenderHelper = new ShadowDepthRenderHelper(Core.Instance.myDynamicVertexManager, Core.Instance.myEffectManager, "ShadowDepth");

            mySecondShadowRenderTarget = new ShadowRenderTargetWrapper(false, myLightInstance.myLightData.myLength);
            myIsReflective = false;
            myIsUpdatedFlag[myCurrentFrame] = true;
        }

        /// <summary>
        /// Calls SetAsReflective before updating both setups, so the light starts in reflective
        /// mode. The culling sphere is centred on the light, with the fall-off distance as its
        /// radius.
        /// </summary>
        public ShadowManagerDualParaboloid(LightInstance aLightInstance)
            : base(aLightInstance)
        {
            myLightInstance = aLightInstance;

            myShadowingObjects = new ShadowRenderTargetCollector();
            mySecondShadowToRenderSetup = new Shadows.ShadowToRenderSetup();

            mySecondShadowingObjects = new ShadowRenderTargetCollector();
            mySecondShadowToRenderSetup = new Shadows.ShadowToRenderSetup();
            SetAsReflective();


            myShadowToRenderSetup.Update(myLightInstance);
            mySecondShadowToRenderSetup.Update(myLightInstance);

            mySphere = new BoundingSphere();
            mySphere.Center = aLightInstance.myPosition;
            mySphere.Radius = aLightInstance.myLightData.myFallOffDistance;
        }

        /// <summary>
        /// The first hemisphere is updated with the flag true and the second with false. Both
        /// collectors are then emptied, so the next render sees only objects added after this call.
        /// </summary>
        public override void PerformCulling(Scene aScene)
        {
            myShadowToRenderSetup.UpdateHemiSphere(myLightInstance, true);
            myShadowingObjects.Clear();
            mySecondShadowToRenderSetup.UpdateHemiSphere(myLightInstance, false);
            mySecondShadowingObjects.Clear();

        }

        /// <summary>
        /// Renders the first collector into the first target, then the second collector into the
        /// second. The light's direction is pointed at each hemisphere's normal before that half is
        /// drawn, so the light is left facing the second hemisphere. The rasterizer state is saved,
        /// set to CullNone for both halves in either mode, and restored at the end.
        /// </summary>
        public override void RenderToBuffer(Matrix aToViewTransform)
        {
            myLightInstance.myDirection = myShadowToRenderSetup.myHemiSphere.myNormal;
            myShadowRenderTarget.SetAsActive();

            RasterizerState oldState = Core.Instance.myDevice.RasterizerState;

            if (myIsReflective == true)
                Core.Instance.myDevice.RasterizerState = RasterizerState.CullNone;
            else
                Core.Instance.myDevice.RasterizerState = RasterizerState.CullNone;

            myShadowingObjects.Render(myRenderHelper);

            mySecondShadowRenderTarget.SetAsActive();
            myLightInstance.myDirection = mySecondShadowToRenderSetup.myHemiSphere.myNormal;

            if (myIsReflective == true)
                Core.Instance.myDevice.RasterizerState = RasterizerState.CullNone;
            else
                Core.Instance.myDevice.RasterizerState = RasterizerState.CullNone;
            mySecondShadowingObjects.Render(myRenderHelper);

            // The cast succeeds only in reflective mode. The second target's depth, normal, flux
            // and view-space maps then go to the debug renderer as a 2x2 grid of 256-pixel tiles
            // at the screen's top-left.
            ShadowRenderTargetWrapperRSMDP asReflective = mySecondShadowRenderTarget as ShadowRenderTargetWrapperRSMDP;
            if (asReflective != null)
            {
                Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageOpaque(new Vector2(0, 0), new Vector2(256, 256), asReflective.myShadowRenderTarget, Color.White);
                Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageOpaque(new Vector2(0, 256), new Vector2(256, 256), asReflective.myNormalRenderTarget, Color.White);
                Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageOpaque(new Vector2(256, 0), new Vector2(256, 256), asReflective.myFluxRenderTarget, Color.White);
                Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageOpaque(new Vector2(256, 256), new Vector2(256, 256), asReflective.myViewSpaceRenderTarget, Color.White);
            }

            Core.Instance.myDevice.RasterizerState = oldState;
            myIsUpdatedFlag[myCurrentFrame] = true;
        }

        /// <summary>
        /// Binds both depth maps and one matrix that takes view-space positions back to world space
        /// and on into the second hemisphere's shadow space. In XNA's row-vector order,
        /// Matrix.Invert(aToViewTransform) undoes the view first, then myToShadowSpace applies.
        /// </summary>
        public override void UseAsShadowBuffer(Effect aEffect, Matrix aToViewTransform)
        {
            aEffect.Parameters["ShadowDepthTextureMap"].SetValue(myShadowRenderTarget.myShadowRenderTarget);
            aEffect.Parameters["SecondShadowDepthTextureMap"].SetValue(mySecondShadowRenderTarget.myShadowRenderTarget);
            aEffect.Parameters["FromViewToLightTransform"].SetValue(Matrix.Invert(aToViewTransform) * mySecondShadowToRenderSetup.myToShadowSpace);
        }
    }
}
