/*
 * Tone-maps an HDR render target using a luminance value that adapts over time. Each ToneMap call
 * reduces the source through a chain of half-float targets down to a single texel. It blends that
 * luminance into a persistent adapted value, using the previous frame's value and the elapsed
 * time. It then runs the selected technique of the shared full-screen effect with the source and
 * the adapted luminance bound. The technique is an index into a fixed list of names, and FadeIn,
 * FadeFinished and the nested State struct change that index, so the list order is part of the
 * contract.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Nemesis3D {
    public class ToneMapper {
        /// <summary>
        /// Luminance pyramid where the constructor creates slot i as a 2^i by 2^i target, so slot 6
        /// is 64x64 and slot 0 is 1x1.
        /// </summary>
        private RenderTarget2D[] myScaledAccumulationTargets = new RenderTarget2D[8];
        /// <summary>
        /// Adapted luminance from the previous frame, per level; slot i has the same 2^i size as
        /// myScaledAccumulationTargets[i]. It swaps roles with myAdaptedLumTargets every frame.
        /// </summary>
        private RenderTarget2D[] myOldLumTargets = new RenderTarget2D[3];
        private RenderTarget2D[] myAdaptedLumTargets = new RenderTarget2D[3];
        private List<String> myToneMappingTechniques = new List<String>();
        /// <summary>
        /// 14 is ToneMapUncharted2AutoExposure in the list, the same value State.Default picks.
        /// </summary>
        public int myToneMapIndex = 14;
        private int toneMapIndexBackup = 0;
        /// <summary>
        /// Selects the pyramid level (0 to 2) used for adaptation and tone mapping; it indexes
        /// arrays of length 3, and 0 is the 1x1 level.
        /// </summary>
        public int myToneMapLevelIndex = 0;
        PostProcessRenderer myPostProcess;
        EffectParameter ProcessedLuminance;
        EffectTechnique PostProcessDownSampleFullScatter43NoLog;
        EffectTechnique PostProcessDownSample2x2Point;

        /// <summary>
        /// Positions matter: State uses 14, 32, 36 and 37 directly, and FadeIn picks the last entry
        /// by count.
        /// </summary>
        private void InitToneMappingTechniques() {
            myToneMappingTechniques.Add("ToneMapSimpleReinhard");
            myToneMappingTechniques.Add("ToneMapComplexReinhard");
            myToneMappingTechniques.Add("ToneMapExponential");
            myToneMappingTechniques.Add("ToneMapExponential2");
            myToneMappingTechniques.Add("ToneMapFilmic");
            myToneMappingTechniques.Add("ToneMapUncharted2");
            myToneMappingTechniques.Add("ToneMapUncharted2Tweaked");
            myToneMappingTechniques.Add("ToneMapUncharted2Tweaked2");
            myToneMappingTechniques.Add("ToneMapLinear");
            myToneMappingTechniques.Add("ToneMapSimpleReinhardAutoExposure");
            myToneMappingTechniques.Add("ToneMapComplexReinhardAutoExposure");
            myToneMappingTechniques.Add("ToneMapExponentialAutoExposure");
            myToneMappingTechniques.Add("ToneMapExponential2AutoExposure");
            myToneMappingTechniques.Add("ToneMapFilmicAutoExposure");
            myToneMappingTechniques.Add("ToneMapUncharted2AutoExposure");
            myToneMappingTechniques.Add("ToneMapUncharted2TweakedAutoExposure");
            myToneMappingTechniques.Add("ToneMapUncharted2Tweaked2AutoExposure");
            myToneMappingTechniques.Add("ToneMapLinearAutoExposure");
            myToneMappingTechniques.Add("ToneMapSimpleReinhardColorCorrected");
            myToneMappingTechniques.Add("ToneMapComplexReinhardColorCorrected");
            myToneMappingTechniques.Add("ToneMapExponentialColorCorrected");
            myToneMappingTechniques.Add("ToneMapExponential2ColorCorrected");
            myToneMappingTechniques.Add("ToneMapFilmicColorCorrected");
            myToneMappingTechniques.Add("ToneMapUncharted2ColorCorrected");
            myToneMappingTechniques.Add("ToneMapUncharted2TweakedColorCorrected");
            myToneMappingTechniques.Add("ToneMapUncharted2Tweaked2ColorCorrected");
            myToneMappingTechniques.Add("ToneMapLinearColorCorrected");
            myToneMappingTechniques.Add("ToneMapSimpleReinhardAutoExposureColorCorrected");
            myToneMappingTechniques.Add("ToneMapComplexReinhardAutoExposureColorCorrected");
            myToneMappingTechniques.Add("ToneMapExponentialAutoExposureColorCorrected");
            myToneMappingTechniques.Add("ToneMapExponential2AutoExposureColorCorrected");
            myToneMappingTechniques.Add("ToneMapFilmicAutoExposureColorCorrected");
            myToneMappingTechniques.Add("ToneMapUncharted2AutoExposureColorCorrected");
            myToneMappingTechniques.Add("ToneMapUncharted2TweakedAutoExposureColorCorrected");
            myToneMappingTechniques.Add("ToneMapUncharted2Tweaked2AutoExposureColorCorrected");
            myToneMappingTechniques.Add("ToneMapLinearAutoExposureColorCorrected");
            myToneMappingTechniques.Add("ToneMapUncharted2AutoExposureColorCorrectedSingle");
            myToneMappingTechniques.Add("ToneMapUncharted2AutoExposureColorCorrectedDual");
            // Entry 38, the one FadeIn selects through Count - 1.
            myToneMappingTechniques.Add("ToneMapUncharted2AutoExposureColorCorrected");
        }

        /// <summary>
        /// Saves the current index and switches to the last technique. A second FadeIn before
        /// FadeFinished overwrites the saved index with 38, so the earlier choice is lost.
        /// </summary>
        public void FadeIn() {
            toneMapIndexBackup = myToneMapIndex;
            myToneMapIndex = myToneMappingTechniques.Count - 1;
        }

        public void FadeFinished() {
            myToneMapIndex = toneMapIndexBackup;
        }

        /// <summary>
        /// Snapshot of which technique is active plus the color-correction lookup textures and
        /// blend factor, restorable through Apply.
        /// </summary>
        public struct State {
            public int mySelectedTonemapper;

            public Texture3D myColorCorrectionTexture;
            public Texture3D myTargetColorCorrectionTexture;
            public float myLerpValue;

            public static State Default() {
                return new State {
                    mySelectedTonemapper = 14
                };
            }

            /// <summary>
            /// Reads the LUT currently bound to the effect. The target texture stays null and
            /// myLerpValue stays 0, so applying this snapshot leaves TargetColorCorrectionLUT
            /// untouched.
            /// </summary>
            public static State CurrentState(ToneMapper aToneMapper) {
                return new State {
                    mySelectedTonemapper = aToneMapper.myToneMapIndex,
                    myColorCorrectionTexture = Core.Instance.myRenderer.myPostProcess.myFullScreenEffect.Parameters["ColorCorrectionLUT"].GetValueTexture3D()
                };
            }

            /// <summary>
            /// 32 is ToneMapUncharted2AutoExposureColorCorrected.
            /// </summary>
            public static State NormalColorCorrection(Texture3D aColorCorrectionTexture) {
                return new State {
                    mySelectedTonemapper = 32,
                    myColorCorrectionTexture = aColorCorrectionTexture
                };
            }

            /// <summary>
            /// 36 is the ...ColorCorrectedSingle technique.
            /// </summary>
            public static State SingleLerpColorCorrection(Texture3D aColorCorrectionTexture, float aLerpValue) {
                return new State {
                    mySelectedTonemapper = 36,
                    myColorCorrectionTexture = aColorCorrectionTexture,
                    myLerpValue = aLerpValue
                };
            }

            /// <summary>
            /// 37 is the ...ColorCorrectedDual technique, which gets both LUTs.
            /// </summary>
            public static State DualLerpColorCorrection(Texture3D aColorCorrectionTexture, Texture3D aTargetColorCorrectionTexture, float aLerpValue) {
                return new State {
                    mySelectedTonemapper = 37,
                    myColorCorrectionTexture = aColorCorrectionTexture,
                    myTargetColorCorrectionTexture = aTargetColorCorrectionTexture,
                    myLerpValue = aLerpValue
                };
            }

            /// <summary>
            /// Null textures are skipped, so the effect keeps whatever LUT it already had.
            /// </summary>
            public void Apply(ToneMapper aToneMapper) {
                if (myColorCorrectionTexture != null) {
                    Core.Instance.myRenderer.myPostProcess.myFullScreenEffect.Parameters["ColorCorrectionLUT"].SetValue(myColorCorrectionTexture);
                }
                if (myTargetColorCorrectionTexture != null) {
                    Core.Instance.myRenderer.myPostProcess.myFullScreenEffect.Parameters["TargetColorCorrectionLUT"].SetValue(myTargetColorCorrectionTexture);
                }
                // Written even when no factory set it, in which case it becomes 0.
                Core.Instance.myRenderer.myPostProcess.myFullScreenEffect.Parameters["lerpValue"].SetValue(myLerpValue);
                // Not range-checked here; ToneMap wraps values at or past the list count back to
                // 0.
                aToneMapper.myToneMapIndex = mySelectedTonemapper;
            }
        }

        private bool myFirstFrameFlag = false;
        /// <summary>
        /// Needs the full-screen effect to expose ProcessedLuminance, ElapsedTime and the named
        /// techniques. Core.Instance.myDevice must already exist.
        /// </summary>
        public ToneMapper(PostProcessRenderer aPostProcess) {
            InitToneMappingTechniques();
            myPostProcess = aPostProcess;

            ProcessedLuminance = myPostProcess.myFullScreenEffect.Parameters["ProcessedLuminance"];
            PostProcessDownSampleFullScatter43NoLog = myPostProcess.myFullScreenEffect.Techniques["PostProcessDownSampleFullScatter43NoLog"];
            PostProcessDownSample2x2Point = myPostProcess.myFullScreenEffect.Techniques["PostProcessDownSample2x2Point"];
            // Create Scaled Accumulation Buffer Targets
            Point aMatrix = new Point(64, 64);
            // Side halves after each target: i=6 gets 64, i=5 gets 32, and so on down to i=0 with
            // 1.
            for (int i = 6; i >= 0; --i) {
                myScaledAccumulationTargets[i] = new RenderTarget2D(
                    Core.Instance.myDevice,
                    (int)aMatrix.X,
                    (int)aMatrix.Y,
                    false,
                    SurfaceFormat.HalfSingle,
                    DepthFormat.None
                    );
                aMatrix.X /= 2;
                aMatrix.Y /= 2;

                Common.Root.Instance.AddRendertarget(myScaledAccumulationTargets[i]);
            }

            // Same halving from 4: i=2 is 4x4, i=1 is 2x2, i=0 is 1x1, matching accumulation slots
            // 2, 1 and 0.
            aMatrix = new Point(4, 4);
            for (int i = 2; i >= 0; --i) {
                myOldLumTargets[i] = new RenderTarget2D(
                    Core.Instance.myDevice,
                    (int)aMatrix.X,
                    (int)aMatrix.Y,
                    false,
                    SurfaceFormat.HalfSingle,
                    DepthFormat.None
                    );

                myAdaptedLumTargets[i] = new RenderTarget2D(
                       Core.Instance.myDevice,
                       (int)aMatrix.X,
                       (int)aMatrix.Y,
                       false,
                       SurfaceFormat.HalfSingle,
                       DepthFormat.None
                       );
                aMatrix.X /= 2;
                aMatrix.Y /= 2;

                Common.Root.Instance.AddRendertarget(myOldLumTargets[i]);
                Common.Root.Instance.AddRendertarget(myAdaptedLumTargets[i]);

                // Adapted targets start at DarkGray. The first frame's swap turns them into the
                // "old" values that adaptation starts from. This loop leaves the device bound to
                // the 1x1 adapted target.
                Core.Instance.myDevice.SetRenderTarget(myAdaptedLumTargets[i]);
                Core.Instance.myDevice.Clear(Color.DarkGray);
            }
        }

        /// <summary>
        /// Makes the next GenerateToneValue use RenderPoint instead of AdaptLuminance for one
        /// frame.
        /// </summary>
        public void Restart() {
            myFirstFrameFlag = true;
        }

        /// <summary>
        /// Builds the luminance for this frame. The scene is scattered into the 64x64 target, then
        /// halved level by level down to 1x1. Each Process call takes the destination first and the
        /// source second, as the sizes show.
        /// </summary>
        private void GenerateToneValue(RenderTarget2D aRenderTarget) {
            myPostProcess.Process(myScaledAccumulationTargets[6],
                aRenderTarget, "PostProcessDownSampleFullScatter43Log", false);

            // Halves slot i+1 into slot i: 32 from 64, then 16, 8, 4 and 2.
            for (int i = 5; i >= 1; --i) {
                myPostProcess.Process(myScaledAccumulationTargets[i],
                    myScaledAccumulationTargets[i + 1], "PostProcessDownSample2x2Log", true);
            }

            myPostProcess.Process(myScaledAccumulationTargets[0],
                myScaledAccumulationTargets[1], "PostProcessDownSample2x2Log", true);

            // Swaps references rather than copying texels, so the adapted result of the last frame
            // is now in myOldLumTargets and its old target is reused for writing.
            for (int i = 0; i < (myAdaptedLumTargets.Length); ++i) {
                RenderTarget2D aTemp = myAdaptedLumTargets[i];
                myAdaptedLumTargets[i] = myOldLumTargets[i];
                myOldLumTargets[i] = aTemp;
            }

            // Binds the previous adapted value as the secondary source next to ElapsedTime for the
            // adaptation pass.
            myPostProcess.postProcessingSecondarySource.SetValue(
                myOldLumTargets[myToneMapLevelIndex]);
            myPostProcess.myFullScreenEffect.Parameters["ElapsedTime"].SetValue(Core.Instance.myRenderer.myElapsedTime);
            // myFirstFrameFlag starts false, so without Restart the first frame adapts from the
            // DarkGray clear.
            if (myFirstFrameFlag) {
                myPostProcess.Process(myAdaptedLumTargets[myToneMapLevelIndex],
                    myScaledAccumulationTargets[myToneMapLevelIndex], "RenderPoint", true);
            } else {
                myPostProcess.Process(myAdaptedLumTargets[myToneMapLevelIndex],
                    myScaledAccumulationTargets[myToneMapLevelIndex], "AdaptLuminance", true);
            }
            // Cleared so only the one frame after Restart takes the RenderPoint path.
            myFirstFrameFlag = false;
        }

        /// <summary>
        /// Only wraps the upper end: an index equal to or above the count becomes 0.
        /// </summary>
        private void ToneMappingInput() {
            if (myToneMapIndex >= myToneMappingTechniques.Count) {
                myToneMapIndex = 0;
            }
        }

        /// <summary>
        /// Renders aRenderTarget tone-mapped into aDestRenderTarget. The order matters: the index
        /// is wrapped before it selects a technique, and the luminance is generated before the
        /// destination is bound.
        /// </summary>
        public void ToneMap(RenderTarget2D aDestRenderTarget, RenderTarget2D aRenderTarget) {
            Core.Instance.myDevice.BlendState = BlendState.Opaque;
            ToneMappingInput();
            GenerateToneValue(aRenderTarget);
            // Set after GenerateToneValue, whose Process calls render into the pyramid and
            // luminance targets.
            Core.Instance.myDevice.SetRenderTarget(aDestRenderTarget);
            myPostProcess.myFullScreenEffect.CurrentTechnique =
                    myPostProcess.myFullScreenEffect.Techniques[myToneMappingTechniques[myToneMapIndex]];
            // Half a texel of the source: for 1280x720 this is (0.000390625, about 0.000694).
            myPostProcess.halfPixel.SetValue(new Vector2(0.5f / aRenderTarget.Width,
                0.5f / aRenderTarget.Height));
            myPostProcess.postProcessingSource.SetValue(aRenderTarget);
            // Uses the same level index as GenerateToneValue, so the adapted value just written is
            // the one read.
            ProcessedLuminance.SetValue(myAdaptedLumTargets[myToneMapLevelIndex]);
            myPostProcess.myFullScreenEffect.CurrentTechnique.Passes[0].Apply();
            myPostProcess.myFullScreenHelper.Render(true);        
        }
    }
}
