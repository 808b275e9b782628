/*
 * Owns one scene's objects (dynamic and static instances, cameras, lights, VPLs, particle systems,
 * helpers, environments, portals and two quad trees) and drives their per-frame update and render
 * submission. Update runs InstanceUpdate first, then particles, cameras and helpers. Render and
 * RenderShadows both start by letting helpers render, then push camera data and scene objects into
 * a RenderTargetCollector. Entries in myInstanceList are frustum-tested one by one, while quad
 * tree contents are culled by the quad tree or the portal manager depending on the CullingType.
 * RenderMiniMap is a static routine that renders the current logic renderer's scene from above
 * into a new render target.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nemesis3DCommon;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

using Nemesis3D.InstanceHierarchy;
using Nemesis3D.Enviromental;
using Common;
using System.Threading;
using ContainmentType = Microsoft.Xna.Framework.ContainmentType;

namespace Nemesis3D
{
    public class Scene : IDisposable
    {
        // Helpers List
        private List<SceneHelper> myHelperList = new List<SceneHelper>();

        // Scene Instances
        public List<EnvInstance> myInstanceList = new List<EnvInstance>();
        /// <summary>
        /// Updated before the other instances and searched first by GetInstance, but neither Render
        /// nor RenderShadows draws these.
        /// </summary>
        public List<EnvInstance> myStaticInstanceList = new List<EnvInstance>();

        // Cameras
        private List<CameraInstance> myCameras = new List<CameraInstance>();
        /// <summary>
        /// Index into myCameras used by CurrentCamera, GetCameraInstance and the one-argument
        /// Render.
        /// </summary>
        public int myActiveCamera;

        // Lights
        public List<LightInstance> myLights = new List<LightInstance>();

        // Enviroments
        public EnviromentManager myEnviroments;
        /// <summary>
        /// The single environment RenderShadows sets on the collector; Render instead picks a
        /// per-instance environment from myEnviroments.
        /// </summary>
        public Enviroment myEnviroment { get; set; }

        // VPLs
        public List<VPL> myVPLLights = new List<VPL>();

        // ParticleSystem
        public List<ParticleSystemInstance> myParticles = new List<ParticleSystemInstance>();

        //quadtree
        public QuadTree myQuadTree;
        /// <summary>
        /// Kept in step with myLights by AddLightInstance and RemoveLightInstance; Clear rebuilds
        /// both trees over -500..500 on X and Y.
        /// </summary>
        public LightQuadTree myLightQuadTree;

        /// <summary>
        /// Holds only the DIRECTIONAL_LIGHT entries of myLights.
        /// </summary>
        public List<LightInstance> myDirectionalLights = new List<LightInstance>();
        /// <summary>
        /// When it has rooms, PORTALS culling goes through it instead of the quad tree;
        /// RenderMiniMap reads its bounds, and Clear does not reset it.
        /// </summary>
        public PortalManager myPortalManager = new PortalManager();

        /// <summary>
        /// Indexes myCameras directly, so it throws when no camera has been added, whereas
        /// GetCameraInstance returns null in that case.
        /// </summary>
        public CameraInstance CurrentCamera { get { return myCameras[myActiveCamera]; } }


        // --- Constructors ---
        public Scene()
        {
            // Clear creates the quad trees, default environment and environment manager, which
            // would otherwise stay null.
            Clear();
        }

        /// <summary>
        /// Added VPLs are submitted on every Render until Clear or Dispose empties the list.
        /// </summary>
        public void AddVPL(VPL aVpl)
        {
            myVPLLights.Add(aVpl);
        }

        /// <summary>
        /// Returns a square render target showing the portal bounds from above. A size of -1 takes
        /// a separate path: an 8x8 target, ONLYSHADOWS culling, an extra MENU pass with a null
        /// target followed by Sync, and no resizing of the renderer's targets. Any other size
        /// resizes the renderer's targets to aRenderSize for the pass and back to the back-buffer
        /// size afterwards.
        /// </summary>
        static public RenderTarget2D RenderMiniMap(int aRenderSize)
        {
            RenderTarget2D result;
            if (aRenderSize != -1)
            {
                result = new RenderTarget2D(Core.Instance.myDevice, aRenderSize, aRenderSize, false, SurfaceFormat.Color, DepthFormat.Depth24);
                Root.Instance.AddRendertarget(result);
            }
            else
            {
                result = new RenderTarget2D(Core.Instance.myDevice, 8, 8, false, SurfaceFormat.Color, DepthFormat.Depth24);
                Root.Instance.AddRendertarget(result);
            }
            Vector2 min;
            Vector2 max;
            Core.Instance.myLogicRenderer.myScene.myPortalManager.GetBounds(out min,out max);
            // The bounds become a square with a one-unit margin per side: min (-10,-4), max (30,6)
            // gives maxDiff 42, centre (10,1), so the square runs from (-11,-20) to (31,22).
            float maxDiff = System.Math.Max(max.X - min.X,max.Y - min.Y) + 2;

            Vector3 averagePos = new Vector3((min.X + max.X) * 0.5f,0f,(min.Y + max.Y) * 0.5f);
            min.X = averagePos.X - maxDiff * 0.5f;
            min.Y = averagePos.Z - maxDiff * 0.5f;
            max.X = averagePos.X + maxDiff * 0.5f;
            max.Y = averagePos.Z + maxDiff * 0.5f;


            // Half the square's side times cot 15 degrees, the height at which the 30-degree field
            // of view spans the whole square; for maxDiff 42 that is 21 * 3.732, about 78.4.
            float farPlane = maxDiff * 0.5f * (float)(Math.Cos(MathHelper.ToRadians(15)) / Math.Sin(MathHelper.ToRadians(15)));

            // Aspect 1 matches the square target, and the far plane is twice the camera height so
            // the ground sits well inside the depth range.
            Matrix mat1 = Matrix.CreatePerspectiveFieldOfView(MathHelper.ToRadians(30.0f), 1, 1.0f, farPlane*2);
            CameraInstance c1 = new CameraInstance(new Camera(), new Microsoft.Xna.Framework.Graphics.Viewport(0, 0, aRenderSize, aRenderSize), mat1);
            c1.myCamera.myZFar = farPlane*2;

            
            // Placed farPlane above the square's centre and turned a quarter turn about X to view
            // the XZ plane from above.
            c1.SetPosition(averagePos + new Vector3(0,farPlane,0));
            c1.PerformRotation(Matrix.CreateRotationX(-MathHelper.PiOver2));
            // Zero elapsed time, so the camera only takes on its new position and rotation before
            // rendering.
            c1.Update(0);
            if (aRenderSize != -1)
            {
                Core.Instance.myRenderer.CreateRenderTargets(new Point(aRenderSize, aRenderSize));
            }
            // Called twice with identical view and projection, so both successive updates see the
            // same camera.
            Core.Instance.myRenderer.myMotionBlurManager.Update(c1.myOrientationMatrix, mat1);
            Core.Instance.myRenderer.myMotionBlurManager.Update(c1.myOrientationMatrix, mat1);
            if (aRenderSize != -1)
            {
                Core.Instance.myLogicRenderer.RenderFrame(
                    c1,
                    result,
                    0.0f,
                    RenderingType.NO_GUI,
                    CullingType.ONLYSHADOWCASTERS);
            }
            else
            {
                Core.Instance.myLogicRenderer.RenderFrame(
                    c1,
                    result,
                    0.0f,
                    RenderingType.NO_GUI,
                    CullingType.ONLYSHADOWS);
            }

            if (aRenderSize == -1)
            {
                Core.Instance.myLogicRenderer.RenderFrame(
                    c1,
                    null,
                    0.0f,
                    RenderingType.MENU,
                    CullingType.ONLYSHADOWS);
                Core.Instance.myLogicRenderer.Sync();
            }

            // Post effects, the collector and the device target are reset so later frames do not
            // draw into the minimap target.
            Core.Instance.myRenderer.myLDRPostEffects.Clear();
            Core.Instance.myRenderer.myHDRPostEffects.Clear();
            Core.Instance.myLogicRenderer.myRenderProcessTarget.Clear();
            Core.Instance.myDevice.SetRenderTarget(null);
            if (aRenderSize != -1)
            {
                Core.Instance.myRenderer.CreateRenderTargets(
                new Point(
                 Core.Instance.myDevice.PresentationParameters.BackBufferWidth,
                 Core.Instance.myDevice.PresentationParameters.BackBufferHeight));
            }
            // Yields until the render thread reports it is finished, so the target has been drawn
            // before it is returned.
            while (!Core.Instance.IsRenderThreadFinished)
            {
                Thread.Sleep(0);
            }
            return result;
        }

        /// <summary>
        /// Disposes the Instance of every static and dynamic entry and every particle system, then
        /// empties the lists; the quad trees and environment become null, so the scene needs Clear
        /// before it renders again. Cameras, lights and helpers are only removed, and helpers are
        /// not disconnected.
        /// </summary>
        public void Dispose()
        {

            myQuadTree = null;
            myLightQuadTree = null;
            myEnviroment = null;

            myVPLLights.Clear();

            for (int i = 0; i < myParticles.Count; i++)
            {
                myParticles[i].Dispose();
            }
            myParticles.Clear();

            // Instances
            for (int i = 0; i < myInstanceList.Count; i++)
            {
                myInstanceList[i].myInstance.Dispose();
            }
            myInstanceList.Clear();
            
            // Static Instances/As of yet only used in editor
            for (int i = 0; i < myStaticInstanceList.Count; i++)
            {
                myStaticInstanceList[i].myInstance.Dispose();
            }
            myStaticInstanceList.Clear();

            // Cameras
            myCameras.Clear();

            // Lights
            myLights.Clear();
            myDirectionalLights.Clear();

            // Helpers
            myHelperList.Clear();
        }

        /// <summary>
        /// Returns the scene to an empty state without disposing anything, reusing and clearing an
        /// existing EnviromentManager; myPortalManager and myActiveCamera are left as they are.
        /// </summary>
        public void Clear()
        {
            myQuadTree = new QuadTree(new Vector2(-500, -500), new Vector2(500, 500),4);
            myLightQuadTree = new LightQuadTree(new Vector2(-500, -500), new Vector2(500, 500),2);
            myEnviroment = new Enviroment(null, null, null,new BoundingBox(), new BoundingBox());
            myVPLLights.Clear();
            myParticles.Clear();
            myInstanceList.Clear();
            myStaticInstanceList.Clear();
            myCameras.Clear();
            myLights.Clear();
            myDirectionalLights.Clear();
            myHelperList.Clear();
            if (myEnviroments == null)
            {
                myEnviroments = new EnviromentManager();
            }
            myEnviroments.Clear();

        }

        // --- Update ---

        public void InstanceUpdate(float aElapsedTime)
        {
            // Update Static Instances
            for (int i = 0; i < myStaticInstanceList.Count; i++)
            {
                // Static instances are updated but get no environment ID.
                myStaticInstanceList[i].myInstance.Update(aElapsedTime);
            }

            // Update Instances
            for (int i = 0; i < myInstanceList.Count; i++)
            {
                myInstanceList[i].myInstance.Update(aElapsedTime);
                // Recomputed after the instance's own update, so Render indexes
                // myEnviroments.myEnviroments with the environment for its new state.
                myInstanceList[i].myEnvID = Core.Instance.myCurrentScene.myEnviroments.GetEnv(myInstanceList[i].myInstance);
            }

            // Update Lights
            for (int i = 0; i < myLights.Count; i++)
            {
               myLights[i].Update(aElapsedTime);
            }


        }

        /// <summary>
        /// Order matters: instances and lights update before particles, cameras and helpers.
        /// </summary>
        public void Update(float aElapsedTime)
        {
            InstanceUpdate(aElapsedTime);

            // Update ParticleSystems
            for (int i = myParticles.Count-1; i >= 0; i--)
            {
                if (!myParticles[i].Update(aElapsedTime))
                {
                    myParticles.RemoveAt(i);
                }
            }

            // Update CameraInstances
            for (int i = 0; i < myCameras.Count; i++)
            {
                myCameras[i].Update(aElapsedTime); 
            }

            // Update Helpers
            for (int i = 0; i < myHelperList.Count; i++)
            {
                myHelperList[i].Update();
            }
        }

        /// <summary>
        /// Uses the active camera with PORTALS culling and throws if no camera exists.
        /// </summary>
        public void Render(RenderTargetCollector aRenderProcessTarget)
        {
            Render(aRenderProcessTarget, myCameras[myActiveCamera], CullingType.PORTALS);
        }

        /// <summary>
        /// Runs before any scene data reaches the collector in both Render and RenderShadows.
        /// </summary>
        private void PreRenderPass()
        {
            for (int i = 0; i < myHelperList.Count; i++)
            {
                myHelperList[i].Render();
            }
        }

        /// <summary>
        /// Submits instances, static geometry chosen by aCullingType, particles, lights and VPLs
        /// for one camera into aRenderProcessTarget.
        /// </summary>
        public void Render(RenderTargetCollector aRenderProcessTarget, CameraInstance aCamera,CullingType aCullingType)
        {
            PreRenderPass();
            aRenderProcessTarget.SetCameraData(new CameraStruct(aCamera));

            Frustum frustum = aCamera.myFrustrum;
            FixedPointFrustrum aFixedFrustum = aCamera.myFixedFrustrum;
            //render instances
            for (int i = 0; i < myInstanceList.Count; i++)
            {
                // An instance already stamped with the logic renderer's current frame is skipped,
                // so a second Render in the same frame does not submit it again.
                if (aCamera.myFrustrum.Intersects(myInstanceList[i].myInstance.myCurrentSphere) &&
                    myInstanceList[i].myInstance.myLastRenderFrame != Core.Instance.myLogicRenderer.myRenderFrame)
                {
                    myInstanceList[i].myInstance.myLastRenderFrame = Core.Instance.myLogicRenderer.myRenderFrame;
                    // Set just before each instance is submitted, pairing it with the environment
                    // ID from AddInstance or InstanceUpdate.
                    aRenderProcessTarget.SetEnvironment(Core.Instance.myCurrentScene.myEnviroments.myEnviroments[myInstanceList[i].myEnvID]);
                    myInstanceList[i].myInstance.RenderToProcessTarget(aRenderProcessTarget, ref aFixedFrustum);
                }
            }
            // Without rooms, PORTALS falls back to the same full quad tree pass as QUAD_TREE; a
            // culling type matching none of these branches submits no quad tree content.
            if (aCullingType == CullingType.PORTALS)
            {
                if (myPortalManager.mySceneRooms.Count > 0)
                {
                    myPortalManager.CullWithPortals(aCamera.myFrustrum, aCamera.myPosition, aRenderProcessTarget);
                }
                else
                {
                    myQuadTree.RenderToProcessTarget(ref frustum, ref aFixedFrustum, aRenderProcessTarget);
                }
            }

            //render static mesh instances
            if (aCullingType == CullingType.QUAD_TREE)
            {
                myQuadTree.RenderToProcessTarget(ref frustum, ref aFixedFrustum, aRenderProcessTarget);
            }
            if (aCullingType == CullingType.ONLYSHADOWCASTERS)
            {
                myQuadTree.RenderToProcessTargetNoShadowCasters(ref frustum, ref aFixedFrustum, aRenderProcessTarget);
            }
            if (aCullingType == CullingType.ONLYSHADOWS)
            {
                myQuadTree.RenderToProcessTargetOnlyShadows(ref frustum, ref aFixedFrustum, aRenderProcessTarget);
            }
        
            //render particles
            for (int i = 0; i < myParticles.Count; i++)
            {
                // Particle systems get the frustum to cull themselves, while lights and VPLs below
                // are added with no culling.
                myParticles[i].RenderToProcessTarget(aRenderProcessTarget, aCamera.myFrustrum);
            }

            //render lights
            for (int i = 0; i < myLights.Count; i++)
            {
                aRenderProcessTarget.AddLight(myLights[i]);
            }

            //render VPLs
            for (int i = 0; i < myVPLLights.Count; i++)
            {
                aRenderProcessTarget.AddVPLLight(myVPLLights[i]);
            }
        }

        /// <summary>
        /// Gathers shadow casters using the given matrices and myEnviroment for all of them.
        /// Dynamic or mesh-animated instances touching aViewFrustum are appended to myInstances for
        /// the caller instead of being submitted. Static ones are submitted: fully contained ones
        /// through AddToProcessTargetShadows, intersecting ones through
        /// RenderToProcessTargetShadows.
        /// </summary>
        public void RenderShadows(List<EnvInstance> myInstances, RenderTargetCollector aRenderProcessTarget, Frustum aFrustrum, FixedPointFrustrum aFixedPointFrustrum, Matrix aViewMatrix, Matrix aProjectionMatrix, float aFarPlane, Vector3 aCameraPosition, ref Frustum aViewFrustum)
        {
            PreRenderPass();
            //render instances
            Frustum frustum = aFrustrum;
            FixedPointFrustrum aFixedFrustum = aFixedPointFrustrum;
            aRenderProcessTarget.SetEnvironment(myEnviroment);
            aRenderProcessTarget.SetCameraData(new CameraStruct(aViewMatrix, aProjectionMatrix, aFarPlane, aCameraPosition));
            for (int i = 0; i < myInstanceList.Count; i++)
            {
                aFixedPointFrustrum.Contains(myInstanceList[i].myInstance.myFixedBoundingSphere);
                aFrustrum.Contains(myInstanceList[i].myInstance.myCurrentSphere);
                BoundingSphere bs2 = myInstanceList[i].myInstance.myCurrentSphere.Transform(aViewMatrix);
                BoundingSphere bs3 = myInstanceList[i].myInstance.myCurrentSphere.Transform(Matrix.Invert(aViewMatrix));

                // Classification uses only c, the sphere transformed by aViewMatrix tested against
                // aViewFrustum; Disjoint instances contribute nothing.
                ContainmentType c = aViewFrustum.Contains(bs2);
                ContainmentType c2 = aViewFrustum.Contains(bs3);
                switch (c)
                {
                    case ContainmentType.Disjoint:
                        break;
                    case ContainmentType.Contains:
                        if (myInstanceList[i].myInstance.myHasMeshAniamtion ||
                            myInstanceList[i].myInstance.myIsDynamic)
                        {
                            myInstances.Add(new EnvInstance(myInstanceList[i].myInstance, myInstanceList[i].myEnvID));
                        }
                        else
                        {
                            myInstanceList[i].myInstance.AddToProcessTargetShadows(aRenderProcessTarget);
                        }
                        break;
                    case ContainmentType.Intersects:
                        if (myInstanceList[i].myInstance.myHasMeshAniamtion ||
                            myInstanceList[i].myInstance.myIsDynamic)
                        {
                            myInstances.Add(new EnvInstance(myInstanceList[i].myInstance, myInstanceList[i].myEnvID));
                        }
                        else
                        {
                            myInstanceList[i].myInstance.RenderToProcessTargetShadows(aRenderProcessTarget,ref aFixedPointFrustrum);
                        }
                        break;
                }
            }

            //render static mesh instances
            myQuadTree.RenderToProcessTargetShadows(ref frustum, ref aFixedFrustum, aRenderProcessTarget, myInstances, aViewMatrix, ref aViewFrustum);
        }

        // --- LightInstances ---

        public void AddLightInstance(LightInstance aLightInstance)
        {
            // Adds to myLights and the light quad tree, and to myDirectionalLights if directional.
            // RemoveLightInstance repeats the same type check, so a light's type must not change
            // while it is in the scene.
            myLights.Add(aLightInstance);
            myLightQuadTree.AddLightInstance(aLightInstance);

            if (aLightInstance.myLightData.myLightType == LightType.DIRECTIONAL_LIGHT)
            {
                myDirectionalLights.Add(aLightInstance);
            }
        }

        public void RemoveLightInstance(LightInstance aLightInstance)
        {
            myLights.Remove(aLightInstance);
            myLightQuadTree.RemoveLightInstance(aLightInstance);
            if (aLightInstance.myLightData.myLightType == LightType.DIRECTIONAL_LIGHT)
            {
                myDirectionalLights.Remove(aLightInstance);
            }

        }

        // --- Helpers ---

        public void AddHelper(SceneHelper aHelper)
        {
            // Connect comes after the add and hands the helper this scene; Clear and Dispose empty
            // the list without disconnecting helpers.
            myHelperList.Add(aHelper);
            aHelper.Connect(this);
        }

        public void RemoveHelper(SceneHelper aHelper)
        {
            myHelperList.Remove(aHelper);
            aHelper.Disconnect();
        }

        // --- Instances ---

        public void AddInstance(Instance aInstance, bool addToQuadTree)
        {
            // The environment ID is read once here and refreshed on every InstanceUpdate; the
            // instance's VPLs are appended to myVPLLights.
            EnvInstance ei = new EnvInstance(aInstance, Core.Instance.myCurrentScene.myEnviroments.GetEnv(aInstance));
            myInstanceList.Add(ei);
            if (addToQuadTree)
            {
                myQuadTree.AddInstance(ei);
            }
            aInstance.GetVPLs(ref myVPLLights);
        }
        /// <summary>
        /// Removes only the first matching entry, always asks the quad tree to remove it regardless
        /// of how it was added, and leaves its VPLs and the instance undisposed.
        /// </summary>
        public void RemoveInstance(Instance aInstance)
        {
            for (int i = 0; i < myInstanceList.Count; i++)
            {
                if (myInstanceList[i].myInstance == aInstance)
                {
                    myInstanceList.RemoveAt(i);
                    break;
                }
            }
            myQuadTree.RemoveInstance(aInstance);
        }

        /// <summary>
        /// Returns the first name match, checking static instances before dynamic ones, or null if
        /// none matches.
        /// </summary>
        public Instance GetInstance(string aInstanceID)
        {
            for (int i = 0; i < myStaticInstanceList.Count; i++)
            {
                if (myStaticInstanceList[i].myInstance.myInstanceName == aInstanceID)
                {
                    return myStaticInstanceList[i].myInstance;
                }
            }
            for (int i = 0; i < myInstanceList.Count; i++)
            {
                if (myInstanceList[i].myInstance.myInstanceName == aInstanceID)
                {
                    return myInstanceList[i].myInstance;
                }
            }
            return null;
        }

        // --- Cameras ---
        public int AddCameraInstance(CameraInstance aCameraInstance)
        {
            myCameras.Add(aCameraInstance);
            // The returned index is the ID SetActiveCamera expects.
            return myCameras.Count - 1;
        }

        public Boolean SetActiveCamera(int aCameraID)
        {
            // Out-of-range IDs return false and leave the active camera unchanged.
            if (aCameraID < myCameras.Count)
            {
                myActiveCamera = aCameraID;
                return true;
            }
            return false;
        }

        public CameraInstance GetCameraInstance()
        {
            // Null on an empty list; otherwise the same camera as CurrentCamera.
            if (myCameras.Count == 0) return null;
            return myCameras[myActiveCamera];
        }
    }
}
