/*
 * Prepares frames on the logic side and hands them to the renderer through a sync package. Two
 * render targets and two shadow-manager lists are double-buffered by myCurrentThreadingFrame,
 * which flips each time a package is filled, so one half can be consumed while the next is built.
 * RenderFrame runs BeginFrame for the FPS average and the camera choice, then Render for culling,
 * billboard projection and the package fill. It then calls Sync, which hands the package over and
 * forwards queued post effects. Init must run before any frame, because it creates the lists and
 * pools.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using Nemesis3DCommon;
using Nemesis3D.Effects;

namespace Nemesis3D
{
	public class Renderer_Logic
	{
        /// <summary>
        /// Selects which half of the double buffers the properties below expose. It is toggled with
        /// ^= 1, so it is always 0 or 1.
        /// </summary>
        private int myCurrentThreadingFrame;
        private float[] fpsHist = new float[90];


        /// <summary>
        /// Twenty lists are used in turn as the package's shadow-manager list. A list handed over
        /// is not cleared again until twenty package fills later.
        /// </summary>
        private List<ShadowManager>[] myShadowManagerCache = new List<ShadowManager>[20];
        private List<StreakVertex[]> myStreakVertexDataCache = new List<StreakVertex[]>();

        private List<ShadowManager>[] myShadowManagers = new List<ShadowManager>[2];
        public RenderProcessTarget[] myRenderProcessTargets = new RenderProcessTarget[2];
        private List<PostEffect> myHDRPostEffects = new List<PostEffect>();
        private List<PostEffect> myLDRPostEffects = new List<PostEffect>();
        private List<BillboardSegment> myBillBoardSegments = new List<BillboardSegment>();
        private List<ShadowManager> myShadowsToUpdate = new List<ShadowManager>();

        public RenderProcessTarget myRenderProcessTarget
        {
            get
            {
                return myRenderProcessTargets[myCurrentThreadingFrame];
            }
            set
            {
                myRenderProcessTargets[myCurrentThreadingFrame] = value;
            }
        }

        public List<ShadowManager> myShadowManager
        {
            get
            {
                return myShadowManagers[myCurrentThreadingFrame];
            }
            set
            {
                myShadowManagers[myCurrentThreadingFrame] = value;
            }
        }

        public void AddActiveShadowManager(ShadowManager aShadowManager)
        {
            // Additions are ignored while CullShadowBuffers loops over myShadowManager, so
            // managers reported during shadow culling do not grow that loop. An accepted manager
            // is stamped with the camera position first.
            if (mysIsRenderingShadows == false)
            {
                aShadowManager.myPlayerPosition = myCurrentCamera.myPosition;
                myShadowManager.Add(aShadowManager);
            }
        }

        Vector3 Luminance = new Vector3(0.2125f, 0.7154f, 0.0721f);
        public Scene myScene;
		public float myElapsedTime;
                
        public int myRenderFrame;
        public float myFPS;

        private CameraInstance myCurrentCamera;

        private int myCurrentCache;
        
        private int myCurrentStreakVertexData;

        public DebugRendererCollector myDebugRenderer;

        private bool mysIsRenderingShadows;

        public Renderer_Logic()
		{
            Core.Instance.myDevice.SetRenderTarget(null);
            for (int i = 0; i < 30; ++i)
            {
                fpsHist[i] = 0.0f;
            }

            myFPS = 0.0f;
		}

		public void Init()
		{			
            myDebugRenderer = new DebugRendererCollector();
            // Running Init again disposes the previous targets before replacing them.
            if (myRenderProcessTargets[0] != null) { myRenderProcessTargets[0].Dispose(); myRenderProcessTargets[0] = null; }
            if (myRenderProcessTargets[1] != null) { myRenderProcessTargets[1].Dispose(); myRenderProcessTargets[1] = null; }
            myRenderProcessTargets[0] = new RenderProcessTarget();
            myRenderProcessTargets[1] = new RenderProcessTarget();
            myShadowManagers[0] = new List<ShadowManager>();
            myShadowManagers[1] = new List<ShadowManager>();
            mySyncPackage.myShadowManagers = new List<ShadowManager>();
            for (int i = 0; i < myShadowManagerCache.Length; ++i)
            {
                myShadowManagerCache[i] = new List<ShadowManager>();
            }
            for (int i = 0; i < 1000; ++i)
            {
                myStreakVertexDataCache.Add(new StreakVertex[4]);
            }
            myCurrentStreakVertexData = 0;
		}

        /// <summary>
        /// Takes pooled vertex arrays round-robin, and Sync does not reset the index. More than
        /// 1000 segments added before one Sync therefore make two segments share an array.
        /// </summary>
        public void AddBillBoardSegment(Vector3 aStart, Vector3 aEnd, float aSize, Texture2D aTexture, Texture2D aOverlayTexture, Vector4 aColor)
        {
            myBillBoardSegments.Add(new BillboardSegment(aStart, aEnd, aSize, aTexture, aOverlayTexture, aColor, myStreakVertexDataCache[myCurrentStreakVertexData]));
            ++myCurrentStreakVertexData;
            if (myCurrentStreakVertexData >= myStreakVertexDataCache.Count)
            {
                myCurrentStreakVertexData = 0;
            }
        }

        public void AddPostEffect(PostEffect aEffect, bool myIsLDRFlag)
        {
            if (myIsLDRFlag == true)
            {
                myLDRPostEffects.Add(aEffect);
            }
            else
            {
                myHDRPostEffects.Add(aEffect);
            }
        }

        public void Update(float aElapsedTime)
        {
            if (myScene != null)
            {
                myScene.Update(aElapsedTime);
            }
        }
        
		/// <summary>
		/// Render's flags are, in order: G-buffer, lights, transparents, post-processing, then
		/// target, GUI. MENU skips culling: the private Sync fills a GUI-only package and flips the
		/// frame, no other branch matches, and the public Sync sends it.
		/// </summary>
		public void RenderFrame(CameraInstance aCamera, RenderTarget2D aRenderTarget, float aElapsedTime, RenderingType aRenderType, CullingType aCullingType)
		{
            BeginFrame(aCamera, aElapsedTime);
            if (aRenderType == RenderingType.MENU)
            {
                Sync(aRenderTarget);
            }
            if (aRenderType == RenderingType.NO_POST)
            {
                Render(true, true, false, false, aRenderTarget, false, aCullingType);
            }
            if (aRenderType == RenderingType.NORMAL)
            {
                Render(true, true, true, true, aRenderTarget, true, aCullingType);
            }
            if (aRenderType == RenderingType.NO_GUI)
            {
                if (aCullingType == CullingType.ONLYSHADOWCASTERS)
                {
                    Render(true, true, true, false, aRenderTarget, false, aCullingType);
                }
                else
                {
                    Render(true, true, true, true, aRenderTarget, false, aCullingType);
                }

            }
            // Both branches turn every drawing flag off; culling and shadow-manager collection
            // still run.
            if (aRenderType == RenderingType.ONLY_SHADOWS)
            {
                if (aCullingType == CullingType.ONLYSHADOWCASTERS)
                {
                    Render(false, false, false, false, aRenderTarget, false, aCullingType);
                }
                else
                {
                    Render(false, false, false, false, aRenderTarget, false, aCullingType);
                }

            }

            EndFrame();
            Sync(); 
		
		}
        public void ShutDown()
        {
            // Busy-waits until Core reports the render thread finished, so the clearing below does
            // not overlap it.
            while (Core.Instance.IsRenderThreadFinished == false)
            {
            }
            Dispose();
            Core.Instance.myRenderer.Clear();
        }

        private void Dispose()
        {
            // A fresh empty Scene keeps myScene non-null for later Update and culling. The
            // post-effect queues are left untouched.
            myScene.Dispose();
            myScene = new Scene();
            myShadowsToUpdate.Clear();
            myShadowManagers[0].Clear();
            myShadowManagers[1].Clear();
            myRenderProcessTargets[0].Clear();
            myRenderProcessTargets[1].Clear();
            myBillBoardSegments.Clear();
            for (int i = 0; i < myShadowManagerCache.Length; ++i)
            {
                myShadowManagerCache[i].Clear();                
            }
        }

        private void CullFrame(CullingType aCullingType)
        {
            myScene.Render(myRenderProcessTarget, myCurrentCamera, aCullingType);          
            for (int i = 0; i < myBillBoardSegments.Count; ++i)
            {
                if (myCurrentCamera.myFrustrum.Intersects(new Ray(myBillBoardSegments[i].myStart, myBillBoardSegments[i].myDirection), myBillBoardSegments[i].myLength) == true)
                {
                    StreakSegment seg = new StreakSegment();
                    // The list indexer returns a copy of the struct. The vertices still reach the
                    // pooled array because the copy holds the same array reference. A true result
                    // means the segment lies behind the near plane.
                    bool halt = myBillBoardSegments[i].Transform(myRenderProcessTarget.GetCameraData().myToViewSpaceTransform, myRenderProcessTarget.GetCameraData().myToProjectionTransformSpace, myCurrentCamera.myCamera.myZNear, ref seg);
                    if (halt == false)
                    {
                        myRenderProcessTarget.AddStreakSegment(seg);
                    }
                }

            }
            for (int i = 0; i < myScene.myDirectionalLights.Count; ++i)
            {
                myRenderProcessTarget.AddLight(myScene.myDirectionalLights[i]);
            }

        }

        private void CullShadowBuffers(Scene aScene)
        {
            // The flag makes AddActiveShadowManager ignore additions while this loop runs.
            mysIsRenderingShadows = true;
            for (int i = 0; i < myShadowManager.Count; ++i)
            {
                // Only managers whose flag for their own current frame is set get culled.
                if (myShadowManager[i].myIsUpdatedFlag[myShadowManager[i].myCurrentFrame] == true)
                {
                    myShadowManager[i].PerformCulling(aScene);
                }
            }
            mysIsRenderingShadows = false;
        }

        public void IntersectShadows(BoundingBox aBox, Instance aInstance)
        {
            for (int i = 0; i < myShadowManager.Count; ++i)
            {
                myShadowManager[i].Intersects(aBox, aInstance);
            }

        }

        private void PerformCulling(CullingType aCullingType)
        {
            // Empties the current frame's list before culling, so CullShadowBuffers visits only
            // managers added after this point.
            myShadowManager.Clear();
            CullFrame(aCullingType);
            CullShadowBuffers(myScene);
        }

        private void PrepareForCulling()
        {
            if (myRenderProcessTarget != null)
            {
                myRenderProcessTarget.InitLists();
            }
            
            Core.Instance.myStats.Update();
            // Static per-frame draw counters, reset before the new frame's culling.
            RenderProcessTarget.myDrawCalls = 0;
            RenderProcessTarget.myDrawnModels = 0;
            RenderProcessTarget.myDrawnLights = 0;
            RenderProcessTarget.myLightDrawCalls = 0;
        }

        private void BeginFrame(CameraInstance aCamera, float aElapsedTime)
        {
            // Shifts the first 30 history slots and stores this frame's rate. The average starts
            // low while slots are still zero: one frame at 0.016 s gives 62.5 / 30, about 2.1. An
            // elapsed time of zero stores infinity.
            for (int i = 29; i > 0; --i)
            {
                fpsHist[i] = fpsHist[i - 1];
            }
            fpsHist[0] = 1.0f / aElapsedTime;
            
            myFPS = 0.0f;
            
            for (int i = 0; i < 30; ++i)
            {
                myFPS += fpsHist[i];
            }

            myFPS /= 30.0f;

            myElapsedTime = aElapsedTime;
            
            PrepareForCulling();
            // A null camera falls back to the scene's camera, or to null when there is no scene.
            if(aCamera == null)
            {
                if (myScene != null)
                {
					myCurrentCamera = myScene.GetCameraInstance();
                }
                else
                {
                    myCurrentCamera = null;
                }
            }
            else
            {
                myCurrentCamera = aCamera;
            }
            Core.Instance.myCurrentScene = myScene;
		}
        /// <summary>
        /// Clears both halves of the double buffers, the post-effect queues and every cached shadow
        /// list, including the one the package points at.
        /// </summary>
        public void Clear()
        {
            
            mySyncPackage.myShadowManagers.Clear();
            myShadowManager.Clear();
            myShadowsToUpdate.Clear();
            myShadowManagers[0].Clear();
            myShadowManagers[1].Clear();
            myRenderProcessTargets[0].Clear();
            myRenderProcessTargets[1].Clear();
            myBillBoardSegments.Clear();

            myLDRPostEffects.Clear();
            myHDRPostEffects.Clear();
            myBillBoardSegments.Clear();
            myRenderProcessTarget.Clear();

            for (int i = 0; i < myShadowManagerCache.Length; ++i)
            {
                myShadowManagerCache[i].Clear();
            }
        }
        RenderSync mySyncPackage;
        /// <summary>
        /// Steps run in order: shadow managers sync, the renderer takes the package and its target,
        /// then queued post effects follow. The frame index has already flipped, so the target
        /// cleared below is the other half, not the one just handed over.
        /// </summary>
        public void Sync()
        {
            for (int i = 0; i < mySyncPackage.myShadowManagers.Count; ++i)
            {
                mySyncPackage.myShadowManagers[i].Sync();
            }
            Core.Instance.myRenderer.Sync(mySyncPackage, mySyncPackage.myCurrentTarget);
            for (int i = 0; i < myLDRPostEffects.Count; ++i)
            {
                Core.Instance.myRenderer.AddPostEffect(myLDRPostEffects[i], true);
            }
            myLDRPostEffects.Clear();

            for (int i = 0; i < myHDRPostEffects.Count; ++i)
            {
                Core.Instance.myRenderer.AddPostEffect(myHDRPostEffects[i], false);
            }
            myHDRPostEffects.Clear();
            myBillBoardSegments.Clear();
            myRenderProcessTarget.Clear();
            // Signals Core that the hand-over is done before the renderer performs the frame.
            Core.Instance.SyncFinished();
            Core.Instance.myRenderer.PerformFrame();
        }
        /// <summary>
        /// Fills a GUI-only package with no render target. Otherwise it matches Render's package
        /// fill.
        /// </summary>
        private void Sync(RenderTarget2D aRenderTarget)
        {
            mySyncPackage.myDebugRenderPackage = myDebugRenderer.GetPackage();
            mySyncPackage.myRenderTarget = null;
            mySyncPackage.myCurrentTarget = aRenderTarget;
            mySyncPackage.myElapsedTime = myElapsedTime;
            mySyncPackage.aPerformPostProcessingFlag = false;
            mySyncPackage.aRenderTransparentFlag = false;
            mySyncPackage.aRenderGBufferFlag = false;
            mySyncPackage.aRenderGUIFlag = true;
            mySyncPackage.aRenderLightFlag = false;
            // Takes the next cached list, clears it and copies the current managers in. The
            // package then keeps its own list after the next PerformCulling empties
            // myShadowManager.
            myShadowManagerCache[myCurrentCache].Clear();
            mySyncPackage.myShadowManagers = myShadowManagerCache[myCurrentCache];
            myCurrentCache++;
            if (myCurrentCache >= myShadowManagerCache.Length)
            {
                myCurrentCache = 0;
            }
            for (int i = 0; i < myShadowManager.Count; ++i)
            {
                mySyncPackage.myShadowManagers.Add(myShadowManager[i]);
            }
            myCurrentThreadingFrame ^= 1;
        }
        private void Render(bool aRenderGBufferFlag, bool aRenderLightFlag, bool aRenderTransparentFlag, bool aPerformPostProcessingFlag, RenderTarget2D aRenderTarget, bool aRenderGUIFlag, CullingType aCullingType)
        {

            PerformCulling(aCullingType);


            mySyncPackage.myCurrentTarget = aRenderTarget;
            mySyncPackage.myDebugRenderPackage = myDebugRenderer.GetPackage();
            // The package holds the target just filled; the flip below moves later culling to the
            // other one.
            mySyncPackage.myRenderTarget = myRenderProcessTarget;
            mySyncPackage.myElapsedTime = myElapsedTime;
            mySyncPackage.aPerformPostProcessingFlag = aPerformPostProcessingFlag;
            mySyncPackage.aRenderTransparentFlag = aRenderTransparentFlag;
            mySyncPackage.aRenderGBufferFlag = aRenderGBufferFlag;
            mySyncPackage.aRenderGUIFlag = aRenderGUIFlag;
            mySyncPackage.aRenderLightFlag = aRenderLightFlag;
            myShadowManagerCache[myCurrentCache].Clear();
            mySyncPackage.myShadowManagers = myShadowManagerCache[myCurrentCache];
            myCurrentCache++;
            if (myCurrentCache >= myShadowManagerCache.Length)
            {
                myCurrentCache = 0;
            }
            for (int i = 0; i < myShadowManager.Count; ++i)
            {
                mySyncPackage.myShadowManagers.Add(myShadowManager[i]);
            }
            // Flipping after the fill makes the next frame build into the other target and shadow
            // list.
            myCurrentThreadingFrame ^= 1;
        }
        private void EndFrame()
        {
            // Counts logic frames, once per RenderFrame.
            ++myRenderFrame;
        }
	}
}
