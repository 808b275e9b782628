/*
 * Turns a light's reflective shadow map into a list of virtual point lights (VPLs). GenerateFlux
 * handles a single map and GenerateFluxDP handles the two hemispheres of a dual-paraboloid map.
 * Each first shrinks the depth, normal and flux render targets on the GPU, reads them back, and
 * groups neighbouring texels with matching normal, hue and depth into flux samples.
 * ReduceFluxSamples then merges the samples, CreateSampleElipsoids rescales them so their combined
 * luminance matches the light's, and GenerateVPLs turns them into oriented ellipsoid VPLs, which
 * can be drawn as debug spheres. Downscaled targets are created on every call and disposed once
 * they have been read back.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using Nemesis3DCommon;
using Nemesis3D.Effects;
using Nemesis3D.Shadows;

namespace Nemesis3D
{
    /// <summary>
    /// Apart from the tuning fields, no state is kept between calls; each step passes its results
    /// to the next through arguments, out parameters and the sample list.
    /// </summary>
    public class VPLBaker
    {
        PostProcessRenderer myPostProcess;
        /// <summary>
        /// Sphere mesh fetched once in the constructor; only RenderPixelLights draws it.
        /// </summary>
        Model_Mesh myVPLModel;
        
        /// <summary>
        /// Minimum dot product between two sample normals for ReduceFluxSamples to consider merging
        /// them; 0.8 allows roughly 37 degrees between them.
        /// </summary>
        public float NormalMergeCutOff = 0.8f;
        /// <summary>
        /// Upper bound on GetFluxDifferance between two sample colours for a merge; it compares hue
        /// only, not brightness.
        /// </summary>
        public float FluxMergeCutOff = 0.1f;
        /// <summary>
        /// Upper bound on the difference in myDepth between merge candidates. In the single-map
        /// path myDepth is light-view Z; in the dual-paraboloid path it is the distance from the
        /// light.
        /// </summary>
        public float ZMergeCutOff = 0.5f;
        /// <summary>
        /// Merge radius in world units: the nearest qualifying sample must lie closer than this.
        /// Closer than a fifth of it (0.4 by default), the colours are averaged instead of summed.
        /// </summary>
        public float DistanceCutOff = 2.0f; 
        /// <summary>
        /// GenerateVPLs drops any sample whose rescaled luminance is not above this value.
        /// </summary>
        public float MinimumLuminancevalue = 0.1f;
        /// <summary>
        /// Luminance at which a VPL's reach ends. It sets each ellipsoid's size in
        /// CreateSampleElipsoids and is copied into VPL.myCutOffValue.
        /// </summary>
        public float ElipseLuminanceThresHold = 0.001f;
        /// <summary>
        /// Extra multiplier on the normalisation that CreateSampleElipsoids applies to every sample
        /// colour.
        /// </summary>
        public float VPLStrengthAdjustment = 1f;

        /// <summary>
        /// Rec. 709 luminance weights; a dot product with a linear RGB colour gives its perceived
        /// brightness.
        /// </summary>
        private Vector3 Luminance = new Vector3(0.2125f, 0.7154f, 0.0721f);

        /// <summary>
        /// Keeps the post-process renderer that runs every downsampling pass.
        /// </summary>
        public VPLBaker(PostProcessRenderer aPostprocess)
        {
            myPostProcess = aPostprocess;
            myVPLModel = ModelFactory.GetVPLSphere().myMesh;
        }

        /// <summary>
        /// One cluster of reflective-shadow-map texels, carried from sampling through merging to
        /// VPL creation. Being a struct, each list entry must be copied out, edited and written
        /// back.
        /// </summary>
        private struct FluxSample : IComparable<FluxSample>
        {
            /// <summary>
            /// Position in texels of the downscaled buffer the sample came from; only the world
            /// position and depth are derived from it.
            /// </summary>
            public Vector2 myPosition;
            public Vector3 myNormal;
            /// <summary>
            /// Sum of the flux of the texels folded into this sample; rescaled to the light's
            /// strength before VPLs are built.
            /// </summary>
            public Vector3 myColor;

            /// <summary>
            /// World-space point the VPL is placed at.
            /// </summary>
            public Vector3 myWorldPosition;

            /// <summary>
            /// Per-axis ellipsoid proportions; multiplied by myScaleSize to give the VPL's scale.
            /// </summary>
            public Vector3 myScaleBounds;

            public float myDepth;
            public float myScaleSize;
            public float myLuminance;
            /// <summary>
            /// How far, as a fraction of myScaleSize, the ellipsoid centre is pushed along the
            /// normal.
            /// </summary>
            public float myLightDirCenterOffset;

            /// <summary>
            /// Orders by luminance, ascending; ReduceFluxSamples reverses the sorted list so the
            /// brightest sample comes first.
            /// </summary>
            public int CompareTo(FluxSample obj)
            {
                float d1 = Vector3.Dot(myColor, Luminance);
                float d2 = Vector3.Dot(obj.myColor, Luminance);

                return d1.CompareTo(d2);
            }

            /// <summary>
            /// A separate static copy of the weights, because a nested struct cannot read the outer
            /// class's instance field.
            /// </summary>
            private static Vector3 Luminance = new Vector3(0.2125f, 0.7154f, 0.0721f);
        }

        /// <summary>
        /// Luminance of a colour; for example, pure white gives 1.0 and pure red gives 0.2125.
        /// </summary>
        private float Intensity(Color aColor)
        {
            return Vector3.Dot(aColor.ToVector3(), Luminance);
        }

        /// <summary>
        /// Unit-length colour direction, so colours of the same hue but different brightness
        /// compare equal: (255,0,0) and (128,0,0) both give (1,0,0).
        /// </summary>
        private Vector3 GiveRawColor(Color aColor)
        {
            return Vector3.Normalize(aColor.ToVector3() / Intensity(aColor));
        }

        private Vector3 GiveRawColor(Vector3 aColor)
        {
            return Vector3.Normalize(aColor / Vector3.Dot(aColor, Luminance));
        }

        /// <summary>
        /// Hue difference: the absolute difference of the two unit colour directions, weighted by
        /// luminance. Red against green gives 0.2125 + 0.7154 = 0.9279, and identical hues give 0.
        /// A black second colour returns 0 at once, which passes every caller's "less than" test.
        /// </summary>
        private float GetFluxDifferance(Color aColor, Color aSecondaryColor)
        {
            if (aSecondaryColor.ToVector3().LengthSquared() == 0)
            {
                return 0f;
            }

            Vector3 colorA = GiveRawColor(aColor);
            Vector3 colorB = GiveRawColor(aSecondaryColor);
            Vector3 differance = colorA - colorB;        

            differance.X = Math.Abs(differance.X);
            differance.Y = Math.Abs(differance.Y);
            differance.Z = Math.Abs(differance.Z);

            return Vector3.Dot(Luminance, differance);     
        }

        /// <summary>
        /// Vector3 overload, used on merged sample colours in ReduceFluxSamples, with the same
        /// early return for a zero second colour.
        /// </summary>
        private float GetFluxDifferance(Vector3 aColor, Vector3 aSecondaryColor)
        {
            if (aSecondaryColor.LengthSquared() == 0)
            {
                return 0f;
            }

            Vector3 colorA = GiveRawColor(aColor);
            Vector3 colorB = GiveRawColor(aSecondaryColor);
            Vector3 differance = colorA - colorB;

            differance.X = Math.Abs(differance.X);
            differance.Y = Math.Abs(differance.Y);
            differance.Z = Math.Abs(differance.Z);

            return Vector3.Dot(Luminance, differance);
        }

        /// <summary>
        /// Combines two samples, weighting each by its squared colour length. With squared lengths
        /// 4 and 1, the new position lies 0.8 of the way toward the first sample. Colours are
        /// summed, and myDepth and the other fields are kept from the first sample. The caller
        /// decides whether to overwrite the summed colour.
        /// </summary>
        private FluxSample Merge(FluxSample aSample, FluxSample aSecondSample)
        {
            aSample.myWorldPosition = (aSample.myWorldPosition * aSample.myColor.LengthSquared() + aSecondSample.myWorldPosition * aSecondSample.myColor.LengthSquared()) / (aSample.myColor.LengthSquared() + aSecondSample.myColor.LengthSquared()); ;
            aSample.myPosition = (aSample.myPosition * aSample.myColor.LengthSquared() + aSecondSample.myPosition * aSecondSample.myColor.LengthSquared()) / (aSample.myColor.LengthSquared() + aSecondSample.myColor.LengthSquared()); ;
            aSample.myNormal = Vector3.Normalize(aSample.myNormal * aSample.myColor.LengthSquared() + aSecondSample.myNormal * aSecondSample.myColor.LengthSquared());
            aSample.myColor = aSample.myColor + aSecondSample.myColor;
            return aSample;
        }

        /// <summary>
        /// Turns a texel position plus stored depth back into a world position by inverting the
        /// light's view-projection. aSize is used for both axes, so the buffer is treated as
        /// square.
        /// </summary>
        Vector3 ProjectToWorld(Vector2 aPosition, int aSize, float aZ, ShadowManager aShadowManager)
        {
            Vector4 position = Vector4.Zero;
            position.X = aPosition.X;
            position.Y = aPosition.Y;
            position.Z = aZ;
            position.W = 1;

            position.X = position.X / aSize;
            position.Y = position.Y / aSize;
            // Maps texels to clip space: with aSize 16, texel (4,4) gives x = 0.25*2-1 = -0.5 and
            // y = (1-0.25)*2-1 = 0.5. The y axis is flipped because texel rows run downward.
            position.X = position.X * 2 - 1;
            position.Y = (1f - position.Y) * 2 - 1;
            Matrix light = aShadowManager.myShadowToRenderSetup.myToShadowSpaceViewProjection;
            // Inverted on every call, once per flux sample.
            light = Matrix.Invert(light);

            Vector4 result = Vector4.Transform(position, light);
            // Perspective divide; without it the point would still be in homogeneous coordinates.
            result = result / result.W;
            Vector3 pos = Vector3.Zero;
            pos.X = result.X;
            pos.Y = result.Y;
            pos.Z = result.Z;
            return pos;
        }

        /// <summary>
        /// Same unprojection, but through the inverse of the projection alone, so the result is in
        /// the light's view space; its Z is used as sample depth.
        /// </summary>
        Vector3 ProjectToLightView(Vector2 aPosition, int aSize, float aZ, ShadowManager aShadowManager)
        {
            Vector4 position = Vector4.Zero;
            position.X = aPosition.X;
            position.Y = aPosition.Y;
            position.Z = aZ;
            position.W = 1;

            position.X = position.X / aSize;
            position.Y = position.Y / aSize;
            position.X = position.X * 2 - 1;
            position.Y = (1f - position.Y) * 2 - 1;
            Matrix light = aShadowManager.myShadowToRenderSetup.myShadowSpaceProjection;
            light = Matrix.Invert(light);

            Vector4 result = Vector4.Transform(position, light);
            result = result / result.W;
            Vector3 pos = Vector3.Zero;
            pos.X = result.X;
            pos.Y = result.Y;
            pos.Z = result.Z;
            return pos;
        }

        /// <summary>
        /// Draws every VPL as a sphere through the debug renderer, tinted with its unit colour
        /// direction so that brightness does not affect the tint.
        /// </summary>
        public void RenderPixelLights(List<VPL> aVPLList, bool aUseRealSizeFlag)
        {
            for (int i = 0; i < aVPLList.Count; ++i)
            {
                Vector3 normalizedColor = Vector3.Normalize(aVPLList[i].myColor);
                Vector4 color = new Vector4();
                color.X = normalizedColor.X;
                color.Y = normalizedColor.Y;
                color.Z = normalizedColor.Z;
                // Low alpha, so overlapping spheres stay see-through.
                color.W = 0.05f;
                Matrix scaleMatrix;
                if (!aUseRealSizeFlag)
                {
                    // Without aUseRealSizeFlag the ellipsoid is shrunk to 3% so it shows as a
                    // small marker; scaling by 1 keeps the real size.
                    scaleMatrix = aVPLList[i].myToWorldMatrix * Matrix.CreateScale(0.03f);
                }
                else
                {
                    scaleMatrix = aVPLList[i].myToWorldMatrix * Matrix.CreateScale(1f);
                }
                // Overwrites the translation with the VPL position, so the sphere sits on the
                // surface point rather than at the ellipsoid centre that GenerateVPLs offsets
                // along the normal.
                scaleMatrix.Translation = aVPLList[i].myPosition;
                Core.Instance.myLogicRenderer.myDebugRenderer.RenderDebug(myVPLModel, scaleMatrix, color);
            }
        }

        /// <summary>
        /// Shrinks the single-map flux, normal and depth targets four times by half on the GPU and
        /// returns the smallest level of each. The caller owns the three returned targets and must
        /// dispose them.
        /// </summary>
        private void GenerateDownScaledBuffers(RenderTarget2D aInDepthTarget, RenderTarget2D aInNormalTarget, RenderTarget2D aInFluxTarget, out RenderTarget2D aDepthTarget, out RenderTarget2D aNormalTarget, out RenderTarget2D aFluxTarget, Texture aProjectedTexture)
        {
            RenderTarget2D fluxTarget = aInFluxTarget;
            RenderTarget2D normalTarget = aInNormalTarget;
            RenderTarget2D depthTarget = aInDepthTarget;


            // The blend state is saved and forced to Opaque so the passes overwrite the targets
            // instead of blending; it is restored afterward.
            BlendState storestate = Core.Instance.myDevice.BlendState;
            Core.Instance.myDevice.BlendState = BlendState.Opaque;
            // Each level halves the previous one with integer division: 512 gives 256, 128, 64 and
            // 32, and an odd width such as 100 gives 50, 25, 12 and 6.
            RenderTarget2D FluxHalf = new RenderTarget2D(Core.Instance.myDevice, fluxTarget.Width / 2, fluxTarget.Height / 2, false, SurfaceFormat.Color, DepthFormat.None);
            RenderTarget2D FluxHalfHalf = new RenderTarget2D(Core.Instance.myDevice, FluxHalf.Width / 2, FluxHalf.Height / 2, false, SurfaceFormat.Color, DepthFormat.None);
            RenderTarget2D FluxHalfHalfHalf = new RenderTarget2D(Core.Instance.myDevice, FluxHalfHalf.Width / 2, FluxHalfHalf.Height / 2, false, SurfaceFormat.Color, DepthFormat.None);
            RenderTarget2D FluxHalfHalfHalfHalf = new RenderTarget2D(Core.Instance.myDevice, FluxHalfHalfHalf.Width / 2, FluxHalfHalfHalf.Height / 2, false, SurfaceFormat.Color, DepthFormat.None);

            RenderTarget2D prev = new RenderTarget2D(Core.Instance.myDevice, Core.Instance.myDevice.PresentationParameters.BackBufferWidth, Core.Instance.myDevice.PresentationParameters.BackBufferHeight, false, SurfaceFormat.Color, DepthFormat.None);

            RenderTarget2D fluxTargetModulated;
            
            // With a projected texture, such as the spot light texture passed in by GenerateFlux,
            // the flux is multiplied by it first, so only projected light becomes samples.
            if (aProjectedTexture != null)
            {
                fluxTargetModulated = new RenderTarget2D(Core.Instance.myDevice, fluxTarget.Width, fluxTarget.Height, false, SurfaceFormat.Color, DepthFormat.None);
                myPostProcess.ProcessDual(fluxTargetModulated, fluxTarget, aProjectedTexture, "PostProcessMultiply", false);
            }
            else
            {
                fluxTargetModulated = fluxTarget;
            }

            // Flux uses the downsample technique; normals and depth below go through "RenderPoint"
            // instead.
            myPostProcess.Process(FluxHalf, fluxTargetModulated, "PostProcessDownSample2x2", false);
            myPostProcess.Process(FluxHalfHalf, FluxHalf, "PostProcessDownSample2x2", true);
            myPostProcess.Process(FluxHalfHalfHalf, FluxHalfHalf, "PostProcessDownSample2x2", true);
            myPostProcess.Process(FluxHalfHalfHalfHalf, FluxHalfHalfHalf, "PostProcessDownSample2x2", true);


            // Normal levels take their sizes from the flux chain, so all three chains match texel
            // for texel and share one address in GenerateFluxSamples.
            RenderTarget2D NormalHalf = new RenderTarget2D(Core.Instance.myDevice, fluxTarget.Width / 2, fluxTarget.Height / 2, false, SurfaceFormat.Color, DepthFormat.None);
            RenderTarget2D NormalHalfHalf = new RenderTarget2D(Core.Instance.myDevice, FluxHalf.Width / 2, FluxHalf.Height / 2, false, SurfaceFormat.Color, DepthFormat.None);
            RenderTarget2D NormalHalfHalfHalf = new RenderTarget2D(Core.Instance.myDevice, FluxHalfHalf.Width / 2, FluxHalfHalf.Height / 2, false, SurfaceFormat.Color, DepthFormat.None);
            RenderTarget2D NormalHalfHalfHalfHalf = new RenderTarget2D(Core.Instance.myDevice, FluxHalfHalfHalf.Width / 2, FluxHalfHalfHalf.Height / 2, false, SurfaceFormat.Color, DepthFormat.None);

            myPostProcess.Process(NormalHalf, normalTarget, "RenderPoint", true);
            myPostProcess.Process(NormalHalfHalf, NormalHalf, "RenderPoint", true);
            myPostProcess.Process(NormalHalfHalfHalf, NormalHalfHalf, "RenderPoint", true);
            myPostProcess.Process(NormalHalfHalfHalfHalf, NormalHalfHalfHalf, "RenderPoint", true);

            // Depth uses a single-float format so that GenerateFluxSamples can read it back with
            // GetData<float>.
            RenderTarget2D DepthHalf = new RenderTarget2D(Core.Instance.myDevice, fluxTarget.Width / 2, fluxTarget.Height / 2, false, SurfaceFormat.Single, DepthFormat.None);
            RenderTarget2D DepthHalfHalf = new RenderTarget2D(Core.Instance.myDevice, FluxHalf.Width / 2, FluxHalf.Height / 2, false, SurfaceFormat.Single, DepthFormat.None);
            RenderTarget2D DepthHalfHalfHalf = new RenderTarget2D(Core.Instance.myDevice, FluxHalfHalf.Width / 2, FluxHalfHalf.Height / 2, false, SurfaceFormat.Single, DepthFormat.None);
            RenderTarget2D DepthHalfHalfHalfHalf = new RenderTarget2D(Core.Instance.myDevice, FluxHalfHalfHalf.Width / 2, FluxHalfHalfHalf.Height / 2, false, SurfaceFormat.Single, DepthFormat.None);

            myPostProcess.Process(DepthHalf, depthTarget, "RenderPoint", true);
            myPostProcess.Process(DepthHalfHalf, DepthHalf, "RenderPoint", true);
            myPostProcess.Process(DepthHalfHalfHalf, DepthHalfHalf, "RenderPoint", true);
            myPostProcess.Process(DepthHalfHalfHalfHalf, DepthHalfHalfHalf, "RenderPoint", true);


            Core.Instance.myDevice.BlendState = storestate;
            Core.Instance.myDevice.SetRenderTarget(prev);

            // Levels one to three are disposed here; the fourth level of each chain is handed out.
            FluxHalf.Dispose();
            FluxHalfHalf.Dispose();
            FluxHalfHalfHalf.Dispose();
            NormalHalf.Dispose();
            NormalHalfHalf.Dispose();
            NormalHalfHalfHalf.Dispose();
            DepthHalf.Dispose();
            DepthHalfHalf.Dispose();
            DepthHalfHalfHalf.Dispose();
            // The modulated target is disposed only when it was created here, never the caller's
            // flux target.
            if (fluxTargetModulated != fluxTarget)
            {
                fluxTargetModulated.Dispose();
            }

            aDepthTarget = DepthHalfHalfHalfHalf;
            aNormalTarget = NormalHalfHalfHalfHalf;
            aFluxTarget = FluxHalfHalfHalfHalf;
        }

        /// <summary>
        /// Dual-paraboloid variant: it adds a view-space chain and applies no projected texture. It
        /// returns the third level (1/8 size, so 512 gives 64) of each chain, and the caller owns
        /// and disposes those four.
        /// </summary>
        private void GenerateDownScaledBuffersDP(RenderTarget2D aInDepthTarget, RenderTarget2D aInNormalTarget, RenderTarget2D aInFluxTarget, RenderTarget2D aInViewSpaceTarget, out RenderTarget2D aDepthTarget, out RenderTarget2D aNormalTarget, 
            out RenderTarget2D aFluxTarget, out RenderTarget2D aViewSpaceTarget)
        {
            RenderTarget2D fluxTarget = aInFluxTarget;
            RenderTarget2D normalTarget = aInNormalTarget;
            RenderTarget2D depthTarget = aInDepthTarget;


            BlendState storestate = Core.Instance.myDevice.BlendState;
            Core.Instance.myDevice.BlendState = BlendState.Opaque;
            RenderTarget2D FluxHalf = new RenderTarget2D(Core.Instance.myDevice, fluxTarget.Width / 2, fluxTarget.Height / 2, false, SurfaceFormat.Color, DepthFormat.None);
            RenderTarget2D FluxHalfHalf = new RenderTarget2D(Core.Instance.myDevice, FluxHalf.Width / 2, FluxHalf.Height / 2, false, SurfaceFormat.Color, DepthFormat.None);
            RenderTarget2D FluxHalfHalfHalf = new RenderTarget2D(Core.Instance.myDevice, FluxHalfHalf.Width / 2, FluxHalfHalf.Height / 2, false, SurfaceFormat.Color, DepthFormat.None);
            RenderTarget2D FluxHalfHalfHalfHalf = new RenderTarget2D(Core.Instance.myDevice, FluxHalfHalfHalf.Width / 2, FluxHalfHalfHalf.Height / 2, false, SurfaceFormat.Color, DepthFormat.None);

            RenderTarget2D prev = new RenderTarget2D(Core.Instance.myDevice, Core.Instance.myDevice.PresentationParameters.BackBufferWidth, Core.Instance.myDevice.PresentationParameters.BackBufferHeight, false, SurfaceFormat.Color, DepthFormat.None);

            // Flux here uses the "PostProcessDownSample2x2Normal" technique rather than the one in
            // the single-map path.
            myPostProcess.Process(FluxHalf, fluxTarget, "PostProcessDownSample2x2Normal", false);
            myPostProcess.Process(FluxHalfHalf, FluxHalf, "PostProcessDownSample2x2Normal", true);
            myPostProcess.Process(FluxHalfHalfHalf, FluxHalfHalf, "PostProcessDownSample2x2Normal", true);
            myPostProcess.Process(FluxHalfHalfHalfHalf, FluxHalfHalfHalf, "PostProcessDownSample2x2Normal", true);


            RenderTarget2D NormalHalf = new RenderTarget2D(Core.Instance.myDevice, fluxTarget.Width / 2, fluxTarget.Height / 2, false, SurfaceFormat.Color, DepthFormat.None);
            RenderTarget2D NormalHalfHalf = new RenderTarget2D(Core.Instance.myDevice, FluxHalf.Width / 2, FluxHalf.Height / 2, false, SurfaceFormat.Color, DepthFormat.None);
            RenderTarget2D NormalHalfHalfHalf = new RenderTarget2D(Core.Instance.myDevice, FluxHalfHalf.Width / 2, FluxHalfHalf.Height / 2, false, SurfaceFormat.Color, DepthFormat.None);
            RenderTarget2D NormalHalfHalfHalfHalf = new RenderTarget2D(Core.Instance.myDevice, FluxHalfHalfHalf.Width / 2, FluxHalfHalfHalf.Height / 2, false, SurfaceFormat.Color, DepthFormat.None);

            myPostProcess.Process(NormalHalf, normalTarget, "RenderPoint", true);
            myPostProcess.Process(NormalHalfHalf, NormalHalf, "RenderPoint", true);
            myPostProcess.Process(NormalHalfHalfHalf, NormalHalfHalf, "RenderPoint", true);
            myPostProcess.Process(NormalHalfHalfHalfHalf, NormalHalfHalfHalf, "RenderPoint", true);

            RenderTarget2D DepthHalf = new RenderTarget2D(Core.Instance.myDevice, fluxTarget.Width / 2, fluxTarget.Height / 2, false, SurfaceFormat.Single, DepthFormat.None);
            RenderTarget2D DepthHalfHalf = new RenderTarget2D(Core.Instance.myDevice, FluxHalf.Width / 2, FluxHalf.Height / 2, false, SurfaceFormat.Single, DepthFormat.None);
            RenderTarget2D DepthHalfHalfHalf = new RenderTarget2D(Core.Instance.myDevice, FluxHalfHalf.Width / 2, FluxHalfHalf.Height / 2, false, SurfaceFormat.Single, DepthFormat.None);
            RenderTarget2D DepthHalfHalfHalfHalf = new RenderTarget2D(Core.Instance.myDevice, FluxHalfHalfHalf.Width / 2, FluxHalfHalfHalf.Height / 2, false, SurfaceFormat.Single, DepthFormat.None);

            myPostProcess.Process(DepthHalf, depthTarget, "RenderPoint", true);
            myPostProcess.Process(DepthHalfHalf, DepthHalf, "RenderPoint", true);
            myPostProcess.Process(DepthHalfHalfHalf, DepthHalfHalf, "RenderPoint", true);
            myPostProcess.Process(DepthHalfHalfHalfHalf, DepthHalfHalfHalf, "RenderPoint", true);

            // The view-space chain is sized like the flux chain so its texels line up with the
            // other buffers in GenerateFluxSamplesDP.
            RenderTarget2D FluxHalf2 = new RenderTarget2D(Core.Instance.myDevice, fluxTarget.Width / 2, fluxTarget.Height / 2, false, SurfaceFormat.Color, DepthFormat.None);
            RenderTarget2D FluxHalfHalf2 = new RenderTarget2D(Core.Instance.myDevice, FluxHalf.Width / 2, FluxHalf.Height / 2, false, SurfaceFormat.Color, DepthFormat.None);
            RenderTarget2D FluxHalfHalfHalf2 = new RenderTarget2D(Core.Instance.myDevice, FluxHalfHalf.Width / 2, FluxHalfHalf.Height / 2, false, SurfaceFormat.Color, DepthFormat.None);
            RenderTarget2D FluxHalfHalfHalfHalf2 = new RenderTarget2D(Core.Instance.myDevice, FluxHalfHalfHalf.Width / 2, FluxHalfHalfHalf.Height / 2, false, SurfaceFormat.Color, DepthFormat.None);

            myPostProcess.Process(FluxHalf2, aInViewSpaceTarget, "RenderPoint", true);
            myPostProcess.Process(FluxHalfHalf2, FluxHalf2, "RenderPoint", true);
            myPostProcess.Process(FluxHalfHalfHalf2, FluxHalfHalf2, "RenderPoint", true);
            myPostProcess.Process(FluxHalfHalfHalfHalf2, FluxHalfHalfHalf2, "RenderPoint", true);


            Core.Instance.myDevice.BlendState = storestate;
            Core.Instance.myDevice.SetRenderTarget(prev);

            // Levels one, two and four are disposed; level three is returned.
            FluxHalf.Dispose();
            FluxHalfHalf.Dispose();
            FluxHalfHalfHalfHalf.Dispose();
            NormalHalf.Dispose();
            NormalHalfHalf.Dispose();
            NormalHalfHalfHalfHalf.Dispose();
            DepthHalf.Dispose();
            DepthHalfHalf.Dispose();
            DepthHalfHalfHalfHalf.Dispose();
            FluxHalf2.Dispose();
            FluxHalfHalf2.Dispose();
            FluxHalfHalfHalfHalf2.Dispose();

            aDepthTarget = DepthHalfHalfHalf;
            aNormalTarget = NormalHalfHalfHalf;
            aFluxTarget = FluxHalfHalfHalf;
            aViewSpaceTarget = FluxHalfHalfHalf2;
        }

        /// <summary>
        /// Reads the downscaled buffers back to the CPU and clusters texels into flux samples.
        /// Scanning row by row, it takes a 2x2 block at each unused texel if all four texels agree
        /// in normal, hue and depth; otherwise it takes the single texel.
        /// </summary>
        private void GenerateFluxSamples(ShadowManager aShadowManager, RenderTarget2D aDepthBuffer, RenderTarget2D aNormalBuffer, RenderTarget2D aFluxBuffer, out List<FluxSample> someFluxSamples)
        {
            List<FluxSample> fluxSamples = new List<FluxSample>();
            Color[] fluxColor = new Color[aFluxBuffer.Width * aFluxBuffer.Height];
            Color[] normalColor = new Color[aFluxBuffer.Width * aFluxBuffer.Height];
            float[] depth = new float[aFluxBuffer.Width * aFluxBuffer.Height];

            // Marks texels already consumed by a sample or too dark to use, so no texel
            // contributes twice.
            bool[] used = new bool[aFluxBuffer.Width * aFluxBuffer.Height];
            for (int i = 0; i < aFluxBuffer.Width * aFluxBuffer.Height; ++i)
            {
                used[i] = false;
            }
            aFluxBuffer.GetData<Color>(fluxColor);
            aNormalBuffer.GetData<Color>(normalColor);
            aDepthBuffer.GetData<float>(depth);

            int maxLenght = 2;

            int totalPixels = 0;
            for (int i = 0; i < aFluxBuffer.Height * aFluxBuffer.Width; ++i)
            {
                // Texels with luminance at or below 0.02 are marked used up front and never start
                // or join a sample.
                if (Intensity(fluxColor[i]) > 0.02f)
                {
                    totalPixels++;
                }
                else
                {
                    used[i] = true;
                }
            }

            for (int y = 0; y < aFluxBuffer.Height; ++y)
            {
                for (int x = 0; x < aFluxBuffer.Width; ++x)
                {
                    int address = y * aFluxBuffer.Width + x;

                    // Flags for the 2x2 candidate block, indexed height*2+width; a false entry
                    // rules that texel out.
                    bool[] testShape = new bool[maxLenght * maxLenght];
                    for (int i = 0; i < maxLenght * maxLenght; ++i)
                    {
                        testShape[i] = false;
                    }

                    if (!used[address])
                    {
                        // The bound stops the block from running past the buffer edge. In the last
                        // row or column the bound is 0, so no cell is tested and that texel yields
                        // no sample. In the second-to-last row or column only 1x1 samples can
                        // form.
                        for (int height = 0; height < Math.Min(maxLenght, aFluxBuffer.Height - y - 1); height++)
                        {
                            for (int width = 0; width < Math.Min(maxLenght, aFluxBuffer.Width - x - 1); width++)
                            {
                                // An already-used neighbour keeps its flag false, so the 2x2 block
                                // fails and the scan falls back to 1x1.
                                if (!used[(address + (height * aFluxBuffer.Width + width))])
                                {
                                    testShape[height * maxLenght + width] = false;
                                    // Normals are stored as colour*2-1. The top-left cell is
                                    // compared with itself, so it passes whenever its decoded
                                    // normal has a squared length over 0.8.
                                    if (Vector3.Dot(normalColor[address].ToVector3() * 2f - Vector3.One, normalColor[(address + (height * aFluxBuffer.Width + width))].ToVector3() * 2f - Vector3.One) > 0.8f)
                                    {
                                        float differance = GetFluxDifferance(fluxColor[address], fluxColor[(address + (height * aFluxBuffer.Width + width))]);
                                        // These thresholds are fixed here, separate from the merge
                                        // fields used by ReduceFluxSamples.
                                        if (differance < 0.05f && Math.Abs(depth[address] - depth[ (address + (height * aFluxBuffer.Width + width))]) < 0.05)
                                        {
                                            testShape[(height * maxLenght + width)] = true;
                                        }
                                    }
                                    else
                                    {
                                        testShape[height * maxLenght + width] = false;
                                    }
                                }
                            }
                        }

                        // Tries the full 2x2 block first and then the single top-left texel; the
                        // first size whose cells are all flagged wins.
                        for (int i = maxLenght; i > 0; --i)
                        {
                            bool breaked = true;
                            for (int height = 0; height < i; ++height)
                            {
                                for (int width = 0; width < i; ++width)
                                {
                                    if (!testShape[(height * maxLenght + width)])
                                    {
                                        breaked = false;
                                    }
                                }
                            }

                            if (breaked == true)
                            {
                                Vector3 color = Vector3.Zero;
                                for (int height = 0; height < i; ++height)
                                {
                                    for (int width = 0; width < i; ++width)
                                    {
                                        // Sums the flux of the taken texels and marks them used,
                                        // so later scan positions skip them.
                                        color += fluxColor[(address + (height * aFluxBuffer.Width + width))].ToVector3();

                                        used[(address + (height * aFluxBuffer.Width + width))] = true;
                                    }
                                }

                                FluxSample sample = new FluxSample();

                                // Integer division places a 2x2 sample at (x+1, y+1) and a 1x1
                                // sample at (x, y); depth is then read at that texel.
                                sample.myPosition = new Vector2(x + i / 2, y + i / 2);
                                sample.myNormal = normalColor[address].ToVector3() * 2.0f - Vector3.One;
                                // Rotates the decoded normal by the light's internalBaseMatrix and
                                // renormalises it; the dual-paraboloid path skips this step.
                                sample.myNormal = Vector3.TransformNormal(sample.myNormal, aShadowManager.myShadowToRenderSetup.myLight.internalBaseMatrix);
                                sample.myNormal = Vector3.Normalize(sample.myNormal);
                                sample.myWorldPosition = ProjectToWorld(sample.myPosition, aFluxBuffer.Width, depth[(int)sample.myPosition.X + (int)sample.myPosition.Y * aFluxBuffer.Width], aShadowManager);
                                // Light-view Z, compared against ZMergeCutOff when merging.
                                sample.myDepth = ProjectToLightView(sample.myPosition, aFluxBuffer.Width, depth[(int)sample.myPosition.X + (int)sample.myPosition.Y * aFluxBuffer.Width], aShadowManager).Z;
                                sample.myColor = color;
                                fluxSamples.Add(sample);
                                // Stops trying smaller sizes once a sample has been taken.
                                break;
                            }
                        }
                    }
                }
            }

            someFluxSamples = fluxSamples;
        }

        /// <summary>
        /// Merges nearby, similar samples until a full pass makes no change. Every merge removes
        /// one entry, so the loop ends after at most Count-1 merges.
        /// </summary>
        private void ReduceFluxSamples(ref List<FluxSample> someSamples)
        {
            // Sorting and then reversing puts the brightest samples first, so they absorb dimmer
            // ones. The list is not re-sorted after merges.
            someSamples.Sort();
            someSamples.Reverse();

            bool change = true;
            while (change == true)
            {
                change = false;
                for (int i = 0; i < someSamples.Count; ++i)
                {
                    // Sentinel distance; a candidate 10000 or more units away is never chosen.
                    float minDist = 10000;
                    int minPos = -1;
                    // Only later indices are searched, so each pair is examined from its earlier,
                    // brighter side.
                    for (int j = i + 1; j < someSamples.Count; ++j)
                    {
                        if (Vector3.Dot(someSamples[i].myNormal, someSamples[j].myNormal) > NormalMergeCutOff)
                        {
                            if (GetFluxDifferance(someSamples[i].myColor, someSamples[j].myColor) < FluxMergeCutOff && Math.Abs(someSamples[i].myDepth - someSamples[j].myDepth) < ZMergeCutOff)
                            {
                                Vector3 diff = someSamples[i].myWorldPosition - someSamples[j].myWorldPosition;
                                if (diff.Length() < minDist)
                                {
                                    minDist = (someSamples[i].myWorldPosition - someSamples[j].myWorldPosition).Length();
                                    minPos = j;
                                }
                            }
                        }
                    }

                    // Merges only the single nearest qualifying sample, and only within
                    // DistanceCutOff.
                    if (minPos != -1 && minDist < DistanceCutOff)
                    {
                        change = true;

                        // Very close pairs are averaged rather than summed: (1,0,0) and (0.6,0,0)
                        // give (0.8,0,0) instead of (1.6,0,0). Position and normal are still
                        // weighted by Merge.
                        if (minDist < (DistanceCutOff / 5f))
                        {
                            Vector3 oldColor = (someSamples[i].myColor + someSamples[minPos].myColor) / 2f;
                            someSamples[i] = Merge(someSamples[i], someSamples[minPos]);
                            FluxSample temp = someSamples[i];
                            temp.myColor = oldColor;
                            someSamples[i] = temp;
                            // minPos is always greater than i, so removing it leaves index i and
                            // the entries before it in place.
                            someSamples.RemoveAt(minPos);
                        }
                        else
                        {
                            someSamples[i] = Merge(someSamples[i], someSamples[minPos]);
                            someSamples.RemoveAt(minPos);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Scales every sample so their combined luminance equals the light's, then gives each
        /// sample an ellipsoid size from its own luminance.
        /// </summary>
        private void CreateSampleElipsoids(ref List<FluxSample> someSamples, LightInstance aLight)
        {
            Vector3 totalFlux = Vector3.Zero;

            for (int i = 0; i < someSamples.Count; ++i)
            {
                totalFlux += someSamples[i].myColor;
            }

            Vector3 LightColor = new Vector3();

            Vector4 fullColor = aLight.GetColor();

            if (aLight.myLightData.myLightType == LightType.SPOT_LIGHT)
            {
                // Spot lights are boosted by the square of their fall-off distance, floored at 1:
                // a fall-off of 10 multiplies the colour by 100.
                fullColor *= Math.Max(1f, aLight.myLightData.myFallOffDistance / 1f) * Math.Max(1, aLight.myLightData.myFallOffDistance / 1f);
            }
            if (aLight.myLightData.myLightType == LightType.POINT_LIGHT)
            {
                // Point lights are boosted by max(1, width/2) * max(1, fallOff/2): width 4 and
                // fall-off 10 give 2*5 = 10.
                fullColor *= Math.Max(1f, aLight.myLightData.myWidth / 2f) * Math.Max(1, aLight.myLightData.myFallOffDistance / 2f);
            }
            

            LightColor.X = fullColor.X;
            LightColor.Y = fullColor.Y;
            LightColor.Z = fullColor.Z;
            // Ratio of the light's luminance to the samples' total luminance. If the light gives 5
            // and the samples sum to 20, every sample is scaled by 0.25, and the scaled samples
            // again sum to 5 (times VPLStrengthAdjustment). With no samples the ratio is never
            // applied.
            float avgLuminance = Vector3.Dot(LightColor * aLight.myLightData.myIntensity, Luminance) / Vector3.Dot(totalFlux, Luminance);

            for (int i = 0; i < someSamples.Count; ++i)
            {
                FluxSample temp = someSamples[i];
                temp.myColor = temp.myColor * (avgLuminance * VPLStrengthAdjustment);
                someSamples[i] = temp;
            }

            for (int i = 0; i < someSamples.Count; ++i)
            {
                FluxSample temp = someSamples[i];
                temp.myLuminance = Vector3.Dot(temp.myColor, Luminance);
                // The radius r at which myLuminance / r² equals ElipseLuminanceThresHold:
                // luminance 0.4 with threshold 0.001 gives sqrt(400) = 20.
                temp.myScaleSize = (float)Math.Sqrt(temp.myLuminance / ElipseLuminanceThresHold);

                // Constant for every sample: (1/3)^(3/4) ≈ 0.4387. The side bound is (1/3)^(1/4) *
                // sqrt(2/3) ≈ 0.6204 and the axial bound is max(0.4387, 0.5613) = 0.5613.
                float fovDirections = (float)Math.Pow((1f / 3f), (3f / 4f));
                float scaleBoundsT = (float)(Math.Pow(fovDirections, (1f / 3f)) * Math.Sqrt(1f - Math.Pow(fovDirections, (4f / 3f))));
                float scaleBoundsZ = (float)Math.Max(fovDirections, 1f - fovDirections);
                temp.myScaleBounds = new Vector3(scaleBoundsT, scaleBoundsT, scaleBoundsZ);

                // The same 0.4387 becomes the centre offset; with myScaleSize 20 the centre sits
                // about 8.77 units out along the normal.
                temp.myLightDirCenterOffset = fovDirections;
                someSamples[i] = temp;
            }
        }

        /// <summary>
        /// Turns every sample bright enough after rescaling into a VPL with an oriented, scaled
        /// ellipsoid transform and a bounding sphere.
        /// </summary>
        void GenerateVPLs(List<FluxSample> someSamples, out List<VPL> someVPLs)
        {
            List<VPL> numberOfVPL = new List<VPL>();

            for (int i = 0; i < someSamples.Count; ++i)
            {
                // Applied to colours already rescaled by CreateSampleElipsoids, so it depends on
                // the light's strength as well as on the sample.
                if (Vector3.Dot(someSamples[i].myColor, Luminance) > MinimumLuminancevalue)
                {
                    VPL newVPL = new VPL();
                    newVPL.myCutOffValue = ElipseLuminanceThresHold;
                    newVPL.myDirection = someSamples[i].myNormal;
                    newVPL.myColor = someSamples[i].myColor;


                    newVPL.myPosition = someSamples[i].myWorldPosition;
                    // Inverting a look-at from the origin toward the normal gives a rotation whose
                    // forward axis is the normal.
                    Matrix lookat = Matrix.Invert(Matrix.CreateLookAt(Vector3.Zero, newVPL.myDirection, Vector3.Up));
                    newVPL.myToWorldMatrix = lookat * Matrix.CreateScale(someSamples[i].myScaleBounds * someSamples[i].myScaleSize);
                    
                    // The ellipsoid centre is pushed off the surface along the normal by offset
                    // times size, so the ellipsoid lies mostly in front of the surface.
                    newVPL.myToWorldMatrix.Translation = (newVPL.myPosition) + (someSamples[i].myNormal * someSamples[i].myLightDirCenterOffset * someSamples[i].myScaleSize);


                    // The radius is the length the matrix gives the unit forward vector
                    // (TransformNormal ignores translation); the sphere is centred on the surface
                    // point, not on the offset centre.
                    newVPL.myCurrentSphere = new BoundingSphere(newVPL.myPosition, Vector3.TransformNormal(Vector3.Forward, newVPL.myToWorldMatrix).Length());
                    numberOfVPL.Add(newVPL);
                }
            }

            someVPLs = numberOfVPL;
        }

        /// <summary>
        /// Dual-paraboloid version of GenerateFluxSamples. It uses the same 2x2-or-single
        /// clustering with a 0.03 darkness cut, but takes each sample's position from the
        /// view-space buffer instead of unprojecting depth. Normals are used as decoded, without a
        /// light rotation.
        /// </summary>
        private void GenerateFluxSamplesDP(ShadowManager aShadowManager, RenderTarget2D aDepthBuffer, RenderTarget2D aNormalBuffer, RenderTarget2D aFluxBuffer, RenderTarget2D aViewSpaceBuffer, out List<FluxSample> someFluxSamples, float aFluxDirection)
        {
            List<FluxSample> fluxSamples = new List<FluxSample>();
            Color[] viewColor = new Color[aFluxBuffer.Width * aFluxBuffer.Height];
            Color[] fluxColor = new Color[aFluxBuffer.Width * aFluxBuffer.Height];
            Color[] normalColor = new Color[aFluxBuffer.Width * aFluxBuffer.Height];
            float[] depth = new float[aFluxBuffer.Width * aFluxBuffer.Height];

            bool[] used = new bool[aFluxBuffer.Width * aFluxBuffer.Height];
            for (int i = 0; i < aFluxBuffer.Width * aFluxBuffer.Height; ++i)
            {
                used[i] = false;
            }

            aFluxBuffer.GetData<Color>(fluxColor);
            aNormalBuffer.GetData<Color>(normalColor);
            aDepthBuffer.GetData<float>(depth);
            aViewSpaceBuffer.GetData<Color>(viewColor);

            int maxLenght = 2;

            int totalPixels = 0;
            for (int i = 0; i < aFluxBuffer.Height * aFluxBuffer.Width; ++i)
            {
                // Slightly higher cut than the single-map path's 0.02.
                if (Intensity(fluxColor[i]) > 0.03f)
                {
                    totalPixels++;
                }
                else
                {
                    used[i] = true;
                }
            }

            int Add = 0;
            for (int y = 0; y < aFluxBuffer.Height; ++y)
            {
                for (int x = 0; x < aFluxBuffer.Width; ++x)
                {
                    int address = y * aFluxBuffer.Width + x;

                    bool[] testShape = new bool[maxLenght * maxLenght];
                    for (int i = 0; i < maxLenght * maxLenght; ++i)
                    {
                        testShape[i] = false;
                    }

                    if (!used[address])
                    {
                        for (int height = 0; height < Math.Min(maxLenght, aFluxBuffer.Height - y - 1); height++)
                        {
                            for (int width = 0; width < Math.Min(maxLenght, aFluxBuffer.Width - x - 1); width++)
                            {
                                if (!used[(address + (height * aFluxBuffer.Width + width))])
                                {
                                    testShape[(height * maxLenght + width)] = false;
                                    if (Vector3.Dot(normalColor[address].ToVector3() * 2f - Vector3.One, normalColor[(address + (height * aFluxBuffer.Width + width))].ToVector3() * 2f - Vector3.One) > 0.8f)
                                    {
                                        float differance = GetFluxDifferance(fluxColor[address], fluxColor[(address + (height * aFluxBuffer.Width + width))]);
                                        if (differance < 0.05f && Math.Abs(depth[address] - depth[(address + (height * aFluxBuffer.Width + width))]) < 0.05)
                                        {
                                            testShape[(height * maxLenght + width)] = true;
                                        }
                                    }
                                    else
                                    {
                                        testShape[height * maxLenght + width] = false;
                                    }
                                }
                            }
                        }

                        for (int i = maxLenght; i > 0; --i)
                        {
                            bool breaked = true;
                            for (int height = 0; height < i; ++height)
                            {
                                for (int width = 0; width < i; ++width)
                                {
                                    if (!testShape[(height * maxLenght + width)])
                                    {
                                        breaked = false;
                                    }
                                }
                            }

                            if (breaked == true)
                            {
                                Vector3 color = Vector3.Zero;
                                for (int height = 0; height < i; ++height)
                                {
                                    for (int width = 0; width < i; ++width)
                                    {
                                        color += fluxColor[(address + (height * aFluxBuffer.Width + width))].ToVector3();

                                        used[(address + (height * aFluxBuffer.Width + width))] = true;
                                    }
                                }



                                FluxSample sample = new FluxSample();

                                sample.myPosition = new Vector2(x + i / 2, y + i / 2);
                                sample.myNormal = normalColor[address].ToVector3() * 2.0f - Vector3.One;


                                // Provisional value; it is replaced below by the distance from the
                                // light.
                                sample.myDepth = depth[address] * aShadowManager.myShadowToRenderSetup.myLight.myLightData.myFallOffDistance;
                                sample.myColor = color;

                                // The view-space texel stores an offset from the light as colour
                                // (c-0.5)*2*fallOff: c = (0.75,0.5,0.5) with fall-off 10 gives
                                // (5,0,0).
                                Vector3 viewVector = viewColor[(int)sample.myPosition.X + (int)sample.myPosition.Y * aFluxBuffer.Width].ToVector3();
                                viewVector += new Vector3(-0.5f, -0.5f, -0.5f);
                                viewVector *= 2f;
                                viewVector *= aShadowManager.myShadowToRenderSetup.myLight.myLightData.myFallOffDistance;
                                // The length of that offset becomes myDepth, so ZMergeCutOff
                                // compares distances from the light here.
                                sample.myDepth = viewVector.Length();
                                // World position is the light position plus the decoded offset.
                                sample.myWorldPosition = aShadowManager.myShadowToRenderSetup.myLight.myPosition + viewVector;

                                fluxSamples.Add(sample);
                                Add++;
                                break;
                            }
                        }
                    }
                }
            }

            someFluxSamples = fluxSamples;
        }

        /// <summary>
        /// Builds VPLs from both hemispheres of a dual-paraboloid shadow map. Each hemisphere is
        /// downscaled, sampled and reduced on its own; the two lists are then reduced together,
        /// rescaled against the light, and turned into VPLs.
        /// </summary>
        public void GenerateFluxDP(ShadowManager aShadowManager, out List<VPL> aVPLList, bool aRenderDebugLightsFlag, bool aUseRealSizeFlag)
        {
            // A manager of another kind, or a first target without RSM data, yields a null list
            // rather than an empty one, so callers must check for null.
            var genericShadowManager = aShadowManager as ShadowManagerDualParaboloid;
            if (genericShadowManager == null)
            {
                aVPLList = null;
                return;
            }

            var wrapper = genericShadowManager.myShadowRenderTarget as ShadowRenderTargetWrapperRSMDP;
            var wrapper2 = genericShadowManager.mySecondShadowRenderTarget as ShadowRenderTargetWrapperRSMDP;
            if (wrapper == null)
            {
                aVPLList = null;
                return;
            }

            RenderTarget2D aDepthBufferOut;
            RenderTarget2D aNormalBufferOut;
            RenderTarget2D aFluxBufferOut;
            RenderTarget2D aViewSpaceBufferOut;
            // Out arguments bind by position: aNormalBufferOut receives the depth level and
            // aDepthBufferOut the normal level. They are passed back in the same positions below,
            // so depth still reaches the depth parameter.
            GenerateDownScaledBuffersDP(wrapper.myShadowRenderTarget, wrapper.myNormalRenderTarget, wrapper.myFluxRenderTarget, wrapper.myViewSpaceRenderTarget, out aNormalBufferOut, out aDepthBufferOut, out aFluxBufferOut, out aViewSpaceBufferOut);

            RenderTarget2D aDepthBufferOut2;
            RenderTarget2D aNormalBufferOut2;
            RenderTarget2D aFluxBufferOut2;
            RenderTarget2D aViewSpaceBufferOut2;
            GenerateDownScaledBuffersDP(wrapper2.myShadowRenderTarget, wrapper2.myNormalRenderTarget, wrapper2.myFluxRenderTarget, wrapper2.myViewSpaceRenderTarget, out aNormalBufferOut2, out aDepthBufferOut2, out aFluxBufferOut2, out aViewSpaceBufferOut2);

            List<FluxSample> someSamples1;
            List<FluxSample> someSamples2;
            GenerateFluxSamplesDP(aShadowManager, aNormalBufferOut, aDepthBufferOut, aFluxBufferOut, aViewSpaceBufferOut, out someSamples1, 1.0f);
            GenerateFluxSamplesDP(aShadowManager, aNormalBufferOut2, aDepthBufferOut2, aFluxBufferOut2, aViewSpaceBufferOut2, out someSamples2, -1.0f);
            // The GPU copies are no longer needed once the samples hold CPU data.
            aNormalBufferOut.Dispose();
            aDepthBufferOut.Dispose();
            aFluxBufferOut.Dispose();
            aViewSpaceBufferOut.Dispose();
            aNormalBufferOut2.Dispose();
            aDepthBufferOut2.Dispose();
            aFluxBufferOut2.Dispose();
            aViewSpaceBufferOut2.Dispose();
            // Each hemisphere is reduced first, which cuts the pairwise search before the combined
            // pass.
            ReduceFluxSamples(ref someSamples1);
            ReduceFluxSamples(ref someSamples2);
            // someSamples is the same list as someSamples1, so AddRange appends the second
            // hemisphere into it.
            List<FluxSample> someSamples = someSamples1;
            someSamples.AddRange(someSamples2);
            // The combined pass merges samples across the hemisphere seam.
            ReduceFluxSamples(ref someSamples);
            CreateSampleElipsoids(ref someSamples, aShadowManager.myShadowToRenderSetup.myLight);
            GenerateVPLs(someSamples, out aVPLList);

            if (aRenderDebugLightsFlag)
            {
                RenderPixelLights(aVPLList, aUseRealSizeFlag);
            }
        }

        /// <summary>
        /// Builds VPLs from a single reflective shadow map: it downscales to 1/16 size, samples,
        /// merges, rescales against the light, and optionally draws the result. It returns a null
        /// list when the shadow target holds no RSM data.
        /// </summary>
        public void GenerateFlux(ShadowManager aShadowManager, out List<VPL> aVPLList, bool aRenderDebugLightsFlag, bool aUseRealSizeFlag)
        {
            var wrapper = aShadowManager.myShadowRenderTarget as ShadowRenderTargetWrapperRSM;
            if (wrapper == null)
            {
                aVPLList = null;
                return;
            }

            RenderTarget2D aDepthBufferOut;
            RenderTarget2D aNormalBufferOut;
            RenderTarget2D aFluxBufferOut;
            // As in the dual-paraboloid path, aNormalBufferOut receives the depth level and is
            // passed on in the depth position. When the spot light texture is null, the flux is
            // left unmodulated.
            GenerateDownScaledBuffers(wrapper.myShadowRenderTarget, wrapper.myNormalRenderTarget, wrapper.myFluxRenderTarget, out aNormalBufferOut, out aDepthBufferOut, out aFluxBufferOut, aShadowManager.myShadowToRenderSetup.myLight.myLightData.mySpotLightTexture);

            List<FluxSample> someSamples;
            GenerateFluxSamples(aShadowManager, aNormalBufferOut, aDepthBufferOut, aFluxBufferOut, out someSamples);
            aNormalBufferOut.Dispose();
            aDepthBufferOut.Dispose();
            aFluxBufferOut.Dispose();
            // Merging runs only after the downscaled targets are disposed, because it works purely
            // on the CPU sample list.
            ReduceFluxSamples(ref someSamples);
            CreateSampleElipsoids(ref someSamples, aShadowManager.myShadowToRenderSetup.myLight);
            GenerateVPLs(someSamples, out aVPLList);

            if (aRenderDebugLightsFlag)
            {
                RenderPixelLights(aVPLList, aUseRealSizeFlag);
            }
        }
        
    }
}
