/*
 * Collects one frame's renderable content (meshes, skinned objects, decals, lights, VPLs, particle
 * clouds and streak segments) and later replays it in separate passes. Geometry and decals are
 * handed to an EnvironmentRenderTargetWrapper. Lights are sorted into five processed light models
 * by type, and within them by attenuation index, projection texture and shadow source. The Render
 * methods then pick a shader technique per group and draw light volume meshes, either one draw per
 * light or one instanced draw per group fed from per-instance vertex buffers. The camera snapshot
 * from SetCameraData is read both when lights are added and when anything is drawn, and Clear
 * empties every per-frame list so the next frame starts fresh.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using Common;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Nemesis3D.InstanceHierarchy;

using Nemesis3D.Enviromental;
using Nemesis3DCommon;

namespace Nemesis3D
{
    public class RenderProcessTarget : RenderTargetCollector
    {
        public static int myDrawCalls = 0;
        public static int myDrawnModels = 0;
        /// <summary>
        /// Static, so every instance adds to the same tally. It is incremented once per draw call
        /// issued by the light draw methods, instanced or not. Nothing in this class resets it, so
        /// as far as this class goes it accumulates across calls and frames.
        /// </summary>
        public static int myLightDrawCalls = 0;
        /// <summary>
        /// Counts light volumes drawn: one per non-instanced draw, and the whole list count per
        /// instanced draw. With 50 instanced lights, one surface and two passes it rises by 100,
        /// because each pass adds the count again.
        /// </summary>
        public static int myDrawnLights = 0;

        /// <summary>
        /// The two transparent helpers differ only in their last constructor argument: 1 here, 0
        /// for the Add one. RenderTransparent uses only this one, while SetDepthBuffer feeds both.
        /// </summary>
        TransparentRenderHelper myTransparentRenderHelperAlpha;
        TransparentRenderHelper myTransparentRenderHelperAdd;
        /// <summary>
        /// Built with false and true respectively. RenderDecals uses the first with a
        /// caller-supplied mask, and RenderDecalsFluids uses the second with mask 0.
        /// </summary>
        DecalRenderHelper myDecalRenderHelper;
        DecalRenderHelper myFluidsDecalRenderHelper;
        /// <summary>
        /// Custom blend state set up in the constructor and used by RenderParticlesAdd. Both colour
        /// factors are Zero, so the colour written is 0, while alpha adds source and destination.
        /// </summary>
        BlendState specialAdd;

        int myCurrentCount;
        /// <summary>
        /// Camera snapshot supplied by SetCameraData. AddLight and AddVPLLight read its view
        /// transforms by reference, and every Render method reads its position, view, projection
        /// and far plane, so it has to hold the current frame's camera before lights are added.
        /// </summary>
        CameraStruct myCameraData;
        public Enviroment myEnviroment;
        /// <summary>
        /// Draws a full-screen pass with myFullScreenEffect; among the methods here only
        /// RenderDirectionalLights uses it.
        /// </summary>
        FullScreenEffectHelper myFullScreenHelper;
        /// <summary>
        /// Receives every accumulation parameter from the three fan-out setters and runs the
        /// RenderDirectionalLight technique.
        /// </summary>
        Effect myFullScreenEffect;
        Effect myStreakEffect;

        /// <summary>
        /// Appended to by AddStreakSegment, drawn in list order by RenderStreaks and emptied by
        /// Clear.
        /// </summary>
        List<StreakSegment> myStreakSegments = new List<StreakSegment>();



        /// <summary>
        /// One per-instance buffer per light family. Each grows to the largest list count seen and
        /// is recreated only when a larger list arrives. Point and hemisphere lights share the
        /// point buffer, and spot and box lights share the spot buffer; sharing works because every
        /// instanced draw rewrites the buffer with Discard just before drawing.
        /// </summary>
        DynamicVertexBuffer myInstancePointLightVertexBuffer;
        DynamicVertexBuffer myInstanceSpotLightVertexBuffer;
        DynamicVertexBuffer myInstancedVPLLightVertexBuffer;

        /// <summary>
        /// Each binding wraps an instance buffer with an instance frequency of 1, so the shader
        /// advances one element per drawn instance rather than per vertex. A binding is rebuilt
        /// whenever its buffer is recreated.
        /// </summary>
        VertexBufferBinding myInstancePointLightVertexBufferBinding;
        VertexBufferBinding myInstanceSpotLightVertexBufferBinding;
        VertexBufferBinding myInstancedVPLLightVertexBufferBinding;

        /// <summary>
        /// Static layouts shared by all instances and built once in the static constructor. Each
        /// one must match, byte for byte, the struct array copied into the matching buffer:
        /// StreakVertex, VPLLightStruct, pointLightStruct or spotLightStruct.
        /// </summary>
        static VertexDeclaration myStreakVertexDeclaration;
        static VertexDeclaration myInstancedVPLVertexDeclaration;
        static VertexDeclaration myInstancedPointLightVertexDeclaration;
        static VertexDeclaration myInstancedSpotLightVertexDeclaration;

        /// <summary>
        /// All technique name tables are indexed by the attenuation index 0..2, the same index that
        /// selects the processed light lists. Entry 0 is therefore the no-attenuation variant and
        /// entry 2 the quadratic one, and the order must stay in step across every table.
        /// </summary>
        String[] myPointLightTechniques = new String[] { "PointLightNoAttenuation", //1
                                                        "PointLight",             //2
                                                        "PointLightQuadratic" };      //3

        /// <summary>
        /// Used for point and hemisphere lights grouped under a projection texture; these are
        /// always drawn without instancing.
        /// </summary>
        String[] myTexturedPointLightTechniques = new String[] { "PointLightNoAttenuationTextured", //1
                                                                "PointLightTextured",             //2
                                                                "PointLightQuadraticTextured" };      //3

        /// <summary>
        /// Chosen when an untextured point or hemisphere group holds more than one light.
        /// </summary>
        String[] myPointLightTechniquesInstanced = new String[] { "PointLightNoAttenuationInstanced", //1
                                                        "PointLightInstanced",             //2
                                                        "PointLightQuadraticInstanced" };      //3
        /// <summary>
        /// Used for shadowed point and hemisphere lights, each drawn alone after its shadow buffer
        /// is bound.
        /// </summary>
        String[] myPointLightTechniquesShadowed = new String[] { "PointLightNoAttenuationShadowedDP", //1
                                                        "PointLightShadowedDP",             //2
                                                        "PointLightQuadraticShadowedDP" };      //3

        /// <summary>
        /// Spot tables also serve box lights, because box lights use a ProcessedSpotLightModel with
        /// a box mesh.
        /// </summary>
        String[] mySpotLightTechniques = new String[] { "SpotLightNoAttenuation",   //1
                                                        "SpotLight",                //2
                                                        "SpotLightQuadratic" };       //3

        String[] mySpotLightTechniquesTextured = new String[] { "SpotLightNoAttenuationTextured",   //1
                                                        "SpotLightTextured",                //2
                                                        "SpotLightQuadraticTextured" };       //3

        /// <summary>
        /// Instanced spot variants are selected only when a group holds more than two lights.
        /// </summary>
        String[] mySpotLightTechniquesInstanced = new String[] { "SpotLightNoAttenuationInstanced",   //1
                                                        "SpotLightInstanced",                //2
                                                        "SpotLightQuadraticInstanced" };       //3

        /// <summary>
        /// Selected only by RenderSpotLights for textured groups of three or more; RenderBoxLights
        /// never picks it.
        /// </summary>
        String[] mySpotLightTechniquesInstancedTextured = new String[] { "SpotLightNoAttenuationInstancedTextured",   //1
                                                        "SpotLightInstancedTextured",                //2
                                                        "SpotLightQuadraticInstancedTextured" };       //3

        /// <summary>
        /// Shadowed spot and box lights pick from one of six tables. The shadow type (linear ESM,
        /// log ESM, or anything else, which lands here) and whether a projection texture is paired
        /// with the light decide which.
        /// </summary>
        String[] mySpotLightTechniquesShadowed = new String[] { "SpotLightNoAttenuationShadow",   //1
                                                        "SpotLightShadow",                //2
                                                        "SpotLightQuadraticShadow" };       //3

        String[] mySpotLightTechniquesShadowedTextured = new String[] { "SpotLightNoAttenuationTexturedShadow",   //1
                                                        "SpotLightTexturedShadow",                //2
                                                        "SpotLightQuadraticTexturedShadow" };       //3

        String[] mySpotLightTechniquesShadowedLinearESM = new String[] { "SpotLightNoAttenuationShadowLinearESM",   //1
                                                        "SpotLightShadowLinearESM",                //2
                                                        "SpotLightQuadraticShadowLinearESM" };       //3


        String[] mySpotLightTechniquesShadowedTexturedLinearESM = new String[] { "SpotLightNoAttenuationTexturedShadowLinearESM",   //1
                                                        "SpotLightTexturedShadowLinearESM",                //2
                                                        "SpotLightQuadraticTexturedShadowLinearESM" };       //3

        String[] mySpotLightTechniquesShadowedLogESM = new String[] { "SpotLightNoAttenuationShadowLogESM",   //1
                                                        "SpotLightShadowLogESM",                //2
                                                        "SpotLightQuadraticShadowLogESM" };       //3


        String[] mySpotLightTechniquesShadowedTexturedLogESM = new String[] { "SpotLightNoAttenuationTexturedShadowLogESM",   //1
                                                        "SpotLightTexturedShadowLogESM",                //2
                                                        "SpotLightQuadraticTexturedShadowLogESM" };       //3



        /// <summary>
        /// Only the side effect of GetWrapper matters here, since the returned wrapper is
        /// discarded.
        /// </summary>
        void AddEffect(Effect aEffect)
        {
            Core.Instance.myEffectManager.GetWrapper(aEffect);
        }

        /// <summary>
        /// Drawn in list order by the two particle methods and emptied by Clear.
        /// </summary>
        List<ParticleCloud> myParticleClouds = new List<ParticleCloud>();

        /// <summary>
        /// Runs once, before the first instance exists. Offsets are byte positions: Vector4 takes
        /// 16 bytes, Vector3 12, Vector2 8 and Single 4. The usage tags only label slots so they
        /// can be matched to shader inputs.
        /// </summary>
        static RenderProcessTarget()
        {
            // Streak vertex: Vector4 position at 0, Vector2 UV at 16, one float at 24, 28 bytes in
            // total.
            myStreakVertexDeclaration = new VertexDeclaration(new VertexElement[]
            {
                new VertexElement(0, VertexElementFormat.Vector4, VertexElementUsage.Position, 0),
                new VertexElement(16, VertexElementFormat.Vector2, VertexElementUsage.TextureCoordinate, 0),
                new VertexElement(24, VertexElementFormat.Single, VertexElementUsage.TextureCoordinate, 1)
            });

            // VPL instance: four Vector4 at 0, 16, 32 and 48, colour at 64, two Vector3 at 80 and
            // 92, and one float at 104, ending at byte 108.
            myInstancedVPLVertexDeclaration = new VertexDeclaration(new VertexElement[]
            {
                new VertexElement(0, VertexElementFormat.Vector4, VertexElementUsage.BlendWeight, 0),
                new VertexElement(16, VertexElementFormat.Vector4, VertexElementUsage.BlendWeight, 1),
                new VertexElement(32, VertexElementFormat.Vector4, VertexElementUsage.BlendWeight, 2),
                new VertexElement(48, VertexElementFormat.Vector4, VertexElementUsage.BlendWeight, 3),
                new VertexElement(64, VertexElementFormat.Vector4, VertexElementUsage.Color, 0),
                new VertexElement(80, VertexElementFormat.Vector3, VertexElementUsage.TextureCoordinate, 0),
                new VertexElement(92, VertexElementFormat.Vector3, VertexElementUsage.TextureCoordinate, 1),
                new VertexElement(104, VertexElementFormat.Single, VertexElementUsage.TextureCoordinate, 2)
            });

            // Point instance: the first 92 bytes match the VPL layout, then three floats at 92, 96
            // and 100, 104 bytes in total.
            myInstancedPointLightVertexDeclaration = new VertexDeclaration(new VertexElement[]
            {
                new VertexElement(0, VertexElementFormat.Vector4, VertexElementUsage.BlendWeight, 0),
                new VertexElement(16, VertexElementFormat.Vector4, VertexElementUsage.BlendWeight, 1),
                new VertexElement(32, VertexElementFormat.Vector4, VertexElementUsage.BlendWeight, 2),
                new VertexElement(48, VertexElementFormat.Vector4, VertexElementUsage.BlendWeight, 3),
                new VertexElement(64, VertexElementFormat.Vector4, VertexElementUsage.Color, 0),
                new VertexElement(80, VertexElementFormat.Vector3, VertexElementUsage.TextureCoordinate, 0),
                new VertexElement(92, VertexElementFormat.Single, VertexElementUsage.TextureCoordinate, 1),
                new VertexElement(96, VertexElementFormat.Single, VertexElementUsage.TextureCoordinate, 2),
                new VertexElement(100, VertexElementFormat.Single, VertexElementUsage.TextureCoordinate, 3)
            });

            // Spot instance: eight Vector4 slots at 0..112 (BlendWeight 0-3, then BlendIndices
            // 0-3), colour at 128, Vector3 at 144 and 156, floats at 168 and 172, a Vector2 at 176
            // and a float at 184, 188 bytes in total.
            myInstancedSpotLightVertexDeclaration = new VertexDeclaration(new VertexElement[]
            {
                new VertexElement(0, VertexElementFormat.Vector4, VertexElementUsage.BlendWeight, 0),
                new VertexElement(16, VertexElementFormat.Vector4, VertexElementUsage.BlendWeight, 1),
                new VertexElement(32, VertexElementFormat.Vector4, VertexElementUsage.BlendWeight, 2),
                new VertexElement(48, VertexElementFormat.Vector4, VertexElementUsage.BlendWeight, 3),
                new VertexElement(64, VertexElementFormat.Vector4, VertexElementUsage.BlendIndices, 0),
                new VertexElement(80, VertexElementFormat.Vector4, VertexElementUsage.BlendIndices, 1),
                new VertexElement(96, VertexElementFormat.Vector4, VertexElementUsage.BlendIndices, 2),
                new VertexElement(112, VertexElementFormat.Vector4, VertexElementUsage.BlendIndices, 3),
                new VertexElement(128, VertexElementFormat.Vector4, VertexElementUsage.Color, 0),
                new VertexElement(144, VertexElementFormat.Vector3, VertexElementUsage.TextureCoordinate, 0),
                new VertexElement(156, VertexElementFormat.Vector3, VertexElementUsage.TextureCoordinate, 1),
                new VertexElement(168, VertexElementFormat.Single, VertexElementUsage.TextureCoordinate, 2),
                new VertexElement(172, VertexElementFormat.Single, VertexElementUsage.TextureCoordinate, 3),
                new VertexElement(176, VertexElementFormat.Vector2, VertexElementUsage.TextureCoordinate, 4),
                new VertexElement(184, VertexElementFormat.Single, VertexElementUsage.TextureCoordinate, 5)
            });
        }

        /// <summary>
        /// Field initialisers run before this body, so the five processed light models declared
        /// further down already exist when their meshes are assigned here.
        /// </summary>
        public RenderProcessTarget()
            : base()
        {
            // VertexUV_Shader backs both the accumulation parameters and the directional light
            // pass.
            myFullScreenEffect = Core.Instance.myContent.Load<Effect>("Shaders/VertexUV_Shader");
            myStreakEffect = Core.Instance.myContent.Load<Effect>("Shaders/StreakShader");

            myFullScreenHelper = new FullScreenEffectHelper(Core.Instance.myDevice);
            
            // Each light model gets its volume mesh: a sphere for point lights, a VPL sphere, a
            // cone for spot lights, a hemisphere and a box. The hemisphere model reuses the
            // point-light code path and the box model the spot-light path; only the mesh differs.
            myPointLightModel.SetLightMesh(ModelFactory.GetSphere().myMesh);

            myVPLLightModel.myLightMesh = ModelFactory.GetVPLSphere().myMesh;
            
            mySpotLightModel.SetLightMesh(ModelFactory.GetCone().myMesh);
            myHemiSphereLightModel.SetLightMesh(ModelFactory.GetHemiSphere().myMesh);


            myBoxLightModel.SetLightMesh(ModelFactory.GetBox().myMesh);
            


            // Every helper shares the core dynamic vertex manager and effect manager.
            myRenderHelper = new NormalRenderHelper(Core.Instance.myDynamicVertexManager, Core.Instance.myEffectManager);
            myZPreePassRenderHelper = new ZPrePassRenderHelper(Core.Instance.myDynamicVertexManager, Core.Instance.myEffectManager);

            myEnviromentTargetWrapper = new EnvironmentRenderTargetWrapper(Core.Instance.myEffectManager);

            // Their depth buffer starts as null; SetDepthBuffer or RenderTransparent supplies one
            // later.
            myTransparentRenderHelperAlpha = new TransparentRenderHelper(Core.Instance.myDynamicVertexManager, Core.Instance.myEffectManager, null, 1);
            myTransparentRenderHelperAdd = new TransparentRenderHelper(Core.Instance.myDynamicVertexManager, Core.Instance.myEffectManager, null, 0);

            myDecalRenderHelper = new DecalRenderHelper(Core.Instance.myDynamicVertexManager, Core.Instance.myEffectManager, false);
            myFluidsDecalRenderHelper = new DecalRenderHelper(Core.Instance.myDynamicVertexManager, Core.Instance.myEffectManager, true);

            // Result: colour = src*0 + dst*0 = 0, and alpha = src*1 + dst*1. For example, source
            // alpha 0.3 over destination alpha 0.5 stores alpha 0.8 with black colour.
            specialAdd = new BlendState();
            specialAdd.AlphaBlendFunction = BlendFunction.Add;
            specialAdd.AlphaDestinationBlend = Blend.One;
            specialAdd.AlphaSourceBlend = Blend.One;
            specialAdd.ColorBlendFunction = BlendFunction.Add;
            specialAdd.ColorSourceBlend = Blend.Zero;
            specialAdd.ColorDestinationBlend = Blend.Zero;
        }

        public CameraStruct GetCameraData()
        {
            return myCameraData;
        }

        /// <summary>
        /// Both AddLight/AddVPLLight and the Render methods read this snapshot, so set it first
        /// each frame.
        /// </summary>
        public void SetCameraData(CameraStruct aCameraData)
        {
            myCameraData = aCameraData;
        }

        public void Dispose()
        {
            
        }

        /// <summary>
        /// Pushes one depth target to all four helpers. RenderTransparent and the two decal methods
        /// also set their own helper's depth buffer before drawing.
        /// </summary>
        public void SetDepthBuffer(RenderTarget2D aDepthTarget)
        {
            myTransparentRenderHelperAlpha.SetDepthBuffer(aDepthTarget);
            myTransparentRenderHelperAdd.SetDepthBuffer(aDepthTarget);

            myDecalRenderHelper.SetDepthBuffer(aDepthTarget);
            myFluidsDecalRenderHelper.SetDepthBuffer(aDepthTarget);
        }

        /// <summary>
        /// Sets the same named parameter on the full-screen effect and on each of the five light
        /// mesh effects. The string indexer yields null when an effect lacks that parameter, so
        /// each of these effects must declare it or the SetValue call throws.
        /// </summary>
        public void SetAccumulationTexture(string aIdentifier, Texture2D aTexture)
        {
            myFullScreenEffect.Parameters[aIdentifier].SetValue(aTexture);
            myVPLLightModel.myLightMesh.myEffect.Parameters[aIdentifier].SetValue(aTexture);
            myPointLightModel.myLightMesh.myEffect.Parameters[aIdentifier].SetValue(aTexture);
            mySpotLightModel.myLightMesh.myEffect.Parameters[aIdentifier].SetValue(aTexture);
            myBoxLightModel.myLightMesh.myEffect.Parameters[aIdentifier].SetValue(aTexture);
            myHemiSphereLightModel.myLightMesh.myEffect.Parameters[aIdentifier].SetValue(aTexture);
        }

        /// <summary>
        /// Same fan-out as SetAccumulationTexture, for a Vector2 value.
        /// </summary>
        public void SetAccumulationVector2(string aIdentifier, Vector2 aVector)
        {
            myFullScreenEffect.Parameters[aIdentifier].SetValue(aVector);
            myPointLightModel.myLightMesh.myEffect.Parameters[aIdentifier].SetValue(aVector);
            mySpotLightModel.myLightMesh.myEffect.Parameters[aIdentifier].SetValue(aVector);
            myVPLLightModel.myLightMesh.myEffect.Parameters[aIdentifier].SetValue(aVector);
            myBoxLightModel.myLightMesh.myEffect.Parameters[aIdentifier].SetValue(aVector);
            myHemiSphereLightModel.myLightMesh.myEffect.Parameters[aIdentifier].SetValue(aVector);
        }

        /// <summary>
        /// Same fan-out for a float. The streak effect is not included in any of the three setters.
        /// </summary>
        public void SetFloat(string aIdentifier, float aValue)
        {
            myFullScreenEffect.Parameters[aIdentifier].SetValue(aValue);
            myPointLightModel.myLightMesh.myEffect.Parameters[aIdentifier].SetValue(aValue);
            mySpotLightModel.myLightMesh.myEffect.Parameters[aIdentifier].SetValue(aValue);
            myVPLLightModel.myLightMesh.myEffect.Parameters[aIdentifier].SetValue(aValue);
            myBoxLightModel.myLightMesh.myEffect.Parameters[aIdentifier].SetValue(aValue);
            myHemiSphereLightModel.myLightMesh.myEffect.Parameters[aIdentifier].SetValue(aValue);
        }



        /// <summary>
        /// Draws transparent environment content through the alpha helper, then the streaks, both
        /// tested against the given depth texture.
        /// </summary>
        public void RenderTransparent(
            String aTechniqueName, 
            String aInstancedTechniqueName,
            Texture2D aDepthTarget)
        {
            myTransparentRenderHelperAlpha.SetDepthBuffer(aDepthTarget);

            // Setup has to come before the wrapper's Render so the helper draws with this frame's
            // camera.
            myTransparentRenderHelperAlpha.Setup(ref myCameraData);
            myEnviromentTargetWrapper.Render(myTransparentRenderHelperAlpha);


            // In draw order, streaks come after the transparent geometry.
            RenderStreaks(aDepthTarget);
        }

        /// <summary>
        /// Draws each streak segment as a triangle strip of two triangles from its myPoints array.
        /// These are user primitives, so no vertex buffer binding is involved.
        /// </summary>
        public void RenderStreaks(Texture2D aDepthTarget)
        {
            // Frame-wide values are set once, before the pass loop; only texture and colour change
            // per segment.
            myStreakEffect.Parameters["CurrentFrame"].SetValue(Root.Instance.myCurrentTime);
            myStreakEffect.Parameters["depthTextureMap"].SetValue(aDepthTarget);
            myStreakEffect.Parameters["ProjectionTransform"].SetValue(myCameraData.myToProjectionTransformSpace);
            // Half-pixel offset taken from the depth texture size; for 1280x720 it is
            // (0.000390625, about 0.000694). The texture's size is read here, so aDepthTarget
            // cannot be null.
            myStreakEffect.Parameters["halfPixel"].SetValue(new Vector2(0.5f / aDepthTarget.Width, 0.5f / aDepthTarget.Height));
            myStreakEffect.Parameters["FarPlane"].SetValue(myCameraData.myFarPlane);



            myStreakEffect.CurrentTechnique = myStreakEffect.Techniques["RenderStreak"];

            // Passes form the outer loop, so with a multi-pass technique every segment is drawn
            // once per pass.
            foreach (EffectPass tPass in myStreakEffect.CurrentTechnique.Passes)
            {
                for  (int i = 0;  i <  myStreakSegments.Count; i++)
                {
                    // Per-segment textures and colour must be set before Apply, because Apply is
                    // what uploads them for the next draw.
                    myStreakEffect.Parameters["ColorMap"].SetValue(myStreakSegments[i].myTexture);
                    myStreakEffect.Parameters["OverlayMap"].SetValue(myStreakSegments[i].myOverlayTexture);
                    myStreakEffect.Parameters["Color"].SetValue(myStreakSegments[i].myColor);
 
                    tPass.Apply();
                    // Two primitives starting at offset 0 means myPoints must hold at least four
                    // vertices.
                    Core.Instance.myDevice.DrawUserPrimitives<StreakVertex>(PrimitiveType.TriangleStrip, myStreakSegments[i].myPoints, 0, 2, myStreakVertexDeclaration);                    
                }
            }
        }

        /// <summary>
        /// Each processed light model holds this frame's sorted light lists and cached effect
        /// parameter handles. AddLight and AddVPLLight fill them, and Clear empties them.
        /// </summary>
        ProcessedPointLightModel myPointLightModel = new ProcessedPointLightModel();

        /// <summary>
        /// Hemisphere lights share the point-light model class and rendering path.
        /// </summary>
        ProcessedPointLightModel myHemiSphereLightModel = new ProcessedPointLightModel();

        ProcessedSpotLightModel mySpotLightModel = new ProcessedSpotLightModel();

        /// <summary>
        /// Box lights share the spot-light model class and rendering path.
        /// </summary>
        ProcessedSpotLightModel myBoxLightModel = new ProcessedSpotLightModel();

        ProcessedVPLLightModel myVPLLightModel = new ProcessedVPLLightModel();


        public Vector4 myColor;
        public Vector3 myPosition;
        public Vector3 myDirection;

        public float myFallOffEndFactor;
        public float myFallOff;
        public float mySpotAngleFallOffStart;
        public float mySpotAngleFallOffEnd;

        public Matrix myMatrix;
        public Matrix myLightProjectionClipMatrix;

        /// <summary>
        /// Draws VPL light volumes either as one instanced draw per surface and pass, or as one
        /// draw per light. The caller must set the mesh effect's CurrentTechnique first; this
        /// method only walks that technique's passes.
        /// </summary>
        public void RenderVPLLights(
            ProcessedVPLLightModel aLightModel, 
            ListArray<VPLLightStruct> aLightList, 
            bool aIsInstancedFlag)
        {
            GraphicsDevice tDevice = Core.Instance.myDevice;

            Model_Mesh tLight = aLightModel.myLightMesh;

            if (aIsInstancedFlag == true)
            {
                // The buffer grows on demand and never shrinks. With 10 lights and then 25 it is
                // recreated at 25; a later 12 reuses the 25-slot buffer. On first use, a count of
                // 0 would ask for a zero-size buffer, which RenderVPL avoids by checking Count
                // first.
                if (myInstancedVPLLightVertexBuffer == null || aLightList.Count > myInstancedVPLLightVertexBuffer.VertexCount)
                {
                    if (myInstancedVPLLightVertexBuffer != null)
                    {
                        // The old GPU buffer is released before its replacement is created.
                        myInstancedVPLLightVertexBuffer.Dispose();
                    }
                    // Sized to exactly the current count, so a later larger list triggers another
                    // reallocation.
                    myInstancedVPLLightVertexBuffer = new DynamicVertexBuffer(tDevice, myInstancedVPLVertexDeclaration, aLightList.Count, BufferUsage.WriteOnly);
                    
                    myInstancedVPLLightVertexBufferBinding = new VertexBufferBinding(myInstancedVPLLightVertexBuffer, 0, 1);
                }

                // Clears the device's vertex buffer binding, so the instance buffer is not bound
                // while SetData writes it.
                tDevice.SetVertexBuffer(null);

                // Copies only the used part of the list's backing array. Discard lets the driver
                // supply fresh memory instead of waiting on draws still reading the old contents.
                myInstancedVPLLightVertexBuffer.SetData<VPLLightStruct>(aLightList.myInnerArray, 0, aLightList.Count, SetDataOptions.Discard);
                // Stream 0 carries the light mesh geometry and stream 1 the per-instance light
                // data.
                tDevice.SetVertexBuffers(tLight.myVertexData.myBinding, myInstancedVPLLightVertexBufferBinding);
            }
            else
            {
                tDevice.SetVertexBuffer(tLight.myVertexData.myVertexBuffer);
            }
            // Index buffer is set for both paths, since both issue indexed draws.
            tDevice.Indices = tLight.myIndexData.myIndexBuffer;

            // Parameter handles are looked up once per call and used only by the non-instanced
            // path.
            EffectParameter tWorldTransform = tLight.myEffect.Parameters["WorldTransform"];
            EffectParameter tLightDirection = tLight.myEffect.Parameters["LightDirection"];
            EffectParameter tLightPosition = tLight.myEffect.Parameters["LightPosition"];
            EffectParameter tLightColor = tLight.myEffect.Parameters["LightColor"];
            EffectParameter tCutOff = tLight.myEffect.Parameters["CutOffValue"];

            // Every surface of the light mesh is drawn with every pass of the current technique.
            for (int tSurfaceID = 0; tSurfaceID != tLight.mySurfaces.Count; ++tSurfaceID)
            {
                Surface tCurrentSurface = tLight.mySurfaces[tSurfaceID];

                foreach (EffectPass tPass in tLight.myEffect.CurrentTechnique.Passes)
                {
                    if (aIsInstancedFlag == true)
                    {
                        tPass.Apply();
                        
                        myLightDrawCalls += 1;
                        myDrawnLights += aLightList.Count;

                        // One instanced draw covers every light in the list for this surface and
                        // pass.
                        tDevice.DrawInstancedPrimitives(
                            tCurrentSurface.myPrimitiveType, 
                            tCurrentSurface.myVertexStart, 0, 
                            tLight.myVertexData.myNrOfVertices,
                            tCurrentSurface.myIndexStart, 
                            tCurrentSurface.myNrOfTriangles, 
                            aLightList.Count);
                        // Skips the per-light loop, which the instanced draw has already covered.
                        continue;
                    }

                    // Non-instanced path: per light, the world, position, colour and direction
                    // values are set, then Apply uploads them before that light's draw.
                    for (int tInstanceID = 0; tInstanceID < aLightList.Count; tInstanceID++)
                    {
                        myLightDrawCalls++;
                        myDrawnLights += 1;

                        tWorldTransform.SetValue(aLightList[tInstanceID].myMatrix);
                        tLightPosition.SetValue(aLightList[tInstanceID].myPosition);
                        tLightColor.SetValue(aLightList[tInstanceID].myColor);

                        tLightDirection.SetValue(aLightList[tInstanceID].myDirection);
                        tCutOff.SetValue(aLightList[tInstanceID].myDirection);

                        tPass.Apply();
                        tDevice.DrawIndexedPrimitives(
                            tCurrentSurface.myPrimitiveType, 
                            tCurrentSurface.myVertexStart, 0,
                            tLight.myVertexData.myNrOfVertices,
                            tCurrentSurface.myIndexStart, 
                            tCurrentSurface.myNrOfTriangles);
                    }
                }
            }
        }

        /// <summary>
        /// Pushes the camera parameters to the VPL effect and, if any VPLs were added, draws them
        /// all instanced. With none, only the parameters are set.
        /// </summary>
        public void RenderVPL()
        {
            myVPLLightModel.myLightMesh.myEffect.Parameters["CameraPosition"].SetValue(myCameraData.myPosition);
            myVPLLightModel.myLightMesh.myEffect.Parameters["ViewTransform"].SetValue(myCameraData.myToViewSpaceTransform);
            myVPLLightModel.myLightMesh.myEffect.Parameters["ProjectionTransform"].SetValue(myCameraData.myToProjectionTransformSpace);
            myVPLLightModel.myLightMesh.myEffect.Parameters["FarPlane"].SetValue(myCameraData.myFarPlane);

            if (myVPLLightModel.myVPLLightArray.Count > 0)
            {
                myVPLLightModel.myLightMesh.myEffect.CurrentTechnique = myVPLLightModel.myLightMesh.myEffect.Techniques["VPLLightInstanced"];
                RenderVPLLights(myVPLLightModel, myVPLLightModel.myVPLLightArray, true);
            }
        }

        /// <summary>
        /// Draws one light volume without instancing, setting its values through the model's cached
        /// handles. The technique comes from the effect's CurrentTechnique, which callers set
        /// beforehand together with any shadow buffer.
        /// </summary>
        public void RenderPointLightsSingle(
            String aTechniqueName, 
            ProcessedPointLightModel aLightModel, 
            pointLightStruct aLight, 
            int aFallOffType, 
            bool aIsInstancedFlag)
        {

            GraphicsDevice tDevice = Core.Instance.myDevice;

            Model_Mesh tLight = aLightModel.myLightMesh;

            // Binds only the mesh stream; any instance binding left from an earlier instanced draw
            // is replaced.
            tDevice.SetVertexBuffer(tLight.myVertexData.myVertexBuffer);
            
            tDevice.Indices = tLight.myIndexData.myIndexBuffer;

            for (int tSurfaceID = 0; tSurfaceID != tLight.mySurfaces.Count; ++tSurfaceID)
            {
                Surface tCurrentSurface = tLight.mySurfaces[tSurfaceID];
                foreach (EffectPass tPass in tLight.myEffect.CurrentTechnique.Passes)
                {
                    // The values are set inside the pass loop, before each Apply, so every pass
                    // uploads the same light values.
                    aLightModel.WorldTransform.SetValue(aLight.myMatrix);
                    aLightModel.LightPosition.SetValue(aLight.myPosition);
                    aLightModel.LightFallOff.SetValue(aLight.myFallOff);
                    aLightModel.LightColor.SetValue(aLight.myColor);
                    aLightModel.LightFallOffEndFactor.SetValue(aLight.myFallOffEndFactor);
                    aLightModel.FallOffConstant3.SetValue(aLight.myFallOffConstant3);

                    tPass.Apply();

                    myLightDrawCalls += 1;
                    myDrawnLights += 1;

                    tDevice.DrawIndexedPrimitives(tCurrentSurface.myPrimitiveType, tCurrentSurface.myVertexStart, 0,
                        tLight.myVertexData.myNrOfVertices, tCurrentSurface.myIndexStart, tCurrentSurface.myNrOfTriangles);
                }
            }
        }

        /// <summary>
        /// Point-light counterpart of RenderVPLLights. It uses the model's cached parameter handles
        /// and the shared point instance buffer. Instanced draws read per-light data from that
        /// buffer, while non-instanced draws read it from effect parameters set per light. The
        /// active technique is the effect's CurrentTechnique set by the caller.
        /// </summary>
        public void RenderPointLightsNormal(
            String aTechniqueName,
            ProcessedPointLightModel aLightModel,
            ListArray<pointLightStruct> aLightList,
            int aFallOffType,
            bool aIsInstancedFlag)
        {

            GraphicsDevice tDevice = Core.Instance.myDevice;

            Model_Mesh tLight = aLightModel.myLightMesh;


            if (aIsInstancedFlag == true)
            {
                // Same grow-only rule as the VPL buffer. Hemisphere lights come here too, so the
                // buffer ends up sized for the larger of the two families' biggest lists.
                if (myInstancePointLightVertexBuffer == null || aLightList.Count > myInstancePointLightVertexBuffer.VertexCount)
                {
                    if (myInstancePointLightVertexBuffer != null)
                    {
                        myInstancePointLightVertexBuffer.Dispose();
                    }
                    myInstancePointLightVertexBuffer = new DynamicVertexBuffer(tDevice, myInstancedPointLightVertexDeclaration, aLightList.Count, BufferUsage.WriteOnly);

                    myInstancePointLightVertexBufferBinding = new VertexBufferBinding(myInstancePointLightVertexBuffer, 0, 1);
                }

                // As in RenderVPLLights, the device binding is cleared before the buffer is
                // written.
                tDevice.SetVertexBuffer(null);

                myInstancePointLightVertexBuffer.SetData<pointLightStruct>(aLightList.myInnerArray, 0, aLightList.Count, SetDataOptions.Discard);
                tDevice.SetVertexBuffers(tLight.myVertexData.myBinding, myInstancePointLightVertexBufferBinding);
            }
            else
            {
                tDevice.SetVertexBuffer(tLight.myVertexData.myVertexBuffer);
            }

            tDevice.Indices = tLight.myIndexData.myIndexBuffer;

            for (int tSurfaceID = 0; tSurfaceID < tLight.mySurfaces.Count; ++tSurfaceID)
            {
                Surface tCurrentSurface = tLight.mySurfaces[tSurfaceID];
                foreach (EffectPass tPass in tLight.myEffect.CurrentTechnique.Passes)
                {
                    if (aIsInstancedFlag == true)
                    {
                        tPass.Apply();

                        myLightDrawCalls += 1;
                        myDrawnLights += aLightList.Count;

                        tDevice.DrawInstancedPrimitives(tCurrentSurface.myPrimitiveType, tCurrentSurface.myVertexStart, 0,
                            tLight.myVertexData.myNrOfVertices, tCurrentSurface.myIndexStart, tCurrentSurface.myNrOfTriangles, 
                            aLightList.Count);
                        continue;
                    }

                    // With an empty list nothing is drawn and no pass is applied.
                    for (int tInstanceID = 0; tInstanceID < aLightList.Count; tInstanceID++)
                    {
                        aLightModel.WorldTransform.SetValue(aLightList[tInstanceID].myMatrix);
                        aLightModel.LightPosition.SetValue(aLightList[tInstanceID].myPosition);
                        aLightModel.LightFallOff.SetValue(aLightList[tInstanceID].myFallOff);
                        aLightModel.LightColor.SetValue(aLightList[tInstanceID].myColor);

                        aLightModel.LightFallOffEndFactor.SetValue(aLightList[tInstanceID].myFallOffEndFactor);
                        aLightModel.FallOffConstant3.SetValue(aLightList[tInstanceID].myFallOffConstant3);


                        tPass.Apply();

                        myLightDrawCalls += 1;
                        myDrawnLights += 1;

                        tDevice.DrawIndexedPrimitives(tCurrentSurface.myPrimitiveType, tCurrentSurface.myVertexStart, 0,
                            tLight.myVertexData.myNrOfVertices, tCurrentSurface.myIndexStart, tCurrentSurface.myNrOfTriangles);
                    }
                }
            }
        }

        /// <summary>
        /// Draws all point lights grouped by attenuation index 0..2. For each index it draws
        /// untextured lights (instanced when there is more than one), then one group per projection
        /// texture, then each shadowed light alone with its shadow buffer bound. All groups of
        /// index 0 are drawn before any group of index 1.
        /// </summary>
        public void RenderPointLights()
        {

            // Camera values are uploaded once for all groups of this model.
            myPointLightModel.CameraPosition.SetValue(myCameraData.myPosition);
            myPointLightModel.ViewTransform.SetValue(myCameraData.myToViewSpaceTransform);
            myPointLightModel.ProjectionTransform.SetValue(myCameraData.myToProjectionTransformSpace);
            myPointLightModel.FarPlane.SetValue(myCameraData.myFarPlane);

            for (int tAttenuationIndex = 0; tAttenuationIndex < 3; tAttenuationIndex++)
            {
                // A single light uses the plain technique and one draw per surface and pass. Two
                // or more use the instanced technique; for example, 5 lights become one draw per
                // surface and pass instead of five.
                if (myPointLightModel.myPointLightArrays[tAttenuationIndex].Count > 0)
                {
                    //IF THERE IS MORE THEN ONE INSTANCE OF THIS TYPE
                    if (myPointLightModel.myPointLightArrays[tAttenuationIndex].Count > 1)
                    {
                        myPointLightModel.myLightMesh.myEffect.CurrentTechnique =
                               myPointLightModel.myLightMesh.myEffect.Techniques[myPointLightTechniquesInstanced[tAttenuationIndex]];

                        RenderPointLightsNormal(
                            myPointLightTechniquesInstanced[tAttenuationIndex],
                            myPointLightModel,
                            myPointLightModel.myPointLightArrays[tAttenuationIndex],
                            tAttenuationIndex, true);
                    }
                    else
                    {
                        myPointLightModel.myLightMesh.myEffect.CurrentTechnique =
                                myPointLightModel.myLightMesh.myEffect.Techniques[myPointLightTechniques[tAttenuationIndex]];

                        RenderPointLightsNormal(
                            myPointLightTechniques[tAttenuationIndex],
                            myPointLightModel,
                            myPointLightModel.myPointLightArrays[tAttenuationIndex],
                            tAttenuationIndex,
                            false);
                    }
                }

                // Textured groups are always drawn without instancing. The dictionary is walked
                // for every attenuation index, and the technique and texture are set even when
                // that index's list is empty; in that case no draw happens.
                foreach (KeyValuePair<Texture, ListArray<pointLightStruct>[]> t in myPointLightModel.myPointLightDictionarys)
                {
                    myPointLightModel.myLightMesh.myEffect.CurrentTechnique =
                              myPointLightModel.myLightMesh.myEffect.Techniques[myTexturedPointLightTechniques[tAttenuationIndex]];

                    myPointLightModel.LightProjectionTexture.SetValue(t.Key);

                    RenderPointLightsNormal(
                        myTexturedPointLightTechniques[tAttenuationIndex],
                        myPointLightModel,
                        t.Value[tAttenuationIndex],
                        tAttenuationIndex, false);
                }

                // Each entry pairs a shadow source (Key) with one light (Value). UseAsShadowBuffer
                // binds the shadow data into the light effect, using the camera view transform,
                // before that light is drawn.
                for (int i = 0; i < myPointLightModel.myShadowedPointLightDictionarys[tAttenuationIndex].Count; i++)
                {
                    myPointLightModel.myLightMesh.myEffect.CurrentTechnique =
                                    myPointLightModel.myLightMesh.myEffect.Techniques[myPointLightTechniquesShadowed[tAttenuationIndex]];

                    myPointLightModel.myShadowedPointLightDictionarys[tAttenuationIndex][i].Key.UseAsShadowBuffer(
                        myPointLightModel.myLightMesh.myEffect,
                        myCameraData.myToViewSpaceTransform);

                    RenderPointLightsSingle(
                        myPointLightTechniquesShadowed[tAttenuationIndex],
                        myPointLightModel,
                        myPointLightModel.myShadowedPointLightDictionarys[tAttenuationIndex][i].Value,
                        tAttenuationIndex, false);
                }
            }
        }



        /// <summary>
        /// Mirror of RenderPointLights for hemisphere lights. It applies the same point-light
        /// technique names to the hemisphere mesh's effect, so that effect must define all of them.
        /// </summary>
        public void RenderHemiSphereLights()
        {

            myHemiSphereLightModel.CameraPosition.SetValue(myCameraData.myPosition);
            myHemiSphereLightModel.ViewTransform.SetValue(myCameraData.myToViewSpaceTransform);
            myHemiSphereLightModel.ProjectionTransform.SetValue(myCameraData.myToProjectionTransformSpace);
            myHemiSphereLightModel.FarPlane.SetValue(myCameraData.myFarPlane);

            for (int tAttenuationIndex = 0; tAttenuationIndex < 3; tAttenuationIndex++)
            {
                if (myHemiSphereLightModel.myPointLightArrays[tAttenuationIndex].Count > 0)
                {
                    //IF THERE IS MORE THEN ONE INSTANCE OF THIS TYPE
                    if (myHemiSphereLightModel.myPointLightArrays[tAttenuationIndex].Count > 1)
                    {
                        myHemiSphereLightModel.myLightMesh.myEffect.CurrentTechnique =
                               myHemiSphereLightModel.myLightMesh.myEffect.Techniques[myPointLightTechniquesInstanced[tAttenuationIndex]];

                        RenderPointLightsNormal(
                            myPointLightTechniquesInstanced[tAttenuationIndex],
                            myHemiSphereLightModel,
                            myHemiSphereLightModel.myPointLightArrays[tAttenuationIndex],
                            tAttenuationIndex, true);
                    }
                    else
                    {
                        myHemiSphereLightModel.myLightMesh.myEffect.CurrentTechnique =
                                myHemiSphereLightModel.myLightMesh.myEffect.Techniques[myPointLightTechniques[tAttenuationIndex]];

                        RenderPointLightsNormal(
                            myPointLightTechniques[tAttenuationIndex],
                            myHemiSphereLightModel,
                            myHemiSphereLightModel.myPointLightArrays[tAttenuationIndex],
                            tAttenuationIndex,
                            false);
                    }
                }

                foreach (KeyValuePair<Texture, ListArray<pointLightStruct>[]> t in myHemiSphereLightModel.myPointLightDictionarys)
                {
                    myHemiSphereLightModel.myLightMesh.myEffect.CurrentTechnique =
                              myHemiSphereLightModel.myLightMesh.myEffect.Techniques[myTexturedPointLightTechniques[tAttenuationIndex]];

                    myHemiSphereLightModel.LightProjectionTexture.SetValue(t.Key);

                    RenderPointLightsNormal(
                        myTexturedPointLightTechniques[tAttenuationIndex],
                        myHemiSphereLightModel,
                        t.Value[tAttenuationIndex],
                        tAttenuationIndex, false);
                }

                for (int i = 0; i < myHemiSphereLightModel.myShadowedPointLightDictionarys[tAttenuationIndex].Count; i++)
                {
                    myHemiSphereLightModel.myLightMesh.myEffect.CurrentTechnique =
                                    myHemiSphereLightModel.myLightMesh.myEffect.Techniques[myPointLightTechniquesShadowed[tAttenuationIndex]];

                    myHemiSphereLightModel.myShadowedPointLightDictionarys[tAttenuationIndex][i].Key.UseAsShadowBuffer(
                        myHemiSphereLightModel.myLightMesh.myEffect,
                        myCameraData.myToViewSpaceTransform);

                    RenderPointLightsSingle(
                        myPointLightTechniquesShadowed[tAttenuationIndex],
                        myHemiSphereLightModel,
                        myHemiSphereLightModel.myShadowedPointLightDictionarys[tAttenuationIndex][i].Value,
                        tAttenuationIndex, false);
                }
            }
        }


        /// <summary>
        /// Single spot or box light draw, used for shadowed lights. When aIsProjectedTextureFlag is
        /// true the light's projection clip matrix is also uploaded. The shadowed callers always
        /// pass true, so the matrix is set whether or not a projection texture was bound.
        /// </summary>
        public void RenderSpotLightsSingle(
            String aTechniqueName, 
            ProcessedSpotLightModel aLightModel, 
            spotLightStruct aLight, 
            int aFallOffType, 
            bool aIsProjectedTextureFlag, 
            bool aIsInstancedFlag)
        {

            GraphicsDevice tDevice = Core.Instance.myDevice;

            Model_Mesh tLight = aLightModel.myLightMesh;

            tDevice.SetVertexBuffer(tLight.myVertexData.myVertexBuffer);
            tDevice.Indices = tLight.myIndexData.myIndexBuffer;

            for (int tSurfaceID = 0; tSurfaceID != tLight.mySurfaces.Count; ++tSurfaceID)
            {
                Surface tCurrentSurface = tLight.mySurfaces[tSurfaceID];
                foreach (EffectPass tPass in tLight.myEffect.CurrentTechnique.Passes)
                {
                    aLightModel.WorldTransform.SetValue(aLight.myMatrix);
                    aLightModel.LightPosition.SetValue(aLight.myPosition);
                    aLightModel.LightFallOff.SetValue(aLight.myFallOff);
                    aLightModel.LightColor.SetValue(aLight.myColor);
                    aLightModel.LightDirection.SetValue(aLight.myDirection);

                    // Cone start and end angles are what separate the spot parameters from the
                    // point ones.
                    aLightModel.FallOffAngleStart.SetValue(aLight.mySpotAngleFallOffStart);
                    aLightModel.FallOffAngleEnd.SetValue(aLight.mySpotAngleFallOffEnd);

                    aLightModel.LightFallOffEndFactor.SetValue(aLight.myFallOffEndFactor);
                    aLightModel.FallOffConstant3.SetValue(aLight.myFallOffConstant3);

                    // Without the flag, the effect keeps whatever value this parameter last
                    // received.
                    if (aIsProjectedTextureFlag == true)
                    {
                        aLightModel.FromViewToLightProjectionClipTransform.SetValue(aLight.myLightProjectionClipMatrix);
                    }

                    tPass.Apply();

                    myLightDrawCalls += 1;
                    myDrawnLights += 1;

                    tDevice.DrawIndexedPrimitives(tCurrentSurface.myPrimitiveType, tCurrentSurface.myVertexStart, 0,
                        tLight.myVertexData.myNrOfVertices, tCurrentSurface.myIndexStart, tCurrentSurface.myNrOfTriangles);
                }
            }
        }


        /// <summary>
        /// Spot counterpart of RenderPointLightsNormal. When instanced it draws from the shared
        /// spot instance buffer; otherwise it draws per light, setting every spot parameter
        /// including the cone angles.
        /// </summary>
        public void RenderSpotLightsNormal(
            String aTechniqueName, 
            ProcessedSpotLightModel aLightModel, 
            ListArray<spotLightStruct> aLightList, 
            int aFallOffType, 
            bool aIsProjectedTextureFlag, 
            bool aIsInstancedFlag)
        {

            GraphicsDevice tDevice = Core.Instance.myDevice;

            Model_Mesh tLight = aLightModel.myLightMesh;


            if (aIsInstancedFlag == true)
            {
                // Grow-only sizing as for the other instance buffers; spot and box lights both
                // write into this one.
                if (myInstanceSpotLightVertexBuffer == null || aLightList.Count > myInstanceSpotLightVertexBuffer.VertexCount)
                {
                    if (myInstanceSpotLightVertexBuffer != null)
                    {
                        myInstanceSpotLightVertexBuffer.Dispose();
                    }
                    myInstanceSpotLightVertexBuffer = new DynamicVertexBuffer(tDevice, myInstancedSpotLightVertexDeclaration, aLightList.Count, BufferUsage.WriteOnly);

                    myInstanceSpotLightVertexBufferBinding = new VertexBufferBinding(myInstanceSpotLightVertexBuffer, 0, 1);
                }

                tDevice.SetVertexBuffer(null);

                myInstanceSpotLightVertexBuffer.SetData<spotLightStruct>(aLightList.myInnerArray, 0, aLightList.Count, SetDataOptions.Discard);
                tDevice.SetVertexBuffers(tLight.myVertexData.myBinding, myInstanceSpotLightVertexBufferBinding);
            }
            else
            {
                tDevice.SetVertexBuffer(tLight.myVertexData.myVertexBuffer);
            }
            tDevice.Indices = tLight.myIndexData.myIndexBuffer;

            for (int tSurfaceID = 0; tSurfaceID != tLight.mySurfaces.Count; ++tSurfaceID)
            {
                Surface tCurrentSurface = tLight.mySurfaces[tSurfaceID];
                foreach (EffectPass tPass in tLight.myEffect.CurrentTechnique.Passes)
                {
                    if (aIsInstancedFlag == true)
                    {
                        tPass.Apply();

                        myLightDrawCalls += 1;
                        myDrawnLights += aLightList.Count;

                        tDevice.DrawInstancedPrimitives(tCurrentSurface.myPrimitiveType, tCurrentSurface.myVertexStart, 0,
                            tLight.myVertexData.myNrOfVertices, tCurrentSurface.myIndexStart, tCurrentSurface.myNrOfTriangles,
                            aLightList.Count);
                        continue;
                    }

                    for (int tInstanceID = 0; tInstanceID < aLightList.Count; tInstanceID++)
                    {
                        aLightModel.WorldTransform.SetValue(aLightList[tInstanceID].myMatrix);
                        aLightModel.LightPosition.SetValue(aLightList[tInstanceID].myPosition);
                        aLightModel.LightFallOff.SetValue(aLightList[tInstanceID].myFallOff);
                        aLightModel.LightColor.SetValue(aLightList[tInstanceID].myColor);
                        aLightModel.LightDirection.SetValue(aLightList[tInstanceID].myDirection);

                        aLightModel.FallOffAngleStart.SetValue(aLightList[tInstanceID].mySpotAngleFallOffStart);
                        aLightModel.FallOffAngleEnd.SetValue(aLightList[tInstanceID].mySpotAngleFallOffEnd);

                        aLightModel.LightFallOffEndFactor.SetValue(aLightList[tInstanceID].myFallOffEndFactor);
                        aLightModel.FallOffConstant3.SetValue(aLightList[tInstanceID].myFallOffConstant3);

                        // Only projected-texture groups upload the clip matrix; untextured groups
                        // leave it at its last value.
                        if (aIsProjectedTextureFlag == true)
                        {
                            aLightModel.FromViewToLightProjectionClipTransform.SetValue(aLightList[tInstanceID].myLightProjectionClipMatrix);
                        }
                        tPass.Apply();

                        myLightDrawCalls += 1;
                        myDrawnLights += 1;

                        tDevice.DrawIndexedPrimitives(tCurrentSurface.myPrimitiveType, tCurrentSurface.myVertexStart, 0,
                            tLight.myVertexData.myNrOfVertices, tCurrentSurface.myIndexStart, tCurrentSurface.myNrOfTriangles);
                    }
                }
            }
        }




        /// <summary>
        /// Draws spot lights per attenuation index: untextured, then per projection texture, then
        /// shadowed. Unlike point lights, spot groups switch to instancing only above two lights,
        /// and textured groups can be instanced as well.
        /// </summary>
        public void RenderSpotLights()
        {

            mySpotLightModel.CameraPosition.SetValue(myCameraData.myPosition);
            mySpotLightModel.ViewTransform.SetValue(myCameraData.myToViewSpaceTransform);
            mySpotLightModel.ProjectionTransform.SetValue(myCameraData.myToProjectionTransformSpace);
            mySpotLightModel.FarPlane.SetValue(myCameraData.myFarPlane);

            for (int tAttenuationIndex = 0; tAttenuationIndex < 3; tAttenuationIndex++)
            {
                if (mySpotLightModel.mySpotLightArrays[tAttenuationIndex].Count > 0)
                {
                    // For example, 2 lights give two non-instanced draws per surface and pass,
                    // while 3 lights give one instanced draw.
                    if (mySpotLightModel.mySpotLightArrays[tAttenuationIndex].Count > 2)
                    {
                        mySpotLightModel.myLightMesh.myEffect.CurrentTechnique =
                               mySpotLightModel.myLightMesh.myEffect.Techniques[mySpotLightTechniquesInstanced[tAttenuationIndex]];

                        RenderSpotLightsNormal(
                            mySpotLightTechniquesInstanced[tAttenuationIndex],
                            mySpotLightModel,
                            mySpotLightModel.mySpotLightArrays[tAttenuationIndex],
                            tAttenuationIndex, false, true);
                    }
                    else
                    {
                        mySpotLightModel.myLightMesh.myEffect.CurrentTechnique =
                                mySpotLightModel.myLightMesh.myEffect.Techniques[mySpotLightTechniques[tAttenuationIndex]];

                        RenderSpotLightsNormal(
                            mySpotLightTechniques[tAttenuationIndex],
                            mySpotLightModel,
                            mySpotLightModel.mySpotLightArrays[tAttenuationIndex],
                            tAttenuationIndex,
                            false, false);
                    }
                }

                foreach (KeyValuePair<Texture, ListArray<spotLightStruct>[]> t in mySpotLightModel.mySpotLightDictionarys)
                {
                    // Empty texture groups are skipped here, so neither the technique nor the
                    // texture changes for them.
                    if (t.Value[tAttenuationIndex].Count > 0)
                    {
                        if (t.Value[tAttenuationIndex].Count > 2)
                        {
                            mySpotLightModel.myLightMesh.myEffect.CurrentTechnique =
                                  mySpotLightModel.myLightMesh.myEffect.Techniques[mySpotLightTechniquesInstancedTextured[tAttenuationIndex]];
                            mySpotLightModel.LightProjectionTexture.SetValue(t.Key);
                            RenderSpotLightsNormal(
                                mySpotLightTechniquesInstancedTextured[tAttenuationIndex],
                                mySpotLightModel,
                                t.Value[tAttenuationIndex],
                                tAttenuationIndex, true, true);
                        }
                        else
                        {
                            mySpotLightModel.myLightMesh.myEffect.CurrentTechnique =
                                  mySpotLightModel.myLightMesh.myEffect.Techniques[mySpotLightTechniquesTextured[tAttenuationIndex]];
                            mySpotLightModel.LightProjectionTexture.SetValue(t.Key);
                            RenderSpotLightsNormal(
                                mySpotLightTechniquesTextured[tAttenuationIndex],
                                mySpotLightModel,
                                t.Value[tAttenuationIndex],
                                tAttenuationIndex, true, false);
                        }
                    }
                }

                // For each entry, Key is the shadow source, and Value pairs an optional projection
                // texture (Value.Key) with the light itself (Value.Value).
                for  (int i = 0;  i < mySpotLightModel.myShadowedSpotLightDictionarys[tAttenuationIndex].Count; i++)
                {
                    // Shadow data is bound before the technique is chosen; the selection below
                    // changes only CurrentTechnique and the projection texture.
                    mySpotLightModel.myShadowedSpotLightDictionarys[tAttenuationIndex][i].Key.UseAsShadowBuffer(
                        mySpotLightModel.myLightMesh.myEffect,
                        myCameraData.myToViewSpaceTransform);

                    // Shadow type (linear ESM, log ESM, or anything else) combined with texture
                    // presence chooses one of six tables. The projection texture parameter is set
                    // only when a texture exists.
                    if (mySpotLightModel.myShadowedSpotLightDictionarys[tAttenuationIndex][i].Key.myShadowType == ShadowType.LINEAR_ESM)
                    {
                        if (mySpotLightModel.myShadowedSpotLightDictionarys[tAttenuationIndex][i].Value.Key != null)
                        {
                            mySpotLightModel.LightProjectionTexture.SetValue(mySpotLightModel.myShadowedSpotLightDictionarys[tAttenuationIndex][i].Value.Key);
                            mySpotLightModel.myLightMesh.myEffect.CurrentTechnique =
                                             mySpotLightModel.myLightMesh.myEffect.Techniques[mySpotLightTechniquesShadowedTexturedLinearESM[tAttenuationIndex]];
                        }
                        else
                        {
                            mySpotLightModel.myLightMesh.myEffect.CurrentTechnique =
                                 mySpotLightModel.myLightMesh.myEffect.Techniques[mySpotLightTechniquesShadowedLinearESM[tAttenuationIndex]];
                        }
                    }
                    else if (mySpotLightModel.myShadowedSpotLightDictionarys[tAttenuationIndex][i].Key.myShadowType == ShadowType.LOG_ESM)
                    {
                        if (mySpotLightModel.myShadowedSpotLightDictionarys[tAttenuationIndex][i].Value.Key != null)
                        {
                            mySpotLightModel.LightProjectionTexture.SetValue(mySpotLightModel.myShadowedSpotLightDictionarys[tAttenuationIndex][i].Value.Key);
                            mySpotLightModel.myLightMesh.myEffect.CurrentTechnique =
                                             mySpotLightModel.myLightMesh.myEffect.Techniques[mySpotLightTechniquesShadowedTexturedLogESM[tAttenuationIndex]];
                        }
                        else
                        {
                            mySpotLightModel.myLightMesh.myEffect.CurrentTechnique =
                                 mySpotLightModel.myLightMesh.myEffect.Techniques[mySpotLightTechniquesShadowedLogESM[tAttenuationIndex]];
                        }
                    }
                    else
                    {
                        if (mySpotLightModel.myShadowedSpotLightDictionarys[tAttenuationIndex][i].Value.Key != null)
                        {
                            mySpotLightModel.LightProjectionTexture.SetValue(mySpotLightModel.myShadowedSpotLightDictionarys[tAttenuationIndex][i].Value.Key);
                            mySpotLightModel.myLightMesh.myEffect.CurrentTechnique =
                                             mySpotLightModel.myLightMesh.myEffect.Techniques[mySpotLightTechniquesShadowedTextured[tAttenuationIndex]];
                        }
                        else
                        {


                            mySpotLightModel.myLightMesh.myEffect.CurrentTechnique =
                                 mySpotLightModel.myLightMesh.myEffect.Techniques[mySpotLightTechniquesShadowed[tAttenuationIndex]];

                        }
                    }
                    


                    // The name argument is always the plain shadowed table; the technique actually
                    // drawn is the CurrentTechnique chosen above.
                    RenderSpotLightsSingle(
                        mySpotLightTechniquesShadowed[tAttenuationIndex],
                        mySpotLightModel,
                        mySpotLightModel.myShadowedSpotLightDictionarys[tAttenuationIndex][i].Value.Value,
                        tAttenuationIndex, true, false);
                }
            }
        }



        /// <summary>
        /// Box-light counterpart of RenderSpotLights on the box mesh. The difference is that
        /// textured box groups are always drawn without instancing, whatever their size.
        /// </summary>
        public void RenderBoxLights()
        {

            myBoxLightModel.CameraPosition.SetValue(myCameraData.myPosition);
            myBoxLightModel.ViewTransform.SetValue(myCameraData.myToViewSpaceTransform);
            myBoxLightModel.ProjectionTransform.SetValue(myCameraData.myToProjectionTransformSpace);
            myBoxLightModel.FarPlane.SetValue(myCameraData.myFarPlane);

            for (int tAttenuationIndex = 0; tAttenuationIndex < 3; tAttenuationIndex++)
            {
                if (myBoxLightModel.mySpotLightArrays[tAttenuationIndex].Count > 0)
                {
                    if (myBoxLightModel.mySpotLightArrays[tAttenuationIndex].Count > 2)
                    {
                        myBoxLightModel.myLightMesh.myEffect.CurrentTechnique =
                               myBoxLightModel.myLightMesh.myEffect.Techniques[mySpotLightTechniquesInstanced[tAttenuationIndex]];

                        RenderSpotLightsNormal(
                            mySpotLightTechniquesInstanced[tAttenuationIndex],
                            myBoxLightModel,
                            myBoxLightModel.mySpotLightArrays[tAttenuationIndex],
                            tAttenuationIndex, false, true);
                    }
                    else
                    {
                        myBoxLightModel.myLightMesh.myEffect.CurrentTechnique =
                                myBoxLightModel.myLightMesh.myEffect.Techniques[mySpotLightTechniques[tAttenuationIndex]];

                        RenderSpotLightsNormal(
                            mySpotLightTechniques[tAttenuationIndex],
                            myBoxLightModel,
                            myBoxLightModel.mySpotLightArrays[tAttenuationIndex],
                            tAttenuationIndex,
                            false, false);
                    }
                }

                // Empty groups are skipped; non-empty textured groups use the non-instanced
                // textured technique even with three or more lights.
                foreach (KeyValuePair<Texture, ListArray<spotLightStruct>[]> t in myBoxLightModel.mySpotLightDictionarys)
                {
                    if (t.Value[tAttenuationIndex].Count > 0)
                    {
                        myBoxLightModel.myLightMesh.myEffect.CurrentTechnique =
                              myBoxLightModel.myLightMesh.myEffect.Techniques[mySpotLightTechniquesTextured[tAttenuationIndex]];
                        myBoxLightModel.LightProjectionTexture.SetValue(t.Key);
                        RenderSpotLightsNormal(
                            mySpotLightTechniquesTextured[tAttenuationIndex],
                            myBoxLightModel,
                            t.Value[tAttenuationIndex],
                            tAttenuationIndex, true, false);
                    }
                }

                // Shadowed box lights go through the same six-way technique selection as shadowed
                // spot lights.
                for (int i = 0; i < myBoxLightModel.myShadowedSpotLightDictionarys[tAttenuationIndex].Count; i++)
                {
                    myBoxLightModel.myShadowedSpotLightDictionarys[tAttenuationIndex][i].Key.UseAsShadowBuffer(
                        myBoxLightModel.myLightMesh.myEffect,
                        myCameraData.myToViewSpaceTransform);

           
                    if (myBoxLightModel.myShadowedSpotLightDictionarys[tAttenuationIndex][i].Key.myShadowType == ShadowType.LINEAR_ESM)
                    {
                        if (myBoxLightModel.myShadowedSpotLightDictionarys[tAttenuationIndex][i].Value.Key != null)
                        {
                            myBoxLightModel.LightProjectionTexture.SetValue(myBoxLightModel.myShadowedSpotLightDictionarys[tAttenuationIndex][i].Value.Key);
                            myBoxLightModel.myLightMesh.myEffect.CurrentTechnique =
                                             myBoxLightModel.myLightMesh.myEffect.Techniques[mySpotLightTechniquesShadowedTexturedLinearESM[tAttenuationIndex]];
                        }
                        else
                        {
                            myBoxLightModel.myLightMesh.myEffect.CurrentTechnique =
                                 myBoxLightModel.myLightMesh.myEffect.Techniques[mySpotLightTechniquesShadowedLinearESM[tAttenuationIndex]];
                        }
                    }
                    else if (myBoxLightModel.myShadowedSpotLightDictionarys[tAttenuationIndex][i].Key.myShadowType == ShadowType.LOG_ESM)
                    {
                        if (myBoxLightModel.myShadowedSpotLightDictionarys[tAttenuationIndex][i].Value.Key != null)
                        {
                            myBoxLightModel.LightProjectionTexture.SetValue(myBoxLightModel.myShadowedSpotLightDictionarys[tAttenuationIndex][i].Value.Key);
                            myBoxLightModel.myLightMesh.myEffect.CurrentTechnique =
                                             myBoxLightModel.myLightMesh.myEffect.Techniques[mySpotLightTechniquesShadowedTexturedLogESM[tAttenuationIndex]];
                        }
                        else
                        {
                            myBoxLightModel.myLightMesh.myEffect.CurrentTechnique =
                                 myBoxLightModel.myLightMesh.myEffect.Techniques[mySpotLightTechniquesShadowedLogESM[tAttenuationIndex]];
                        }
                    }
                    else
                    {
                        if (myBoxLightModel.myShadowedSpotLightDictionarys[tAttenuationIndex][i].Value.Key != null)
                        {
                            myBoxLightModel.LightProjectionTexture.SetValue(myBoxLightModel.myShadowedSpotLightDictionarys[tAttenuationIndex][i].Value.Key);
                            myBoxLightModel.myLightMesh.myEffect.CurrentTechnique =
                                             myBoxLightModel.myLightMesh.myEffect.Techniques[mySpotLightTechniquesShadowedTextured[tAttenuationIndex]];
                        }
                        else
                        {


                            myBoxLightModel.myLightMesh.myEffect.CurrentTechnique =
                                 myBoxLightModel.myLightMesh.myEffect.Techniques[mySpotLightTechniquesShadowed[tAttenuationIndex]];

                        }
                    }



                    RenderSpotLightsSingle(
                        mySpotLightTechniquesShadowed[tAttenuationIndex],
                        myBoxLightModel,
                        myBoxLightModel.myShadowedSpotLightDictionarys[tAttenuationIndex][i].Value.Value,
                        tAttenuationIndex, true, false);
                }
            }
        }







        /// <summary>
        /// First draws clouds whose own BlendState is BlendState.Additive, with specialAdd on the
        /// device. Then it draws clouds using BlendState.NonPremultiplied with that state on the
        /// device. The device is left in NonPremultiplied afterwards.
        /// </summary>
        public void RenderParticlesAdd(Texture2D aDepthBuffer)
        {
            Core.Instance.myDevice.BlendState = specialAdd;
            for (int i = 0; i < myParticleClouds.Count; i++)
            {
                // The cloud's own state only selects the cloud here; the device state it is drawn
                // with is specialAdd, not Additive.
                if (myParticleClouds[i].myEmittorData.myParticleData.BlendState == BlendState.Additive)
                {
                    myParticleClouds[i].Draw(
                        aDepthBuffer,
                            myCameraData.myToViewSpaceTransform,
                            myCameraData.myToProjectionTransformSpace);

                }
            }
            Core.Instance.myDevice.BlendState = BlendState.NonPremultiplied;

            for (int i = 0; i < myParticleClouds.Count; i++)
            {
                if (myParticleClouds[i].myEmittorData.myParticleData.BlendState == BlendState.NonPremultiplied)
                {
                    myParticleClouds[i].Draw(
                        aDepthBuffer,
                            myCameraData.myToViewSpaceTransform,
                            myCameraData.myToProjectionTransformSpace);

                }
            }

        }

        /// <summary>
        /// Draws only the AlphaBlend clouds and leaves the device in AlphaBlend. A cloud whose
        /// state is none of Additive, NonPremultiplied or AlphaBlend is drawn by neither particle
        /// method.
        /// </summary>
        public void RenderParticlesBlend(Texture2D aDepthBuffer)
        {
            Core.Instance.myDevice.BlendState = BlendState.AlphaBlend;
            for (int i = 0; i < myParticleClouds.Count; i++)
            {
                if (myParticleClouds[i].myEmittorData.myParticleData.BlendState == BlendState.AlphaBlend)
                {
                    myParticleClouds[i].Draw(
                        aDepthBuffer,
                            myCameraData.myToViewSpaceTransform,
                            myCameraData.myToProjectionTransformSpace);

                }
            }
        }

        /// <summary>
        /// Directional lights are kept as raw instances rather than processed into a light model.
        /// AddLight fills this list and Clear empties it.
        /// </summary>
        public List<LightInstance> myProcessedDirectionalLights = new List<LightInstance>();


        /// <summary>
        /// Only the first directional light in the list is drawn, as one full-screen pass; any
        /// further entries are not drawn here.
        /// </summary>
        public void RenderDirectionalLights()
        {
            if (myProcessedDirectionalLights.Count > 0)
            {
                myFullScreenEffect.CurrentTechnique = myFullScreenEffect.Techniques["RenderDirectionalLight"];

                // TransformNormal ignores translation, so the world direction is only rotated into
                // view space.
                myFullScreenEffect.Parameters["LightDirection"].SetValue(
                    Vector3.TransformNormal(myProcessedDirectionalLights[0].myDirection, myCameraData.myToViewSpaceTransform));
                myFullScreenEffect.Parameters["LightColor"].SetValue(myProcessedDirectionalLights[0].myLightData.myColor);


                // Only pass 0 of the technique is applied.
                myFullScreenEffect.CurrentTechnique.Passes[0].Apply();
                myFullScreenHelper.Render(false);
            }
        }





        public void InitLists()
        {
            myEnviromentTargetWrapper.UpdateLists();
        }

        /// <summary>
        /// Resets all per-frame content: the environment lists, all five light models, directional
        /// lights, particles and streaks. The instance vertex buffers are kept, so their grown
        /// capacity carries into the next frame.
        /// </summary>
        public void Clear()
        {
            myEnviromentTargetWrapper.Clear();
            myPointLightModel.Clear();
            myBoxLightModel.Clear();
            myHemiSphereLightModel.Clear();
            mySpotLightModel.Clear();
            myVPLLightModel.Clear();
            myProcessedDirectionalLights.Clear();
            myParticleClouds.Clear();
            myCurrentCount = 0;
            myStreakSegments.Clear();
        }

        public void SetEnvironment(Enviroment aEnvironment)
        {
            myEnviromentTargetWrapper.SetEnvironment(aEnvironment);
        }

        public void AddStreakSegment(StreakSegment aSegment)
        {
            myStreakSegments.Add(aSegment);
        }

        public void AddSkinnedObject(ModelNode aObject, ReadOnlyCollection<Matrix> someBoneMatrixes, ref Vector4 aTint, float aSubstanceTint)
        {
            myEnviromentTargetWrapper.AddSkinnedObject(aObject, someBoneMatrixes, ref aTint, aSubstanceTint);
        }

        public void AddModel(Model_Mesh aModelMesh, ref Matrix aMatrix, ref Vector4 aTint, float aSubstanceTint)
        {
            myEnviromentTargetWrapper.AddModel(aModelMesh, ref aMatrix, ref aTint, aSubstanceTint);
        }

        public void AddDecal(Model_Mesh aModelMesh, ref Matrix aMatrix, ref Matrix InverseMatrix, ref Vector4 aTint)
        {
            myEnviromentTargetWrapper.AddDecal(aModelMesh, ref aMatrix, ref InverseMatrix, ref aTint);
        }

        /// <summary>
        /// Routes a light to its model by type. Shadow casters register their shadow manager with
        /// the logic renderer and pass it on, so the model can file the light under it; other
        /// lights pass null. The current camera transforms are read at this call, so SetCameraData
        /// must come first. Light types other than the five handled here are ignored.
        /// </summary>
        public void AddLight(LightInstance aLightInstance)
        {
            if (aLightInstance.myLightData.myLightType == LightType.POINT_LIGHT)
            {
                if (aLightInstance.myCastsShadowFlag)
                {
                    Core.Instance.myLogicRenderer.AddActiveShadowManager(aLightInstance.myShadowManager);
                    myPointLightModel.AddPointInstance(aLightInstance, ref myCameraData.myToViewSpaceTransform, aLightInstance.myShadowManager);
                }
                else
                {
                    myPointLightModel.AddPointInstance(aLightInstance, ref myCameraData.myToViewSpaceTransform, null);
                }
            }
            else if (aLightInstance.myLightData.myLightType == LightType.SPOT_LIGHT)
            {
                if (aLightInstance.myCastsShadowFlag)
                {
                    Core.Instance.myLogicRenderer.AddActiveShadowManager(aLightInstance.myShadowManager);
                    mySpotLightModel.AddSpotInstance(aLightInstance, ref myCameraData.myToViewSpaceTransform, ref myCameraData.myViewToWorldTransform, aLightInstance.myShadowManager);
                }
                else
                {
                    mySpotLightModel.AddSpotInstance(aLightInstance, ref myCameraData.myToViewSpaceTransform, ref myCameraData.myViewToWorldTransform,null);
                }
            }
            else if (aLightInstance.myLightData.myLightType == LightType.HEMISPHERE_LIGHT)
            {
                if (aLightInstance.myCastsShadowFlag)
                {
                    Core.Instance.myLogicRenderer.AddActiveShadowManager(aLightInstance.myShadowManager);
                    myHemiSphereLightModel.AddPointInstance(aLightInstance, ref myCameraData.myToViewSpaceTransform, aLightInstance.myShadowManager);
                }
                else
                {
                    myHemiSphereLightModel.AddPointInstance(aLightInstance, ref myCameraData.myToViewSpaceTransform, null);
                }

            }
            else if (aLightInstance.myLightData.myLightType == LightType.BOX_LIGHT)
            {
                if (aLightInstance.myCastsShadowFlag)
                {

                    Core.Instance.myLogicRenderer.AddActiveShadowManager(aLightInstance.myShadowManager);

                    myBoxLightModel.AddSpotInstance(aLightInstance, ref myCameraData.myToViewSpaceTransform, ref myCameraData.myViewToWorldTransform, aLightInstance.myShadowManager);
                }
                else
                {
 
                    myBoxLightModel.AddSpotInstance(aLightInstance, ref myCameraData.myToViewSpaceTransform, ref myCameraData.myViewToWorldTransform, null);
                }
            }
            else if (aLightInstance.myLightData.myLightType == LightType.DIRECTIONAL_LIGHT)
            {
                // Directional lights take no shadow path here, even when flagged as casting
                // shadows.
                myProcessedDirectionalLights.Add(aLightInstance);
            }
        }

        /// <summary>
        /// Reads the current view transform, so it is called after SetCameraData like AddLight.
        /// </summary>
        public void AddVPLLight(VPL aVPLLightInstance)
        {
            myVPLLightModel.AddVPLInstance(aVPLLightInstance, ref myCameraData.myToViewSpaceTransform);
        }

        public void AddParticleCloud(ParticleCloud aParticleCloud)
        {
            myParticleClouds.Add(aParticleCloud);
        }

        /// <summary>
        /// Default helper used by the parameterless Render and by RenderSkinned.
        /// </summary>
        NormalRenderHelper myRenderHelper;
        public ZPrePassRenderHelper myZPreePassRenderHelper;
        /// <summary>
        /// Holds the environment's model, skinned-object and decal lists; every geometry Add call
        /// and every geometry Render call goes through it.
        /// </summary>
        EnvironmentRenderTargetWrapper myEnviromentTargetWrapper;



        /// <summary>
        /// Works with any helper; Setup with this frame's camera must come before the wrapper's
        /// Render.
        /// </summary>
        public void Render(RenderHelper aRenderHelper)
        {
            aRenderHelper.Setup(ref myCameraData);
            myEnviromentTargetWrapper.Render(aRenderHelper);
        }

        public void Render()
        {
            myRenderHelper.Setup(ref myCameraData);
            myEnviromentTargetWrapper.Render(myRenderHelper);
        }

        /// <summary>
        /// Draws only the skinned objects through the wrapper, using the default helper.
        /// </summary>
        public void RenderSkinned()
        {
            myRenderHelper.Setup(ref myCameraData);
            myEnviromentTargetWrapper.RenderSkinned(myRenderHelper);
        }


        /// <summary>
        /// The depth target is set on every call before Setup, and aDecalTypeMask is passed
        /// straight through to the wrapper.
        /// </summary>
        public void RenderDecals(RenderTarget2D aDepthTarget, int aDecalTypeMask)
        {
            myDecalRenderHelper.SetDepthBuffer(aDepthTarget);
            myDecalRenderHelper.Setup(ref myCameraData);
            myEnviromentTargetWrapper.RenderDecals(myDecalRenderHelper, aDecalTypeMask);
        }

        /// <summary>
        /// Fluid decals use their own helper and a fixed mask of 0.
        /// </summary>
        public void RenderDecalsFluids(RenderTarget2D aDepthTarget)
        {
            myFluidsDecalRenderHelper.SetDepthBuffer(aDepthTarget);
            myFluidsDecalRenderHelper.Setup(ref myCameraData);
            myEnviromentTargetWrapper.RenderDecals(myFluidsDecalRenderHelper, 0);
        }


        
    }
}
