/*
 * Computes screen-space ambient occlusion and indirect light at three reduced resolutions and
 * blends the result into a full-size target. Each frame, DoSSAO downsamples the depth, normal and
 * color inputs into three scaled levels, sets up reprojection and dither offsets, runs an SSAO
 * technique per level, blurs each level, and resolves everything into the destination. Depth and
 * GI targets come in two slots indexed by myFrameBufferIndex, so each pass reads the previous
 * frame's slot as history. All passes set parameters on the one shared full-screen effect owned by
 * the PostProcessRenderer. The constructor builds the technique list and targets and caches effect
 * handles; RenderTargets rebuilds the targets for a new size.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Nemesis3D
{
	public class SSAORenderer
	{
		/// <summary>
		/// Releases every scaled target: the three single-slot arrays per level, then both frame
		/// slots of the depth and GI arrays.
		/// </summary>
		public void Dispose()
		{
			for (int i = 0; i < 3; i++)
			{
				myScaledNormalTarget[i].Dispose();
				myScaledGIBounceTarget[i].Dispose();
				myScaledLastFrameTarget[i].Dispose();
			}

			// The outer loop runs over frame slots and the inner loop over levels, so the indices
			// are swapped to match the [level, slot] layout of the 2D arrays.
			for (int i = 0; i < 2; ++i)
			{
				for (int j = 0; j < 3; ++j)
				{
					myScaledDepthTarget[j, i].Dispose();
					myScaledGITarget[j, i].Dispose();
				}
			}
		}

		/// <summary>
		/// Only index values below 2 enable SSAO, because RenderCascadeForSSAO picks techniques
		/// from the block of four that starts at mySSAOIndex * 4.
		/// </summary>
		void SSAO_Input()
		{
			if (mySSAOIndex >= 2)
				mySSAOEnabledFlag = false;
			else
				mySSAOEnabledFlag = true;
		}

		/// <summary>
		/// Fills a 16-entry name table that RenderCascadeForSSAO reads as (mySSAOIndex * 4) + 1 +
		/// level. For example, above High with index 0 and level 0, entry 1 is
		/// "Practical_SSAO_3D_GI_1_HQ"; with index 1 and level 2, entry 7 is "Practical_SSAO_3D_3".
		/// </summary>
		void InitTechniqueList()
		{
			if (Core.Instance.myGraphicsLevel > Core.GraphicsLevel.High)
			{
				//High version
				mySSAOTechniques.Add("Practical_SSAO_3D_HQ");			//0
				mySSAOTechniques.Add("Practical_SSAO_3D_GI_1_HQ");		//1
				mySSAOTechniques.Add("Practical_SSAO_3D_GI_2_HQ");		//2
				mySSAOTechniques.Add("Practical_SSAO_3D_GI_3_HQ");		//3

				mySSAOTechniques.Add("Practical_SSAO_3D");			//4
				mySSAOTechniques.Add("Practical_SSAO_3D_1");			//5
				mySSAOTechniques.Add("Practical_SSAO_3D_2");			//6
				mySSAOTechniques.Add("Practical_SSAO_3D_3");			//7

				//Low version
				mySSAOTechniques.Add("Practical_SSAO_2D_GI");			//8
				mySSAOTechniques.Add("Practical_SSAO_2D_GI_1");		//9
				mySSAOTechniques.Add("Practical_SSAO_2D_GI_2");		//10
				mySSAOTechniques.Add("Practical_SSAO_2D_GI_3");		//11

				mySSAOTechniques.Add("Practical_SSAO_2D");			//12
				mySSAOTechniques.Add("Practical_SSAO_2D_1");			//13
				mySSAOTechniques.Add("Practical_SSAO_2D_2");			//14
				mySSAOTechniques.Add("Practical_SSAO_2D_3");			//15
			}
			else
			{
				// The first block repeats the plain 3D names in place of the HQ ones, so the list
				// still has 16 entries and every index keeps the same position in both branches.
				mySSAOTechniques.Add("Practical_SSAO_3D");			//0
				mySSAOTechniques.Add("Practical_SSAO_3D_1");			//1
				mySSAOTechniques.Add("Practical_SSAO_3D_2");			//2
				mySSAOTechniques.Add("Practical_SSAO_3D_3");			//3

				mySSAOTechniques.Add("Practical_SSAO_3D");			//4
				mySSAOTechniques.Add("Practical_SSAO_3D_1");			//5
				mySSAOTechniques.Add("Practical_SSAO_3D_2");			//6
				mySSAOTechniques.Add("Practical_SSAO_3D_3");			//7

				//Low version
				mySSAOTechniques.Add("Practical_SSAO_2D_GI");			//8
				mySSAOTechniques.Add("Practical_SSAO_2D_GI_1");		//9
				mySSAOTechniques.Add("Practical_SSAO_2D_GI_2");		//10
				mySSAOTechniques.Add("Practical_SSAO_2D_GI_3");		//11

				mySSAOTechniques.Add("Practical_SSAO_2D");			//12
				mySSAOTechniques.Add("Practical_SSAO_2D_1");			//13
				mySSAOTechniques.Add("Practical_SSAO_2D_2");			//14
				mySSAOTechniques.Add("Practical_SSAO_2D_3");			//15
			}
		}

		/// <summary>
		/// Rebuilds all scaled targets at a new size by disposing the current set first. The order
		/// matters because InitRenderTargets overwrites the array slots.
		/// </summary>
		public void RenderTargets(Point aSize)
		{
            Dispose();
            InitRenderTargets(aSize);
		}

		/// <summary>
		/// Creates the per-level targets with integer-divided sizes. Above High the divisors are 2,
		/// 4 and 12, so a 1920x1080 input gives 960x540, 480x270 and 160x90. At other levels the
		/// divisors are 4, 8 and 12, giving 480x270, 240x135 and 160x90. Odd sizes truncate, for
		/// example 1366/12 = 113.
		/// </summary>
		void InitRenderTargets(Point aSize)
		{
            int divisor = 2;

			for (int i = 0; i < 3; ++i)
			{
				// divisor starts at 2 and is doubled once when i reaches 2, so level 2 uses 4 * 3
				// = 12 rather than 2 * 3 = 6.
				if (Core.Instance.myGraphicsLevel > Core.GraphicsLevel.High)
				{
					//If the ssao resolution is full we need to accomodate for this
					if(i == 2)
            			divisor *= 2;

					myScaledNormalTarget[i] = new RenderTarget2D(Core.Instance.myDevice, aSize.X / (divisor * (i + 1)), aSize.Y / (divisor * (i + 1)), false, SurfaceFormat.Color, DepthFormat.None);
					Common.Root.Instance.AddRendertarget(myScaledNormalTarget[i]);

					myScaledGIBounceTarget[i] = new RenderTarget2D(Core.Instance.myDevice, aSize.X / (divisor * (i + 1)), aSize.Y / (divisor * (i + 1)), false, SurfaceFormat.Color, DepthFormat.None);
					Common.Root.Instance.AddRendertarget(myScaledGIBounceTarget[i]);

					myScaledLastFrameTarget[i] = new RenderTarget2D(Core.Instance.myDevice, aSize.X / (divisor * (i + 1)), aSize.Y / (divisor * (i + 1)), false, SurfaceFormat.Rgba1010102, DepthFormat.None);  // Rgba1010102
					Common.Root.Instance.AddRendertarget(myScaledLastFrameTarget[i]);
				}
                else
                {
                    // Below the top level every size is simply a quarter, eighth or twelfth of the
                    // input.
                    myScaledNormalTarget[i] = new RenderTarget2D(Core.Instance.myDevice, aSize.X / (4 * (i + 1)), aSize.Y / (4 * (i + 1)), false, SurfaceFormat.Color, DepthFormat.None);
                    Common.Root.Instance.AddRendertarget(myScaledNormalTarget[i]);

                    myScaledGIBounceTarget[i] = new RenderTarget2D(Core.Instance.myDevice, aSize.X / (4 * (i + 1)), aSize.Y / (4 * (i + 1)), false, SurfaceFormat.Color, DepthFormat.None);
                    Common.Root.Instance.AddRendertarget(myScaledGIBounceTarget[i]);

                    myScaledLastFrameTarget[i] = new RenderTarget2D(Core.Instance.myDevice, aSize.X / (4 * (i + 1)), aSize.Y / (4 * (i + 1)), false, SurfaceFormat.Rgba1010102, DepthFormat.None);  // Rgba1010102
                    Common.Root.Instance.AddRendertarget(myScaledLastFrameTarget[i]);
                }
			}

			for (int j = 0; j < 2; ++j)
			{
                // Resets divisor for each frame slot. In the level loop above it ended at 4, and
                // without this reset level 2 would get 8 * 3 = 24 and the two slots would differ
                // in size.
                divisor = 2;
				// Scaled renderTargets
				for (int i = 0; i < 3; ++i)
				{
					if (Core.Instance.myGraphicsLevel > Core.GraphicsLevel.High)
					{
						//If the ssao resolution is full we need to accomodate for this
						if(i == 2)
							divisor *= 2;

						myScaledDepthTarget[i, j] = new RenderTarget2D(Core.Instance.myDevice, aSize.X / (divisor * (i + 1)), aSize.Y / (divisor * (i + 1)), false, SurfaceFormat.Single, DepthFormat.None);
						Common.Root.Instance.AddRendertarget(myScaledDepthTarget[i, j]);
                        // Each new depth target is cleared to white (1.0 in a Single surface), so
                        // the first frame that reads the other slot as last-frame depth finds a
                        // defined value.
                        Core.Instance.myDevice.SetRenderTarget(myScaledDepthTarget[i, j]);
                        Core.Instance.myDevice.Clear(Microsoft.Xna.Framework.Color.White);

						myScaledGITarget[i, j] = new RenderTarget2D(Core.Instance.myDevice, aSize.X / (divisor * (i + 1)), aSize.Y / (divisor * (i + 1)), false, SurfaceFormat.Color, DepthFormat.None);
						Common.Root.Instance.AddRendertarget(myScaledGITarget[i, j]);
					}
                    else
                    {
                        myScaledDepthTarget[i, j] = new RenderTarget2D(Core.Instance.myDevice, aSize.X / (4 * (i + 1)), aSize.Y / (4 * (i + 1)), false, SurfaceFormat.Single, DepthFormat.None);
                        Common.Root.Instance.AddRendertarget(myScaledDepthTarget[i, j]);
                        Core.Instance.myDevice.SetRenderTarget(myScaledDepthTarget[i, j]);
                        Core.Instance.myDevice.Clear(Microsoft.Xna.Framework.Color.White);

                        myScaledGITarget[i, j] = new RenderTarget2D(Core.Instance.myDevice, aSize.X / (4 * (i + 1)), aSize.Y / (4 * (i + 1)), false, SurfaceFormat.Color, DepthFormat.None);
                        Common.Root.Instance.AddRendertarget(myScaledGITarget[i, j]);
                    }

				}
			}
		}

		/// <summary>
		/// Draws one SSAO level into aTarget. It binds the current depth and color, the previous
		/// frame's SSAO and depth from the other slot, and the normals, then selects the named
		/// technique and draws a full-screen quad. These parameters stay set on the shared effect
		/// until a later pass overwrites them.
		/// </summary>
		void RenderSSAO(
			RenderTarget2D aTarget,
			string aTechnique,
			RenderTarget2D aNormalSource,
			RenderTarget2D aDepthSource,
			RenderTarget2D aColorSource,
			RenderTarget2D aLastFrameSSAOSource,
			RenderTarget2D aLastFrameDepthSource)
		{
			Core.Instance.myDevice.SetRenderTarget(aTarget);

			lastFrameSSAOSource.SetValue(aLastFrameSSAOSource);
			lastFrameDepthSource.SetValue(aLastFrameDepthSource);
            depthTextureMap.SetValue(aDepthSource);
			lastFrameSource.SetValue(aColorSource);

			// Draw
			myPostProcess.myFullScreenEffect.CurrentTechnique = myPostProcess.myFullScreenEffect.Techniques[aTechnique];
			// The half-texel offset and source size come from the normal map, which always has the
			// same dimensions as the level being drawn.
			myPostProcess.halfPixel.SetValue(new Vector2(0.5f / aNormalSource.Width, 0.5f / aNormalSource.Height));

			normalTextureMap.SetValue(aNormalSource);
			myPostProcess.postProcessingSourceSize.SetValue(new Vector2(aNormalSource.Width, aNormalSource.Height));

			// Only the first pass of the selected technique is applied before the quad is drawn.
			myPostProcess.myFullScreenEffect.CurrentTechnique.Passes[0].Apply();
			myPostProcess.myFullScreenHelper.Render(true);
		}

		/// <summary>
		/// Fills the three scaled levels of the current slot from the full-resolution depth, normal
		/// and color inputs. Level 0 is always made from the full-size target, and each later level
		/// is made from a smaller level rather than from the input.
		/// </summary>
		void ScaleDownTargetsForSSAO(
			RenderTarget2D aRenderTarget,
			RenderTarget2D aNormalTarget,
			RenderTarget2D aDepthTarget)
		{
			if (Core.Instance.myGraphicsLevel > Core.GraphicsLevel.High)
			{
				// Depth 1 (half)
				myPostProcess.Process(myScaledDepthTarget[0, myFrameBufferIndex], aDepthTarget, PostProcessDownSampleDecode2x2Depth, false);
			}
			else
			{
				// Depth 1 (half)
				myPostProcess.Process(myScaledDepthTarget[0, myFrameBufferIndex], aDepthTarget, "PostProcessDecodeDepth", false);
			}

			// At Medium and below, level 2 is built straight from level 0 and level 1 is never
			// written. The cascade and resolve steps also skip level 1 at those settings.
			if (Core.Instance.myGraphicsLevel > Core.GraphicsLevel.Medium)
			{
				// Depth 2 (eighth)
				myPostProcess.Process(myScaledDepthTarget[1, myFrameBufferIndex], myScaledDepthTarget[0, myFrameBufferIndex], PostProcessDownSample2x2Point);

				// Depth 3 (sixteenth)
				myPostProcess.Process(myScaledDepthTarget[2, myFrameBufferIndex], myScaledDepthTarget[1, myFrameBufferIndex], PostProcessDownSample2x2Point);
			}
			else
			{
				// Depth 3 (sixteenth)
				myPostProcess.Process(myScaledDepthTarget[2, myFrameBufferIndex], myScaledDepthTarget[0, myFrameBufferIndex], PostProcessDownSample2x2Point);
			}

			// The global GI pass samples the level-0 depth and normals of the current slot; these
			// bindings stay valid for the rest of the frame.
			globalGIDepthTextureMap.SetValue(myScaledDepthTarget[0, myFrameBufferIndex]);

			if(Core.Instance.myGraphicsLevel > Core.GraphicsLevel.High)
			{
				// Normal 1 (half)
				myPostProcess.Process(myScaledNormalTarget[0], aNormalTarget, PostProcessDownSample2x2Normal);
			}
			else
			{
				// Below the top level the normals are copied with the point-sampling technique
				// instead of being filtered with the normal-aware 2x2 downsample.
				myPostProcess.Process(myScaledNormalTarget[0], aNormalTarget, "RenderPoint");
			}

			if (Core.Instance.myGraphicsLevel > Core.GraphicsLevel.Medium)
			{
				// Normal 2 (eighth)
				myPostProcess.Process(myScaledNormalTarget[1], myScaledNormalTarget[0], PostProcessDownSample2x2Normal);

				// Normal 3 (sixteenth)
				myPostProcess.Process(myScaledNormalTarget[2], myScaledNormalTarget[1], PostProcessDownSample2x2Normal);
			}
			else
			{
				myPostProcess.Process(myScaledNormalTarget[2], myScaledNormalTarget[0], PostProcessDownSample2x2Normal);
			}

			globalGINormalTextureMap.SetValue(myScaledNormalTarget[0]);



			if(Core.Instance.myGraphicsLevel > Core.GraphicsLevel.High)
			{
				// Color 1 (half) (srgb)
				myPostProcess.Process(myScaledLastFrameTarget[0], aRenderTarget, PostProcessDownSample2x2PointSRGB);
			}
			else
			{
				myPostProcess.Process(myScaledLastFrameTarget[0], aRenderTarget, "RenderPoint");
			}

			if (Core.Instance.myGraphicsLevel > Core.GraphicsLevel.Medium)
			{
				// Color 2 (eighth)
				myPostProcess.Process(myScaledLastFrameTarget[1], myScaledLastFrameTarget[0], PostProcessDownSample2x2PointSRGB);

				// Color 3 (sixteenth)
				myPostProcess.Process(myScaledLastFrameTarget[2], myScaledLastFrameTarget[1], PostProcessDownSample2x2PointSRGB);
			}
			else
			{
				myPostProcess.Process(myScaledLastFrameTarget[2], myScaledLastFrameTarget[0], PostProcessDownSample2x2PointSRGB);
			}
		}

		/// <summary>
		/// Uploads the matrix that reprojects the current view into the previous frame's texture
		/// space, plus three dither offsets that change every frame through the counters advanced
		/// in DoSSAO.
		/// </summary>
		void UpdateTemporalCoherrencyDataForSSAO(Matrix aOrientationMatrix, Matrix aLastFrameInverseOrientationMatrix, Matrix aLastFrameProjectionMatrix)
		{
			/*
			 * New coordinate calculation for the dither pattern.
			 */

			Matrix texOffset =
				Matrix.CreateScale(0.5f) * Matrix.CreateTranslation(new Vector3(0.5f, 0.5f, 0.5f));
			// With XNA row vectors the chain runs current view, to world, to last-frame view, to
			// last-frame clip space. texOffset then maps clip coordinates from -1..1 to 0..1, so
			// -1 becomes -1*0.5+0.5 = 0.
			Matrix OrientationTransform = aOrientationMatrix * aLastFrameInverseOrientationMatrix;
			Matrix LastFrameModelViewProj = OrientationTransform * aLastFrameProjectionMatrix * texOffset;

			// ViewToLastImageSpace.
			ViewToLastFrameProjEffect.SetValue(LastFrameModelViewProj);

			// 2x2 SmallScrollIndex
			int index = smallScrollCount;
			// Walks a 2x2 grid in half steps. Counts 0, 1, 2 and 3 give (0,0), (0.5,0), (0,0.5)
			// and (0.5,0.5).
			Vector2 smallScrollIndex = new Vector2((index % 2) * 0.5f, (index / 2) * 0.5f);

			// 4x4 LargeScrollIndex
			index = largeScrollCount;
			// Walks a 4x4 grid in quarter steps. For example, count 6 gives (6%4*0.25, 6/4*0.25) =
			// (0.5, 0.25).
			Vector2 largeScrollIndex = new Vector2((index % 4) * 0.25f, (index / 4) * 0.25f);

			// HugeScrollIndex
			int index2 = hugeScrollCount;
			// hugeScrollCount wraps at 16 in DoSSAO, so index2/64 is 0 and the y part stays 0. The
			// x part runs from 0 to 3.75 in 0.25 steps, so count 5 gives (1.25, 0).
			Vector2 hugeScrollIndex = new Vector2((index2 % 64) * 0.25f, (index2 / 64) * (1.0f / 64.0f));

			scrollIndex.SetValue(smallScrollIndex);
			scrollIndex2.SetValue(largeScrollIndex);
			scrollIndex3.SetValue(hugeScrollIndex);
		}

		/// <summary>
		/// Runs the SSAO technique for each active level into the current slot, then blurs each
		/// level separably: vertical into the bounce target, then horizontal into the other slot.
		/// </summary>
		void RenderCascadeForSSAO()
		{
			if(Core.Instance.myGraphicsLevel <= Core.GraphicsLevel.Medium)
			{
				// At Medium and below only levels 0 and 2 are drawn. For example, with index 0
				// they use technique entries 1 and 3.
				RenderSSAO(
						myScaledGITarget[0, myFrameBufferIndex],
						mySSAOTechniques[(mySSAOIndex * 4) + 1 + 0],
						myScaledNormalTarget[0],
						myScaledDepthTarget[0, myFrameBufferIndex],
						myScaledLastFrameTarget[0],
						myScaledGITarget[0, myFrameBufferIndex ^ 1],
						myScaledDepthTarget[0, myFrameBufferIndex ^ 1]);
				RenderSSAO(
						myScaledGITarget[2, myFrameBufferIndex],
						mySSAOTechniques[(mySSAOIndex * 4) + 1 + 2],
						myScaledNormalTarget[2],
						myScaledDepthTarget[2, myFrameBufferIndex],
						myScaledLastFrameTarget[2],
						myScaledGITarget[2, myFrameBufferIndex ^ 1],
						myScaledDepthTarget[2, myFrameBufferIndex ^ 1]);
			}
			else
			{
				// Each level reads its own history from the other slot. The raw SSAO written to
				// the current slot becomes next frame's history once the slot index flips.
				for (int i = 0; i < 3; ++i)
				{
					RenderSSAO(
							myScaledGITarget[i, myFrameBufferIndex],
							mySSAOTechniques[(mySSAOIndex * 4) + 1 + i],
							myScaledNormalTarget[i],
							myScaledDepthTarget[i, myFrameBufferIndex],
							myScaledLastFrameTarget[i],
							myScaledGITarget[i, myFrameBufferIndex ^ 1],
							myScaledDepthTarget[i, myFrameBufferIndex ^ 1]);
				}
			}
			// GI Bounce
			{
				// The blurred result is written into the other slot, overwriting the history the
				// SSAO passes have just read. The blurs must therefore run after all SSAO passes,
				// and ResolveGI reads this other slot.
				myPostProcess.Process(myScaledGIBounceTarget[0], myScaledGITarget[0, myFrameBufferIndex], PostProcessBlur5x5VerticalRGB);
				myPostProcess.Process(myScaledGITarget[0, myFrameBufferIndex ^ 1], myScaledGIBounceTarget[0], PostProcessBlur5x5HorizontalRGB);
			}

			// At Ultra the coarser levels use wider RGB blurs: 7x7 for level 1 and 9x9 for level
			// 2.
			if (Core.Instance.myGraphicsLevel == Core.GraphicsLevel.Ultra)
			{
				myPostProcess.Process(myScaledGIBounceTarget[1], myScaledGITarget[1, myFrameBufferIndex], PostProcessBlur7x7VerticalRGB);
				myPostProcess.Process(myScaledGITarget[1, myFrameBufferIndex ^ 1], myScaledGIBounceTarget[1], PostProcessBlur7x7HorizontalRGB);

				myPostProcess.Process(myScaledGIBounceTarget[2], myScaledGITarget[2, myFrameBufferIndex], PostProcessBlur9x9VerticalRGB);
				myPostProcess.Process(myScaledGITarget[2, myFrameBufferIndex ^ 1], myScaledGIBounceTarget[2], PostProcessBlur9x9HorizontalRGB);
			}
			else if(Core.Instance.myGraphicsLevel > Core.GraphicsLevel.Medium)
			{
				// Above Medium but below Ultra, levels 1 and 2 use the non-RGB 5x5 blur variants.
				for (int i = 1; i < 3; ++i)
				{
					myPostProcess.Process(myScaledGIBounceTarget[i], myScaledGITarget[i, myFrameBufferIndex], PostProcessBlur5x5Vertical);
					myPostProcess.Process(myScaledGITarget[i, myFrameBufferIndex ^ 1], myScaledGIBounceTarget[i], PostProcessBlur5x5Horizontal);
				}
			}
			else
			{

				myPostProcess.Process(myScaledGIBounceTarget[2], myScaledGITarget[2, myFrameBufferIndex], PostProcessBlur5x5Vertical);
				myPostProcess.Process(myScaledGITarget[2, myFrameBufferIndex ^ 1], myScaledGIBounceTarget[2], PostProcessBlur5x5Horizontal);
			}
		}

		/// <summary>
		/// Draws the final image into aDestRenderTarget. The technique combines the source color
		/// with the blurred GI levels, which are taken from the other slot where
		/// RenderCascadeForSSAO left them.
		/// </summary>
		void ResolveGI(RenderTarget2D aDestRenderTarget, RenderTarget2D aSrctRenderTarget)
		{
			Core.Instance.myDevice.SetRenderTarget(aDestRenderTarget);

			// Level 1 is bound only above Medium, because lower settings never fill it.
			QuaterResGIMap.SetValue(myScaledGITarget[0, myFrameBufferIndex ^ 1]);

			if (Core.Instance.myGraphicsLevel > Core.GraphicsLevel.Medium)
				EigthResGIMap.SetValue(myScaledGITarget[1, myFrameBufferIndex ^ 1]);

			SixtenthResGIMap.SetValue(myScaledGITarget[2, myFrameBufferIndex ^ 1]);


			// Cascade
			if (Core.Instance.myGraphicsLevel > Core.GraphicsLevel.Low)
			{
				// myUsingGiFlag selects between the resolve techniques with and without the NO_RSM
				// suffix. The graphics level chooses the LOW variants at Low.
				if (Core.Instance.myUsingGiFlag)
					myPostProcess.myFullScreenEffect.CurrentTechnique = Ambient_GI_Resolve;
				else
					myPostProcess.myFullScreenEffect.CurrentTechnique = Ambient_GI_Resolve_NO_RSM;
			}
			else
			{
				if (Core.Instance.myUsingGiFlag)
					myPostProcess.myFullScreenEffect.CurrentTechnique = Ambient_GI_Resolve_LOW;
				else
					myPostProcess.myFullScreenEffect.CurrentTechnique = Ambient_GI_Resolve_NO_RSM_LOW;
			}

			// The size and half-texel offset here refer to the full-resolution color source, not
			// to any scaled level.
			myPostProcess.postProcessingSourceSize.SetValue(new Vector2(aSrctRenderTarget.Width, aSrctRenderTarget.Height));
			myPostProcess.postProcessingSource.SetValue(aSrctRenderTarget);
			myPostProcess.halfPixel.SetValue(new Vector2(0.5f / aSrctRenderTarget.Width, 0.5f / aSrctRenderTarget.Height));

			myPostProcess.myFullScreenEffect.CurrentTechnique.Passes[0].Apply();
			myPostProcess.myFullScreenHelper.Render(true);

		}

		/// <summary>
		/// Per-frame entry point. The order is fixed: downsample, then reprojection data, then
		/// cascade and blur, then resolve. After the branch the slot index and dither counters
		/// advance even when SSAO is disabled.
		/// </summary>
		public void DoSSAO(RenderTarget2D aDestRenderTarget, RenderTarget2D aRenderTarget, RenderTarget2D aNormalTarget, RenderTarget2D aDepthTarget, RenderTarget2D aGlobalGI, CameraStruct aCameraStruct)
		{
			SSAO_Input();

			if (mySSAOEnabledFlag == true)
			{
				// Down-sample the half, eighth and the sixteenth
				ScaleDownTargetsForSSAO(aRenderTarget, aNormalTarget, aDepthTarget);

				// The camera supplies the view-to-world transform as the orientation and the
				// last-frame-to-view transform as its inverse for the reprojection chain.
				UpdateTemporalCoherrencyDataForSSAO(aCameraStruct.myViewToWorldTransform, aCameraStruct.myLastFrameToViewTransform, aCameraStruct.myLastFrameToProjectionTransformSpace);

				// Cascade render
				RenderCascadeForSSAO();

				// Final resolve pass
				normalTextureMap.SetValue(aNormalTarget);
				// The normal and depth maps are rebound to the full-resolution inputs because
				// RenderSSAO left them pointing at the scaled targets.
				depthTextureMap.SetValue(aDepthTarget);
				globalGITextureMap.SetValue(aGlobalGI);

				Core.Instance.myDevice.BlendState = BlendState.Opaque;
				ResolveGI(aDestRenderTarget, aRenderTarget);
			}
			else
			{
			    // With SSAO disabled, the color input is copied to the destination unchanged using
			    // the point-sampling technique.
			    Core.Instance.myDevice.BlendState = BlendState.Opaque;
				myPostProcess.Process(aDestRenderTarget, aRenderTarget, "RenderPoint", false);
			}

			// Flips between slots 0 and 1, so next frame treats this frame's output as history.
			myFrameBufferIndex++;
			myFrameBufferIndex %= 2;

			// Advances the dither counters with periods 4, 16 and 16, matching the grid sizes used
			// in UpdateTemporalCoherrencyDataForSSAO.
			smallScrollCount += 1;
			if (smallScrollCount >= 4)
				smallScrollCount = 0;

			largeScrollCount += 1;
			if (largeScrollCount >= 16)
				largeScrollCount = 0;

			hugeScrollCount += 1;
			if (hugeScrollCount >= 16)
				hugeScrollCount = 0;
		}

		/// <summary>
		/// The three single-slot arrays hold one target per level, with index 0 the largest.
		/// </summary>
		RenderTarget2D[] myScaledLastFrameTarget = new RenderTarget2D[3];
        RenderTarget2D[] myScaledNormalTarget = new RenderTarget2D[3];
        /// <summary>
        /// The depth and GI targets are indexed [level, slot]. The slot is myFrameBufferIndex for
        /// the current frame and myFrameBufferIndex ^ 1 for the previous one.
        /// </summary>
        RenderTarget2D[,] myScaledDepthTarget = new RenderTarget2D[3, 2];
        RenderTarget2D[,] myScaledGITarget = new RenderTarget2D[3, 2];
        /// <summary>
        /// Holds the intermediate result between the vertical and horizontal blur passes for each
        /// level.
        /// </summary>
        RenderTarget2D[] myScaledGIBounceTarget = new RenderTarget2D[3];

        /// <summary>
        /// The three reflection textures are loaded once and bound in the constructor; these fields
        /// keep references to them.
        /// </summary>
        Texture2D myRandomReflectionTexture;
        Texture2D myRandomReflectionTexture2;
        Texture2D myRandomReflectionTexture3;

		/// <summary>
		/// Holds 0 or 1 and is flipped at the end of every DoSSAO call.
		/// </summary>
		int myFrameBufferIndex;

		List<string> mySSAOTechniques = new List<string>();

		/// <summary>
		/// The dither counters start at 0 and wrap in DoSSAO, at 4, 16 and 16 respectively.
		/// </summary>
		int smallScrollCount = 0;
		int largeScrollCount = 0;
		int hugeScrollCount = 0;

		/// <summary>
		/// Public so callers can switch the technique block; a value of 2 or more turns SSAO off on
		/// the next DoSSAO call.
		/// </summary>
		public int mySSAOIndex = 0;
		bool mySSAOEnabledFlag = false;

		/// <summary>
		/// This object supplies the shared full-screen effect, the quad helper and the Process
		/// calls used for every downsample and blur.
		/// </summary>
		PostProcessRenderer myPostProcess;

		EffectTechnique PostProcessDownSampleDecode2x2Depth;

		EffectTechnique PostProcessDownSample2x2Point;

		EffectTechnique PostProcessDownSample2x2PointSRGB;

		EffectTechnique PostProcessDownSample2x2Normal;

		EffectTechnique PostProcessBlur5x5Vertical;

		EffectTechnique PostProcessBlur5x5Horizontal;

		EffectTechnique PostProcessBlur5x5VerticalRGB;

		EffectTechnique PostProcessBlur5x5HorizontalRGB;

		EffectTechnique PostProcessBlur7x7VerticalRGB;
		EffectTechnique PostProcessBlur7x7HorizontalRGB;
		EffectTechnique PostProcessBlur9x9VerticalRGB;
		EffectTechnique PostProcessBlur9x9HorizontalRGB;

		EffectTechnique Ambient_GI_Resolve;

		EffectTechnique Ambient_GI_Resolve_NO_RSM;

		EffectTechnique Ambient_GI_Resolve_LOW;

		EffectTechnique Ambient_GI_Resolve_NO_RSM_LOW;

		/// <summary>
		/// These handles all point into the one shared effect, so a value set by one pass stays in
		/// place for later passes unless it is overwritten.
		/// </summary>
		EffectParameter lastFrameSSAOSource;

		EffectParameter lastFrameDepthSource;

		EffectParameter depthTextureMap;

		EffectParameter lastFrameSource;

		EffectParameter normalTextureMap;

		EffectParameter globalGIDepthTextureMap;

		EffectParameter globalGINormalTextureMap;

		EffectParameter ViewToLastFrameProjEffect;

		EffectParameter scrollIndex;

		EffectParameter scrollIndex2;

		EffectParameter scrollIndex3;

		EffectParameter QuaterResGIMap;

		EffectParameter EigthResGIMap;

		EffectParameter SixtenthResGIMap;

		EffectParameter AmbientEnviromentalMap;

		EffectParameter globalGITextureMap;

		/// <summary>
		/// Builds the technique list and the targets before storing aPostProcess, which neither of
		/// them uses. It then loads and binds the three reflection textures and caches every
		/// technique and parameter handle by name.
		/// </summary>
		public SSAORenderer(PostProcessRenderer aPostProcess, Point aSize)
		{
			InitTechniqueList();
			InitRenderTargets(aSize);

			myPostProcess = aPostProcess;

			myRandomReflectionTexture = Core.Instance.myContent.Load<Texture2D>("reflect");
			myPostProcess.myFullScreenEffect.Parameters["RandomReflectionTexture"].SetValue(myRandomReflectionTexture);

			myRandomReflectionTexture2 = Core.Instance.myContent.Load<Texture2D>("reflect2");
			myPostProcess.myFullScreenEffect.Parameters["RandomReflectionTexture2"].SetValue(myRandomReflectionTexture2);

			myRandomReflectionTexture3 = Core.Instance.myContent.Load<Texture2D>("reflect3");
			myPostProcess.myFullScreenEffect.Parameters["RandomReflectionTexture3"].SetValue(myRandomReflectionTexture3);

			Common.Root.Instance.AddTexture(myRandomReflectionTexture);
			Common.Root.Instance.AddTexture(myRandomReflectionTexture2);
			Common.Root.Instance.AddTexture(myRandomReflectionTexture3);

			// Techniques and parameters are looked up by name once here so that the per-frame code
			// can reuse the handles.
			PostProcessDownSampleDecode2x2Depth					 = myPostProcess.myFullScreenEffect.Techniques["PostProcessDownSampleDecode2x2Depth"];
			PostProcessDownSample2x2Point						 = myPostProcess.myFullScreenEffect.Techniques["PostProcessDownSample2x2Point"];
			PostProcessDownSample2x2PointSRGB					 = myPostProcess.myFullScreenEffect.Techniques["PostProcessDownSample2x2PointSRGB"];
			PostProcessDownSample2x2Normal						 = myPostProcess.myFullScreenEffect.Techniques["PostProcessDownSample2x2Normal"];
			PostProcessBlur5x5Vertical							 = myPostProcess.myFullScreenEffect.Techniques["PostProcessBlur5x5Vertical"];
			PostProcessBlur5x5Horizontal						 = myPostProcess.myFullScreenEffect.Techniques["PostProcessBlur5x5Horizontal"];
			PostProcessBlur5x5VerticalRGB						 = myPostProcess.myFullScreenEffect.Techniques["PostProcessBlur5x5VerticalRGB"];
			PostProcessBlur5x5HorizontalRGB						 = myPostProcess.myFullScreenEffect.Techniques["PostProcessBlur5x5HorizontalRGB"];
			PostProcessBlur7x7VerticalRGB						 = myPostProcess.myFullScreenEffect.Techniques["PostProcessBlur7x7VerticalRGB"];
			PostProcessBlur7x7HorizontalRGB						 = myPostProcess.myFullScreenEffect.Techniques["PostProcessBlur7x7HorizontalRGB"];
			PostProcessBlur9x9VerticalRGB						 = myPostProcess.myFullScreenEffect.Techniques["PostProcessBlur9x9VerticalRGB"];
			PostProcessBlur9x9HorizontalRGB						 = myPostProcess.myFullScreenEffect.Techniques["PostProcessBlur9x9HorizontalRGB"];
			Ambient_GI_Resolve									 = myPostProcess.myFullScreenEffect.Techniques["Ambient_GI_Resolve"];
			Ambient_GI_Resolve_NO_RSM							 = myPostProcess.myFullScreenEffect.Techniques["Ambient_GI_Resolve_NO_RSM"];
			Ambient_GI_Resolve_LOW                               = myPostProcess.myFullScreenEffect.Techniques["Ambient_GI_Resolve_LOW"];
			Ambient_GI_Resolve_NO_RSM_LOW                        = myPostProcess.myFullScreenEffect.Techniques["Ambient_GI_Resolve_NO_RSM_LOW"];
			lastFrameSSAOSource									 = myPostProcess.myFullScreenEffect.Parameters["lastFrameSSAOSource"];
			lastFrameDepthSource								 = myPostProcess.myFullScreenEffect.Parameters["lastFrameDepthSource"];
			depthTextureMap										 = myPostProcess.myFullScreenEffect.Parameters["depthTextureMap"];
			lastFrameSource										 = myPostProcess.myFullScreenEffect.Parameters["lastFrameSource"];
			normalTextureMap									 = myPostProcess.myFullScreenEffect.Parameters["normalTextureMap"];
			globalGIDepthTextureMap								 = myPostProcess.myFullScreenEffect.Parameters["globalGIDepthTextureMap"];
			globalGINormalTextureMap							 = myPostProcess.myFullScreenEffect.Parameters["globalGINormalTextureMap"];
			ViewToLastFrameProjEffect							 = myPostProcess.myFullScreenEffect.Parameters["ViewToLastFrameProj"];
			scrollIndex											 = myPostProcess.myFullScreenEffect.Parameters["scrollIndex"];
			scrollIndex2										 = myPostProcess.myFullScreenEffect.Parameters["scrollIndex2"];
			scrollIndex3										 = myPostProcess.myFullScreenEffect.Parameters["scrollIndex3"];
			QuaterResGIMap										 = myPostProcess.myFullScreenEffect.Parameters["QuaterResGIMap"];
			EigthResGIMap										 = myPostProcess.myFullScreenEffect.Parameters["EigthResGIMap"];
			SixtenthResGIMap									 = myPostProcess.myFullScreenEffect.Parameters["SixtenthResGIMap"];
			AmbientEnviromentalMap								 = myPostProcess.myFullScreenEffect.Parameters["AmbientEnviromentalMap"];
			globalGITextureMap									 = myPostProcess.myFullScreenEffect.Parameters["globalGITextureMap"];
		}
	}

}
