/*
 * Splits a scene into box-shaped rooms joined by quad portals and, each frame, walks that graph
 * from the room nearest the viewer to decide what gets rendered. CalculatePortalsAndRooms must run
 * first: it hands every instance and VPL to the rooms whose boxes touch them, links portals to
 * both rooms, and empties the scene's own lists. The public culling calls reset the visited flags
 * on rooms and portals, then recurse through portals the current frustum hits, narrowing the
 * frustum at each portal into a per-depth slot of myFrustrumStack. IsPointVisible reads the room
 * flags and frustum slots left by the latest cull.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Nemesis3D.Enviromental;
using Nemesis3DCommon;

namespace Nemesis3D
{
    public class PortalManager
    {
        /// <summary>
        /// Count of rooms visited in the latest culling pass; reset at the start of each public
        /// cull.
        /// </summary>
        public int myDrawnRooms;
        public int myCulledModels;
        /// <summary>
        /// True until the first successful portal crop of a pass; that crop's polygon and planes
        /// are copied into firstPortalVertices and firstPortalPlanes.
        /// </summary>
        bool isFirstPortal;
        public bool myRenderDebug;
        public List<Vector3> firstPortalVertices = new List<Vector3>();
        public List<Plane> firstPortalPlanes = new List<Plane>();
        public List<SceneRoom> mySceneRooms = new List<SceneRoom>();
        List<ScenePortal> myScenePortals = new List<ScenePortal>();
        /// <summary>
        /// One reusable volume per recursion depth, slots 0 to 19; a room reached at depth d is
        /// culled against slot d, so sibling portals at the same depth reuse a slot only after the
        /// previous branch has returned. Slots stay null until CalculatePortalsAndRooms fills them.
        /// </summary>
        BoundingVolume[] myFrustrumStack = new BoundingVolume[20];
        public List<int> myTraversedRooms = new List<int>();
        /// <summary>
        /// Running minimum and maximum of room extents in the XZ plane, seeded with opposite
        /// extremes so the first room sets both; GetBounds exposes them.
        /// </summary>
        Vector2 myLowerBounds = new Vector2(10000, 10000);
        Vector2 myHigherBounds = new Vector2(-10000, -10000);

        public void GetBounds(out Vector2 aLowerBound, out Vector2 aHigherBound)
        {
            aLowerBound = myLowerBounds;
            aHigherBound = myHigherBounds;
        }

        /// <summary>
        /// Preallocates space for 50 entries in the first-portal lists, which are cleared and
        /// refilled each pass.
        /// </summary>
        public PortalManager()
        {
            firstPortalVertices.Capacity = 50;
            firstPortalPlanes.Capacity = 50;
        }

        /// <summary>
        /// Linear search by room ID; throws when a portal names a room that is not in mySceneRooms.
        /// </summary>
        SceneRoom GetRoomForId(int aID)
        {
            for (int i = 0; i < mySceneRooms.Count; i++)
            {
                if (mySceneRooms[i].myRoomID == aID)
                {
                    return mySceneRooms[i];
                }
            }
            throw new Exception("Didn't find room for ID");
        }

        /// <summary>
        /// Replaces the frustum stack with 20 null slots, so CalculatePortalsAndRooms must run
        /// again before any culling call.
        /// </summary>
        public void Clear()
        {
            firstPortalVertices.Clear();
            firstPortalPlanes.Clear();
            mySceneRooms.Clear();
            myScenePortals.Clear();
            myFrustrumStack = new BoundingVolume[20];
            myTraversedRooms.Clear();
        }

        /// <summary>
        /// Adds each instance whose bounding sphere, grown by aRadius, touches the room box to that
        /// room's group for the instance's environment ID. An instance straddling two rooms is
        /// added to both; the per-frame render stamp in CullWithPortals keeps it from being
        /// submitted twice.
        /// </summary>
        void FindAllInstancesInsideBox(List<EnvInstance> someInstances, BoundingBox aRoom, SceneRoom aSceneRoom, float aRadius)
        {
            for (int i = 0; i < someInstances.Count; i++)
            {

                if (aRoom.Contains(new BoundingSphere(someInstances[i].myInstance.myCurrentSphere.Center, someInstances[i].myInstance.myCurrentSphere.Radius + aRadius)) != ContainmentType.Disjoint)
                {
                    aSceneRoom.GetWrapper(someInstances[i].myEnvID).myInstances.Add(someInstances[i].myInstance);
                }
            }
        }

        /// <summary>
        /// The test radius is the length of Vector3.Forward transformed by the light's world
        /// matrix, which is the matrix's scale along that axis. Example: a matrix with uniform
        /// scale 4 gives radius 4.
        /// </summary>
        void FindAllVPLsInsideBox(List<VPL> someVPLS, BoundingBox aRoom, SceneRoom aSceneRoom, float aRadius)
        {
            for (int i = 0; i < someVPLS.Count; i++)
            {
                if (aRoom.Contains(new BoundingSphere(someVPLS[i].myPosition, Vector3.TransformNormal(Vector3.Forward, someVPLS[i].myToWorldMatrix).Length())) != ContainmentType.Disjoint)
                {
                    aSceneRoom.myVPLS.Add(someVPLS[i]);
                }
            }
        }

        /// <summary>
        /// Only clears the first-portal vertex and plane lists.
        /// </summary>
        public void GenerateEnviroments()
        {
            firstPortalVertices.Clear();
            firstPortalPlanes.Clear();
        }

        /// <summary>
        /// Rebuilds the room graph from aPortalDataSet. Order matters: rooms must exist before
        /// instances are assigned and before portals look up their room IDs.
        /// </summary>
        public void CalculatePortalsAndRooms(Scene aScene, PortalDataSet aPortalDataSet)
        {
            mySceneRooms.Clear();
            myScenePortals.Clear();

            //Add all rooms
            for (int i = 0; i < aPortalDataSet.myRooms.Count; i++)
            {
                SceneRoom lNewRoom = new SceneRoom();
                lNewRoom.myExtents = aPortalDataSet.myRooms[i].myRoomConstraints;
                lNewRoom.myRoomID = aPortalDataSet.myRooms[i].myID;
                mySceneRooms.Add(lNewRoom);
            }

            //Assign instances to rooms
            for (int i = 0; i < mySceneRooms.Count; i++)
            {
                // Widen the XZ bounds with this room; Y is ignored.
                BoundingBox lRoom = mySceneRooms[i].myExtents;

                myLowerBounds = Vector2.Min(myLowerBounds, new Vector2(lRoom.Min.X, lRoom.Min.Z));
                myHigherBounds = Vector2.Max(myHigherBounds, new Vector2(lRoom.Max.X, lRoom.Max.Z));

                FindAllInstancesInsideBox(aScene.myInstanceList, lRoom, mySceneRooms[i], 0.0f);
                FindAllVPLsInsideBox(aScene.myVPLLights, lRoom, mySceneRooms[i], 0);
            }

            //Add portals and connect them with rooms
            for (int i = 0; i < aPortalDataSet.myPortals.Count; i++)
            {
                ScenePortal lNewPortal = new ScenePortal();
                // Throws if either room ID is missing from the data set.
                lNewPortal.myFirstRoom = GetRoomForId(aPortalDataSet.myPortals[i].myFirstRoomID);
                lNewPortal.mySecondRoom = GetRoomForId(aPortalDataSet.myPortals[i].mySecondRoomID);
                // Both rooms hold the same portal object, so traversal from either side sees the
                // same visited flag.
                lNewPortal.myFirstRoom.myPortals.Add(lNewPortal);
                lNewPortal.mySecondRoom.myPortals.Add(lNewPortal);
                lNewPortal.myPortalVertices.InsertRange(0, aPortalDataSet.myPortals[i].myPortalVertices);
                // Normal from the first three vertices; it is not normalized, since
                // CropFrustrumToPortal only uses the sign of a dot product with it. Each portal
                // needs at least three vertices here and four for cropping.
                lNewPortal.myNormal = Vector3.Cross(aPortalDataSet.myPortals[i].myPortalVertices[2] - aPortalDataSet.myPortals[i].myPortalVertices[0],
                    aPortalDataSet.myPortals[i].myPortalVertices[1] - aPortalDataSet.myPortals[i].myPortalVertices[0]);
                lNewPortal.myBoundingBox = BoundingBox.CreateFromPoints(lNewPortal.myPortalVertices);
                myScenePortals.Add(lNewPortal);
            }

            // Allocate the 20 per-depth frustum slots used by the culling recursion.
            for (int i = 0; i < 20; i++)
            {
                myFrustrumStack[i] = new BoundingVolume();
            }

            // Rooms now hold the instances and VPLs, so the scene keeps the originals as its
            // static list, starts an empty instance list, and its VPL list is emptied.
            aScene.myStaticInstanceList = aScene.myInstanceList;
            aScene.myInstanceList = new List<EnvInstance>();
            aScene.myVPLLights.Clear();
        }

        /// <summary>
        /// Grows a test sphere by 0.05 per pass until it touches some room box and returns the
        /// first such room in list order; a point inside a box is found on the first pass. Example:
        /// a point 0.12 outside the nearest box misses at radii 0.05 and 0.10 and matches at 0.15.
        /// </summary>
        public SceneRoom FindNearestRoom(Vector3 aPosition)
        {
            float lRadius = 0.05f;
            while (true)
            {
                for (int i = 0; i < mySceneRooms.Count; i++)
                {
                    if (mySceneRooms[i].myExtents.Contains(new BoundingSphere(aPosition, lRadius)) != ContainmentType.Disjoint)
                    {
                        return mySceneRooms[i];
                    }
                }
                lRadius += 0.05f;
            }
        }

        /// <summary>
        /// Returns the first room unless aRoom is the first room, in which case the second.
        /// </summary>
        SceneRoom GetOtherRoom(ScenePortal aPortal, SceneRoom aRoom)
        {
            if (aPortal.myFirstRoom != aRoom)
            {
                return aPortal.myFirstRoom;
            }
            else
            {
                return aPortal.mySecondRoom;
            }
        }

        /// <summary>
        /// Scratch buffers shared by every CropFrustrumToPortal call to avoid per-frame allocation;
        /// their contents are only valid until the next call.
        /// </summary>
        List<Plane> clippedPlanes = new List<Plane>();
        List<Vector3> clippedVerts = new List<Vector3>();
        Vector3[] polygon = new Vector3[4];

        /// <summary>
        /// Narrows the frustum for looking through one portal and leaves the result in
        /// myFrustrumStack[aDepth]. The slot first receives a copy of aFrustrum and stays that copy
        /// when the near plane cuts the portal, when clipping leaves fewer than three vertices, or
        /// when fewer than three valid edge planes can be built.
        /// </summary>
        void CropFrustrumToPortal(BoundingVolume aFrustrum, List<Vector3> aPortalVertices, Vector3 aStartPosition, int aRoomID, ScenePortal aPortal, int aDepth)
        {
            myFrustrumStack[aDepth].Clear();
            myFrustrumStack[aDepth].AddSomePlanes(aFrustrum.myPlanes);
            BoundingVolume lNewFrustrum = myFrustrumStack[aDepth];
            // The sign of this dot product tells which side of the portal the viewer is on; the
            // branches list the quad as 0,1,3,2 or as the reversed loop 0,2,3,1 so the edge planes
            // built below face the same way from either side.
            if (Vector3.Dot(aPortalVertices[0] - aStartPosition, aPortal.myNormal) > 0)
            {
                polygon[0] = aPortalVertices[0];
                polygon[1] = aPortalVertices[1];
                polygon[2] = aPortalVertices[3];
                polygon[3] = aPortalVertices[2];
            }
            else
            {
                polygon[0] = aPortalVertices[0];
                polygon[1] = aPortalVertices[2];
                polygon[2] = aPortalVertices[3];
                polygon[3] = aPortalVertices[1];
            }
            
            // The viewer is touching or standing in the portal, so narrowing would cut away what
            // should be seen; the parent frustum is kept.
            if (lNewFrustrum.NearPlaneIntersects(polygon))
            {
                return;
            }

            clippedVerts.Clear();
            // Clip the portal quad against the current volume; the result is the visible part of
            // the opening.
            lNewFrustrum.Clip(ref polygon, ref clippedVerts);

            if (clippedVerts.Count < 3)
            {
                return;
            }

            clippedPlanes.Clear();
            // Keep the first two planes of the current volume and replace its others with planes
            // through the eye point and each clipped edge.
            clippedPlanes.Add(lNewFrustrum.myPlanes[0]);
            clippedPlanes.Add(lNewFrustrum.myPlanes[1]);

            for (int i = 0; i < clippedVerts.Count; i++)
            {
                Plane lpl = new Plane(aStartPosition, clippedVerts[i], clippedVerts[(i + 1) % clippedVerts.Count]);
                // Degenerate edges, such as two coincident clipped vertices or an edge in line
                // with the eye, give a NaN plane and are dropped.
                if (!double.IsNaN(lpl.D))
                {
                    clippedPlanes.Add(lpl);
                }
            }

            // Two kept planes plus at least three edge planes are needed to close the volume.
            if (clippedPlanes.Count() < 5)
            {
                return;
            }
            lNewFrustrum.Clear();
            lNewFrustrum.AddSomePlanes(clippedPlanes);

            // Record only the first successful crop of the pass into the public lists.
            if (isFirstPortal)
            {
                for (int i = 0; i < clippedVerts.Count; i++)
                {
                    firstPortalVertices.Add(clippedVerts[i]);
                }
                for (int i = 0; i < lNewFrustrum.myPlanes.Count; i++)
                {
                    firstPortalPlanes.Add(lNewFrustrum.myPlanes[i]);
                }
                isFirstPortal = false;
            }
        }

        /// <summary>
        /// Visits one room: submits its instances and VPLs that intersect aFrustrum, marks the room
        /// visited, then recurses into unvisited rooms behind portals whose boxes the frustum hits,
        /// each with a frustum cropped to that portal at aDepth + 1.
        /// </summary>
        void CullWithPortals(BoundingVolume aFrustrum, SceneRoom aRoom, Vector3 aStartPosition, RenderTargetCollector aRenderProcessTarget, int aDepth)
        {
            // The visited flag stops cycles in the room graph and repeat visits through a second
            // portal.
            if (aRoom.myHasBeenRendered)
            {
                return;
            }

            myTraversedRooms.Add(aRoom.myRoomID);

            myDrawnRooms++;

            for (int i = 0; i < aRoom.myEnvironmentInstanceList.Count; i++)
            {
                if (aRoom.myEnvironmentInstanceList[i].myInstances.Count > 0)
                {
                    // Instances are grouped per environment, so the collector's environment is set
                    // once before that group's instances are submitted.
                    aRenderProcessTarget.SetEnvironment(Core.Instance.myCurrentScene.myEnviroments.myEnviroments[aRoom.myEnvironmentInstanceList[i].myEnviroment]);
                    for (int j = 0; j < aRoom.myEnvironmentInstanceList[i].myInstances.Count; j++)
                    {

                        // The frame stamp keeps an instance listed in several rooms from being
                        // submitted more than once per frame.
                        if (aRoom.myEnvironmentInstanceList[i].myInstances[j].myLastRenderFrame != Core.Instance.myLogicRenderer.myRenderFrame && aFrustrum.Intersects(aRoom.myEnvironmentInstanceList[i].myInstances[j].myCurrentSphere))
                        {
                            aRoom.myEnvironmentInstanceList[i].myInstances[j].myLastRenderFrame = Core.Instance.myLogicRenderer.myRenderFrame;
                            aRoom.myEnvironmentInstanceList[i].myInstances[j].RenderToProcessTarget(aRenderProcessTarget, aFrustrum);
                        }
                    }
                }
            }
            for (int i = 0; i < aRoom.myVPLS.Count; i++)
            {
                // VPLs use the same frame stamp so a light shared by rooms is added once.
                if (aFrustrum.Intersects(aRoom.myVPLS[i].myCurrentSphere))
                {
                    if (aRoom.myVPLS[i].myLastRenderFrame != Core.Instance.myLogicRenderer.myRenderFrame)
                    {
                        aRoom.myVPLS[i].myLastRenderFrame = Core.Instance.myLogicRenderer.myRenderFrame;
                        aRenderProcessTarget.AddVPLLight(aRoom.myVPLS[i]);
                    }
                }
            }

            // Set before recursing so rooms reached through this room's portals cannot come back
            // into it.
            aRoom.myHasBeenRendered = true;
            int lRecursion = 0;
            int lNearestPortal = -1;
            float lNeartPortalDistance = 1e+27f;
            for (int i = 0; i < aRoom.myPortals.Count; i++)
            {
                // Track the portal whose box center is nearest the start position in XZ, ignoring
                // height. Example: start (1,5,2) and center (2,0,4) give sqrt(1+4), about 2.24.
                Vector3 lRoomOriginToPortal = (aRoom.myPortals[i].myBoundingBox.Max+aRoom.myPortals[i].myBoundingBox.Min)/2;
                float lDist =  (new Vector2(aStartPosition.X, aStartPosition.Z) - new Vector2(lRoomOriginToPortal.X,lRoomOriginToPortal.Z)).Length();
                if(lDist<lNeartPortalDistance)
                {
                    lNeartPortalDistance = lDist;
                    lNearestPortal = i;
                }

                // The portal is tested as a box, so a hit only means its bounds overlap the
                // volume; the crop does the finer test.
                if (aFrustrum.Intersects(aRoom.myPortals[i].myBoundingBox))
                {
                    aRoom.myPortals[i].myHasBeenRendered = true;
                    if (GetOtherRoom(aRoom.myPortals[i], aRoom).myHasBeenRendered == false)
                    {
                        lRecursion++;
                        CropFrustrumToPortal(aFrustrum, aRoom.myPortals[i].myPortalVertices, aStartPosition, aRoom.myRoomID, aRoom.myPortals[i], aDepth + 1);
                        CullWithPortals(myFrustrumStack[aDepth + 1], GetOtherRoom(aRoom.myPortals[i], aRoom), aStartPosition, aRenderProcessTarget, aDepth + 1);
                    }
                }
            }
            // If no portal led anywhere and one lies within 3 units in XZ, go through the nearest
            // one with an uncropped copy of the current frustum, so the room just behind a nearby
            // portal is still processed. With no portals the distance stays 1e27 and this is
            // skipped.
            if (lRecursion == 0 && lNeartPortalDistance<3)
            {
                aRoom.myPortals[lNearestPortal].myHasBeenRendered = true;
                if (GetOtherRoom(aRoom.myPortals[lNearestPortal], aRoom).myHasBeenRendered == false)
                {
                    myFrustrumStack[aDepth + 1].Clear();
                    myFrustrumStack[aDepth + 1].AddSomePlanes(aFrustrum.myPlanes);
                    CullWithPortals(myFrustrumStack[aDepth + 1], GetOtherRoom(aRoom.myPortals[lNearestPortal], aRoom), aStartPosition, aRenderProcessTarget, aDepth + 1);
                }
            }
        }

        /// <summary>
        /// Shadow variant of the room walk: animated or dynamic instances are gathered into
        /// myInstances with their environment ID for the caller, other hit instances go straight to
        /// the shadow collector. It has no nearest-portal fallback.
        /// </summary>
        void CullWithPortalsShadows(BoundingVolume aFrustrum, SceneRoom aRoom, Vector3 aStartPosition, RenderTargetCollector aRenderProcessTarget, List<EnvInstance> myInstances, int aDepth)
        {
            if (aRoom.myHasBeenRendered)
            {
                return;
            }

            myTraversedRooms.Add(aRoom.myRoomID);

            myDrawnRooms++;

            for (int i = 0; i < aRoom.myEnvironmentInstanceList.Count; i++)
            {
                if (aRoom.myEnvironmentInstanceList[i].myInstances.Count > 0)
                {
                    aRenderProcessTarget.SetEnvironment(Core.Instance.myCurrentScene.myEnviroments.myEnviroments[aRoom.myEnvironmentInstanceList[i].myEnviroment]);
                    for (int j = 0; j < aRoom.myEnvironmentInstanceList[i].myInstances.Count; j++)
                    {

                        if (aRoom.myEnvironmentInstanceList[i].myInstances[j].myLastRenderFrame != Core.Instance.myLogicRenderer.myRenderFrame && aFrustrum.Intersects(aRoom.myEnvironmentInstanceList[i].myInstances[j].myCurrentSphere))
                        {
                            if (aRoom.myEnvironmentInstanceList[i].myInstances[j].myHasMeshAniamtion || aRoom.myEnvironmentInstanceList[i].myInstances[j].myIsDynamic)
                            {
                                myInstances.Add(new EnvInstance(aRoom.myEnvironmentInstanceList[i].myInstances[j], aRoom.myEnvironmentInstanceList[i].myEnviroment));
                            }
                            else
                            {
                                aRoom.myEnvironmentInstanceList[i].myInstances[j].AddToProcessTargetShadows(aRenderProcessTarget);
                            }
                        }
                    }
                }
            }
            for (int i = 0; i < aRoom.myVPLS.Count; i++)
            {
                if (aFrustrum.Intersects(aRoom.myVPLS[i].myCurrentSphere))
                {
                    if (aRoom.myVPLS[i].myLastRenderFrame != Core.Instance.myLogicRenderer.myRenderFrame)
                    {
                        aRoom.myVPLS[i].myLastRenderFrame = Core.Instance.myLogicRenderer.myRenderFrame;
                        aRenderProcessTarget.AddVPLLight(aRoom.myVPLS[i]);
                    }
                }
            }

            aRoom.myHasBeenRendered = true;
            for (int i = 0; i < aRoom.myPortals.Count; i++)
            {
                if (aFrustrum.Intersects(aRoom.myPortals[i].myBoundingBox))
                {
                    aRoom.myPortals[i].myHasBeenRendered = true;
                    if (GetOtherRoom(aRoom.myPortals[i], aRoom).myHasBeenRendered == false)
                    {
                        CropFrustrumToPortal(aFrustrum, aRoom.myPortals[i].myPortalVertices, aStartPosition, aRoom.myRoomID, aRoom.myPortals[i], aDepth + 1);
                        CullWithPortalsShadows(myFrustrumStack[aDepth+1], GetOtherRoom(aRoom.myPortals[i], aRoom), aStartPosition, aRenderProcessTarget, myInstances, aDepth+1);
                    }
                }
            }
        }

        /// <summary>
        /// Debug draw of every portal box and room box, whether visited or not.
        /// </summary>
        public void RenderPortals()
        {
            for (int i = 0; i < myScenePortals.Count; i++)
            {
                Core.Instance.myLogicRenderer.myDebugRenderer.RenderDebugFull(myScenePortals[i].myBoundingBox, Matrix.Identity, Color.DarkBlue.ToVector4());
            }
            for (int i = 0; i < mySceneRooms.Count; i++)
            {
                Core.Instance.myLogicRenderer.myDebugRenderer.RenderDebugFull(mySceneRooms[i].myExtents, Matrix.Identity, Color.DarkRed.ToVector4());
            }
        }

        /// <summary>
        /// Reused root volume for each pass; IsPointVisible also reads it, so it holds the frustum
        /// of the most recent cull.
        /// </summary>
        BoundingVolume origFrustum = new BoundingVolume();
        
        /// <summary>
        /// Entry point for the main pass: copies the frustum into origFrustum, resets counters,
        /// first-portal data and every visited flag, then walks from the room nearest aPosition at
        /// depth 0. Returns true in every case.
        /// </summary>
        public bool CullWithPortals(Frustum aFrustrum, Vector3 aPosition, RenderTargetCollector aRenderProcessTarget)
        {
            origFrustum.Clear();
            origFrustum.AddSomePlanes(aFrustrum);

            myDrawnRooms = 0;
            myCulledModels = 0;
            firstPortalVertices.Clear();
            firstPortalPlanes.Clear();
            isFirstPortal = true;
            myTraversedRooms.Clear();

            for (int i = 0; i < myScenePortals.Count; i++)
            {
                myScenePortals[i].myHasBeenRendered = false;
            }
            for (int i = 0; i < mySceneRooms.Count; i++)
            {
                mySceneRooms[i].myHasBeenRendered = false;
            }

            SceneRoom lStartRoom = FindNearestRoom(aPosition);
            CullWithPortals(origFrustum, lStartRoom, aPosition, aRenderProcessTarget, 0);

            // Debug colors: visited portals violet, others dark blue; visited rooms green, others
            // dark red.
            if (myRenderDebug)
            {
                for (int i = 0; i < myScenePortals.Count; i++)
                {
                    if (myScenePortals[i].myHasBeenRendered == false)
                    {
                        Core.Instance.myLogicRenderer.myDebugRenderer.RenderDebug(myScenePortals[i].myBoundingBox, Matrix.Identity, Color.DarkBlue.ToVector4());
                    }
                    else
                    {
                        Core.Instance.myLogicRenderer.myDebugRenderer.RenderDebug(myScenePortals[i].myBoundingBox, Matrix.Identity, Color.BlueViolet.ToVector4());
                    }
                }
                int lRenderedRooms = 0;
                for (int i = 0; i < mySceneRooms.Count; i++)
                {
                    if (mySceneRooms[i].myHasBeenRendered == false)
                    {
                        Core.Instance.myLogicRenderer.myDebugRenderer.RenderDebug(mySceneRooms[i].myExtents, Matrix.Identity, Color.DarkRed.ToVector4());
                    }
                    else
                    {
                        Core.Instance.myLogicRenderer.myDebugRenderer.RenderDebug(mySceneRooms[i].myExtents, Matrix.Identity, Color.Green.ToVector4());
                        lRenderedRooms++;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Same reset and start as the main pass, but runs the shadow walk and fills myInstances
        /// with animated and dynamic instances. Returns true in every case.
        /// </summary>
        public bool CullWithPortalsShadows(Frustum aFrustrum, Vector3 aPosition, RenderTargetCollector aRenderProcessTarget, List<EnvInstance> myInstances)
        {
            origFrustum.Clear();
            origFrustum.AddSomePlanes(aFrustrum);

            myDrawnRooms = 0;
            myCulledModels = 0;
            firstPortalVertices.Clear();
            firstPortalPlanes.Clear();
            isFirstPortal = true;
            myTraversedRooms.Clear();

            for (int i = 0; i < myScenePortals.Count; i++)
            {
                myScenePortals[i].myHasBeenRendered = false;
            }
            for (int i = 0; i < mySceneRooms.Count; i++)
            {
                mySceneRooms[i].myHasBeenRendered = false;
            }

            SceneRoom lStartRoom = FindNearestRoom(aPosition);
            CullWithPortalsShadows(origFrustum, lStartRoom, aPosition, aRenderProcessTarget, myInstances, 0);

            return true;
        }


        /// <summary>
        /// Answers from the state of the latest cull: room flags say which rooms were reached, and
        /// the test runs against origFrustum and the stack slots rather than aFrustrum. Only portal
        /// flags are reset, to serve as this search's visited markers, so a cull pass must run
        /// first and its portal flags are overwritten.
        /// </summary>
        public bool IsPointVisible(Frustum aFrustrum, Vector3 aStartPoint, Vector3 aPoint)
        {
            for (int i = 0; i < myScenePortals.Count; i++)
            {
                myScenePortals[i].myHasBeenRendered = false;
            }

            SceneRoom lStartRoom = FindNearestRoom(aStartPoint);
            return IsPointVisible(origFrustum, lStartRoom, aStartPoint, aPoint, 0);
        }

        /// <summary>
        /// Searches only rooms reached by the latest cull; returns true when the point lies in this
        /// room's box and inside the volume, otherwise tries each portal not yet tried in this
        /// search that the volume hits and that leads to a reached room, returning true on the
        /// first success.
        /// </summary>
        public bool IsPointVisible(BoundingVolume aFrustrum, SceneRoom aRoom, Vector3 aStartPoint, Vector3 aPoint,int aDepth)
        {
            if (aRoom.myHasBeenRendered == false)
            {
                return false;
            }

            if (aRoom.myExtents.Contains(aPoint) == ContainmentType.Contains)
            {
                if (aFrustrum.Intersects(aPoint))
                {
                    return true;
                }
            }

            for (int i = 0; i < aRoom.myPortals.Count; i++)
            {
                if (aRoom.myPortals[i].myHasBeenRendered == false)
                {
                    if (aFrustrum.Intersects(aRoom.myPortals[i].myBoundingBox))
                    {
                        aRoom.myPortals[i].myHasBeenRendered = true;
                        if (GetOtherRoom(aRoom.myPortals[i], aRoom).myHasBeenRendered == true)
                        {
                            if (IsPointVisible(myFrustrumStack[aDepth+1], GetOtherRoom(aRoom.myPortals[i], aRoom), aStartPoint, aPoint, aDepth + 1))
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }
    }
}
