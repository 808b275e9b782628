/*
 * Answers spatial queries over a level's mesh instances: ground-height lookups, and ray casts
 * against static objects, ground pieces and moving obstacles. The XZ plane between myMinPos and
 * myMaxPos is cut into a square grid, and three grids of per-cell lists plus several flat lists
 * hold the instances; outside code fills these public lists after construction. Every query maps
 * positions to cells with CalcGridPos and keeps its best candidate in a CollisionData. The value
 * 1e27 from CollisionData.ourDefaultDistance marks a miss. myOctree must be assigned before
 * GetYAtPosition runs, and Update advances the moving instances each frame.
 */
using System;
using System.Collections.Generic;
using System.Runtime;
using Microsoft.Xna.Framework;

namespace Common
{
    public class MoveableWorld
    {
        /// <summary>
        /// ObjectRayIntersects tests every instance in this list one by one, with no grid lookup.
        /// </summary>
        public List<MeshDataInstance> myObjects;
        /// <summary>
        /// Only Update reads this list; no query here uses it.
        /// </summary>
        public List<MeshDataInstance> myAnimatedObjects;
        public List<MeshDataInstance> myGroundObjects;
        /// <summary>
        /// Per-cell lists read by RayIntersects, which looks only at the ray origin's cell and its
        /// neighbours.
        /// </summary>
        public List<MeshDataInstance>[,] myGrid;
        /// <summary>
        /// Per-cell lists read by RayIntersectsReal as it walks the cells along a ray.
        /// </summary>
        public List<MeshDataInstance>[,] myRealGrid;
        /// <summary>
        /// Per-cell lists read by both height queries, always at the single cell under the query
        /// position.
        /// </summary>
        public List<MeshDataInstance>[,] myGroundGrid;
        /// <summary>
        /// Moving obstacles, which the dynamic height query and every ray cast except
        /// ObjectRayIntersects check in full, with no grid culling.
        /// </summary>
        public List<MeshDataInstance> myDynamicObstacles;
        /// <summary>
        /// The constructor does not create this octree, and GetYAtPosition calls it
        /// unconditionally, so it must be set before that query runs.
        /// </summary>
        public MeshOctree myOctree;

        /// <summary>
        /// Size of one cell in world units, where X is the world X size and Y holds the world Z
        /// size.
        /// </summary>
        public Vector2 myGridSize;
        /// <summary>
        /// The Y of these bounds is a world Z coordinate. The only constructor overwrites both
        /// initializers.
        /// </summary>
        public Vector2 myMinPos = new Vector2(-300, -300);
        public Vector2 myMaxPos = new Vector2(700, 700);

        /// <summary>
        /// Number of cells per axis. Each grid is myGridCount by myGridCount, and CalcGridPos
        /// clamps indexes to myGridCount - 1.
        /// </summary>
        int myGridCount = 20;

        /// <summary>
        /// Example: bounds (-300, -300) to (700, 700) with 20 cells give myGridSize (50, 50).
        /// aGridCount must be positive for the size and the grids to be usable. Every cell list
        /// starts empty.
        /// </summary>
        public MoveableWorld(Vector2 aMinPos, Vector2 aMaxPos, int aGridCount)
        {
            myMinPos = aMinPos;
            myMaxPos = aMaxPos;
            myGridCount = aGridCount;
            myGridSize = (myMaxPos - myMinPos) / myGridCount;

            myObjects = new List<MeshDataInstance>();
            myAnimatedObjects = new List<MeshDataInstance>();
            myGroundObjects = new List<MeshDataInstance>();
            myDynamicObstacles = new List<MeshDataInstance>();

            myGrid = new List<MeshDataInstance>[aGridCount, aGridCount];
            myRealGrid = new List<MeshDataInstance>[aGridCount, aGridCount];
            myGroundGrid = new List<MeshDataInstance>[aGridCount, aGridCount];

            for (int i = 0; i < aGridCount; i++)
            {
                for (int j = 0; j < aGridCount; j++)
                {
                    myGroundGrid[i, j] = new List<MeshDataInstance>();
                    myGrid[i, j] = new List<MeshDataInstance>();
                    myRealGrid[i, j] = new List<MeshDataInstance>();
                }
            }
        }

        /// <summary>
        /// Adds the instance only to myDynamicObstacles. It therefore joins GetYAtPositionDynamic
        /// and the ray casts built on RayIntersectsDynamics, but no grid.
        /// </summary>
        public void AddDynamicObject(MeshDataInstance aMeshInstance)
        {
            myDynamicObstacles.Add(aMeshInstance);
        }

        /// <summary>
        /// Dynamic obstacles advance before animated objects, and each instance receives
        /// aElapsedTime unchanged.
        /// </summary>
        public void Update(float aElapsedTime)
        {
            for (int i = 0; i < myDynamicObstacles.Count; i++)
            {
                myDynamicObstacles[i].Update(aElapsedTime);
            }
            for (int j = 0; j < myAnimatedObjects.Count; j++)
            {
                myAnimatedObjects[j].Update(aElapsedTime);
            }
        }

        /// <summary>
        /// Maps world X to a column and world Z to a row. Example with min -300 and cell size 50: X
        /// = 25 gives 325 / 50 = 6.5, truncated to 6. X = 725 gives 20.5, truncated to 20 and
        /// clamped to 19. X = -310 gives -0.2, which truncates toward zero to 0. The result is
        /// always a valid grid index.
        /// </summary>
        public void CalcGridPos(Vector3 aPosition, ref Point aGridPosition)
        {
            aGridPosition.X = (int)((aPosition.X - myMinPos.X) / myGridSize.X);
            aGridPosition.Y = (int)((aPosition.Z - myMinPos.Y) / myGridSize.Y);

            aGridPosition.X = Math.Max(aGridPosition.X, 0);
            aGridPosition.Y = Math.Max(aGridPosition.Y, 0);

            aGridPosition.X = Math.Min(aGridPosition.X, myGridCount - 1);
            aGridPosition.Y = Math.Min(aGridPosition.Y, myGridCount - 1);
        }


        /// <summary>
        /// Same mapping without truncation or clamping, so positions outside the bounds give values
        /// below 0 or at least myGridCount.
        /// </summary>
        public void CalcGridPos(Vector3 aPosition, ref Vector2 aGridPosition)
        {
            aGridPosition.X = (aPosition.X - myMinPos.X) / myGridSize.X;
            aGridPosition.Y = (aPosition.Z - myMinPos.Y) / myGridSize.Y;
        }



        /// <summary>
        /// Returns the highest surface under aPosition from the ground cell and the octree.
        /// Distance holds a Y height here, not a ray distance, and is -100000 when nothing is
        /// found.
        /// </summary>
        public CollisionData GetYAtPosition(Vector3 aPosition)
        {
            Point lCenterFragment = new Point();
            CalcGridPos(aPosition, ref lCenterFragment);

            CollisionData lReturn = new CollisionData();
            lReturn.Init();
            // -100000 serves as the floor for no ground, and any real height replaces it.
            float lMaxY = -100000;
            lReturn.Distance = -100000;
            List<MeshDataInstance> lGroundList = myGroundGrid[lCenterFragment.X, lCenterFragment.Y];

            for (int j = 0; j < lGroundList.Count; j++)
            {
                CollisionData lGroundCollisionData = lGroundList[j].GetYAtPosition(aPosition);
                if (lGroundCollisionData.Distance != 1e+27f)
                {
                    // The name comes from the highest instance that is not attached, while the
                    // height, normal and flags come from the highest instance of any kind, so the
                    // two can describe different instances.
                    if (lGroundList[j].myIsAttached == false)
                    {
                        if (lGroundCollisionData.Distance > lMaxY)
                        {
                            lMaxY = lGroundCollisionData.Distance;
                            lReturn.Name = lGroundCollisionData.Name;
                        }
                    }
                    if (lGroundCollisionData.Distance > lReturn.Distance)
                    {
                        lReturn.Distance = lGroundCollisionData.Distance;
                        lReturn.CollisionNormal = lGroundCollisionData.CollisionNormal;
                        lReturn.CollisionPosition = lGroundCollisionData.CollisionPosition;
                        lReturn.LethalCollision = lGroundCollisionData.LethalCollision;
                        lReturn.ReflectiveCollision = lGroundCollisionData.ReflectiveCollision;
                    }
                }
            }

            // Position is rebuilt from the query point and the chosen height. With no ground hit,
            // its Y is -100000.
            lReturn.CollisionPosition = new Vector3(aPosition.X, lReturn.Distance, aPosition.Z);

            CollisionData lPreferedOctreeCollisionData = myOctree.GetYAtPosition(aPosition);

            // Puts the octree result into the same height form: a miss becomes -100000, and a hit
            // uses the Y of its collision point.
            if (lPreferedOctreeCollisionData.Distance == 1e+27f)
                lPreferedOctreeCollisionData.Distance = -100000;
            else
                lPreferedOctreeCollisionData.Distance = lPreferedOctreeCollisionData.CollisionPosition.Y;

            lPreferedOctreeCollisionData.CollisionPosition = new Vector3(aPosition.X, lPreferedOctreeCollisionData.Distance, aPosition.Z);

            // The octree result wins only when it is strictly higher. On a tie, or when neither
            // source hit, the grid result is returned.
            if (lPreferedOctreeCollisionData.Distance > lReturn.Distance)
                return lPreferedOctreeCollisionData;
            else
                return lReturn;
        }


        /// <summary>
        /// Works like GetYAtPosition but covers moving geometry only: every dynamic obstacle, plus
        /// the instances flagged myIsDynamic in the ground cell under the position. The octree is
        /// not consulted.
        /// </summary>
        public CollisionData GetYAtPositionDynamic(Vector3 aPosition)
        {
            Point lCenterFragment = new Point();
            CalcGridPos(aPosition, ref lCenterFragment);

            CollisionData lReturn = new CollisionData();
            lReturn.Init();

            // lMaxYDynamics tracks the highest non-attached hit, which supplies Name. lMaxYGround
            // tracks the highest hit overall, which supplies Distance and LethalCollision.
            float lMaxYDynamics = -100000;
            float lMaxYGround = -100000;

            List<MeshDataInstance> lGroundList = myGroundGrid[lCenterFragment.X, lCenterFragment.Y];

            for (int i = 0; i < myDynamicObstacles.Count; i++)
            {
                CollisionData lObstacleCollisionData = myDynamicObstacles[i].GetYAtPosition(aPosition);
                if (lObstacleCollisionData.Distance != 1e+27f)
                {
                    if (myDynamicObstacles[i].myIsAttached == false)
                    {
                        if (lObstacleCollisionData.Distance > lMaxYDynamics)
                        {
                            lMaxYDynamics = lObstacleCollisionData.Distance;
                            lReturn.Name = lObstacleCollisionData.Name;
                        }
                    }
                    if (lObstacleCollisionData.Distance > lMaxYGround)
                    {
                        lMaxYGround = lObstacleCollisionData.Distance;
                        lReturn.LethalCollision = lObstacleCollisionData.LethalCollision;
                    }
                }
            }

            for (int j = 0; j < lGroundList.Count; j++)
            {
                // Only ground pieces flagged dynamic are considered, so static ground never
                // affects this result.
                if (lGroundList[j].myIsDynamic)
                {
                    CollisionData lGroundCollisionData = lGroundList[j].GetYAtPosition(aPosition);
                    if (lGroundCollisionData.Distance != 1e+27f)
                    {
                        if (lGroundList[j].myIsAttached == false)
                        {
                            if (lGroundCollisionData.Distance > lMaxYDynamics)
                            {
                                lMaxYDynamics = lGroundCollisionData.Distance;
                                lReturn.Name = lGroundCollisionData.Name;
                            }
                        }
                        if (lGroundCollisionData.Distance > lMaxYGround)
                        {
                            lMaxYGround = lGroundCollisionData.Distance;
                            lReturn.LethalCollision = lGroundCollisionData.LethalCollision;
                        }
                    }
                }
            }

            // Only Distance, position, Name and LethalCollision are filled; the normal stays Up
            // and ReflectiveCollision stays false from Init. With no hit, Distance is -100000
            // rather than the 1e27 mark.
            lReturn.Distance = lMaxYGround;
            lReturn.CollisionPosition = new Vector3(aPosition.X, lMaxYGround, aPosition.Z);

            return lReturn;
        }


        /// <summary>
        /// Casts aRay against the dynamic obstacles and keeps the nearest hit.
        /// </summary>
        public bool RayIntersectsDynamics(ref Ray aRay, float aLength, bool aUseConvexFlag, out CollisionData aResult, bool aOnlyAnimatedFlag)
        {
            Point lCenterFragment = new Point();
            CalcGridPos(aRay.Position, ref lCenterFragment);

            aResult = new CollisionData();
            aResult.Init();

            for (int i = 0; i < myDynamicObstacles.Count; i++)
            {
                // With aOnlyAnimatedFlag set, obstacles whose animation time stamp is 0 or equals
                // the animation length are skipped, so only obstacles partway through their
                // animation are tested.
                if (aOnlyAnimatedFlag == false || (myDynamicObstacles[i].GetAnimationTimeStamp() != 0 && myDynamicObstacles[i].GetAnimationTimeStamp() != myDynamicObstacles[i].GetAnimationLength()))
                {
                    CollisionData lResult;
                    if (myDynamicObstacles[i].RayIntersects(aRay, aUseConvexFlag, out lResult))
                    {
                        // Distance
                        if (lResult.Distance < aResult.Distance)
                        {
                            aResult.Distance = lResult.Distance;
                            aResult.CollisionNormal = lResult.CollisionNormal;
                            aResult.LethalCollision = lResult.LethalCollision;
                            aResult.ReflectiveCollision = lResult.ReflectiveCollision;
                            aResult.Name = lResult.Name;
                        }
                    }
                }
            }

            // Returns true only when the nearest hit is closer than aLength. On false, aResult may
            // still hold a farther hit with CollisionPosition at zero, so callers that need a
            // clean miss must reset it, as RayIntersectsReal does.
            if (aResult.Distance < aLength)
            {
                aResult.CollisionPosition = aRay.Position + aRay.Direction * aResult.Distance;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Tests the ray against every instance in myObjects, with no grid culling, and keeps the
        /// smallest Distance.
        /// </summary>
        public bool ObjectRayIntersects(ref Ray aRay, bool aUseConvex, out CollisionData aResult)
        {
            Point lCenterFragment = new Point();
            CalcGridPos(aRay.Position, ref lCenterFragment);

            aResult = new CollisionData();
            aResult.Init();

            // Get result for Objects
            for (int i = 0; i < myObjects.Count; i++)
            {
                CollisionData lResult;

                if (myObjects[i].RayIntersects(aRay, aUseConvex, out lResult))
                {
                    // Distance
                    if (lResult.Distance < aResult.Distance)
                    {
                        aResult.Distance = lResult.Distance;
                        aResult.CollisionNormal = lResult.CollisionNormal;
                        aResult.LethalCollision = lResult.LethalCollision;
                        aResult.ReflectiveCollision = lResult.ReflectiveCollision;
                        aResult.Name = lResult.Name;
                    }
                }
            }

            // A Distance still equal to its Init value means no object reported a hit.
            if (aResult.Distance == 1e+27f)
                return false;

            aResult.CollisionPosition = aRay.Position + aRay.Direction * aResult.Distance;
            return true;
        }





        /// <summary>
        /// Starts from the nearest dynamic-obstacle hit, using a length of 1e20 so that no
        /// realistic hit is cut off. Hits from myGrid cells near the ray origin then replace it
        /// when closer.
        /// </summary>
        public bool RayIntersects(ref Ray aRay, bool aUseConvex, out CollisionData aResult)
        {
            Point lCenterFragment = new Point();
            CalcGridPos(aRay.Position, ref lCenterFragment);

            float lMergedDistance = 100000;

            // Get result for Dynamic Objects
            RayIntersectsDynamics(ref aRay, 1e+20f, aUseConvex, out aResult, false);
            if (aResult.Distance < lMergedDistance)
                lMergedDistance = aResult.Distance;

            // Get result for Objects
            for (int j = Math.Max(lCenterFragment.Y - 1, 0); j <= Math.Min(lCenterFragment.Y + 1, myGridCount - 1); j++)
            {
                // Only the 3x3 block of cells around the origin's cell is searched, trimmed at the
                // grid edges, so geometry farther along a long ray is not tested. Example: origin
                // cell (0, 5) scans columns 0-1 and rows 4-6.
                for (int i = Math.Max(lCenterFragment.X - 1, 0); i <= Math.Min(lCenterFragment.X + 1, myGridCount - 1); i++)
                {
                    List<MeshDataInstance> lGroundList = myGrid[i, j];
                    for (int k = 0; k < lGroundList.Count; k++)
                    {
                        CollisionData lResult;
                        if (lGroundList[k].RayIntersects(aRay, aUseConvex, out lResult))
                        {
                            // Distance
                            if (lResult.Distance < aResult.Distance)
                            {
                                aResult.Distance = lResult.Distance;
                                aResult.CollisionNormal = lResult.CollisionNormal;
                                aResult.LethalCollision = lResult.LethalCollision;
                                aResult.ReflectiveCollision = lResult.ReflectiveCollision;
                                aResult.Name = lResult.Name;
                            }
                        }
                    }
                }
            }

            // A miss from both the dynamic step and the cells leaves Distance at its Init value.
            if (aResult.Distance == 1e+27f)
                return false;

            aResult.CollisionPosition = aRay.Position + aRay.Direction * aResult.Distance;
            return true;
        }


        // WARNING: Don't call without length
        public bool RayIntersectsReal(ref Ray aRay, float aMaxLength, out CollisionData aResult)
        {
            // The ray's end point at aMaxLength, whose cell is where the walk stops.
            Vector3 lTargetVector = aRay.Position + aRay.Direction * aMaxLength;

            Point P0 = new Point();
            Point P1 = new Point();

            CalcGridPos(aRay.Position, ref P0);
            CalcGridPos(lTargetVector, ref P1);

            aResult = new CollisionData();
            aResult.Init();

            // A dynamic hit counts only within aMaxLength. On a miss the result is reset, so a
            // farther dynamic hit cannot carry over.
            if (!RayIntersectsDynamics(ref aRay, aMaxLength, false, out aResult, false))
                aResult.Init();

            Point lDeltaPoint;
            // Sets up Bresenham's line algorithm over grid cells from P0 to P1.
            lDeltaPoint.X = Math.Abs(P1.X - P0.X);
            lDeltaPoint.Y = Math.Abs(P1.Y - P0.Y);

            Point lSign;
            lSign.X = 0;
            lSign.Y = 0;

            // When both cells share a column or a row the sign becomes -1, but that axis never
            // steps because its delta is zero.
            if (P0.X < P1.X)
                lSign.X = 1;
            else
                lSign.X = -1;
            if (P0.Y < P1.Y)
                lSign.Y = 1;
            else
                lSign.Y = -1;

            // Example: P0 (2, 3) to P1 (5, 4) gives deltas 3 and 1 and a starting error of 2. The
            // walk visits (2, 3), (3, 3), (4, 4) and (5, 4).
            int error = lDeltaPoint.X - lDeltaPoint.Y;
            // Actual position
            Point lGridPos = P0;

            while (true)
            {
                // Hits found in the cells are kept whatever their distance, without comparison to
                // aMaxLength.
                List<MeshDataInstance> lGroundList = myRealGrid[lGridPos.X, lGridPos.Y];
                for (int k = 0; k < lGroundList.Count; k++)
                {
                    CollisionData Result;
                    if (lGroundList[k].RayIntersects(aRay, false, out Result))
                    {
                        // Distance
                        if (Result.Distance < aResult.Distance)
                        {
                            aResult.Distance = Result.Distance;
                            aResult.CollisionPosition = Result.CollisionPosition;
                            aResult.CollisionNormal = Result.CollisionNormal;
                            aResult.LethalCollision = Result.LethalCollision;
                            aResult.ReflectiveCollision = Result.ReflectiveCollision;
                            aResult.Name = Result.Name;
                        }
                    }
                }

                // The walk stops at the first cell that yields any hit, so cells nearer the origin
                // are searched first and the closest hit within that cell wins. A dynamic hit kept
                // from the earlier step also ends the walk after the first cell.
                if (aResult.Distance != 1e+27f)
                    break;

                // The end cell is always reached, because each step moves at least one axis toward
                // P1.
                if (lGridPos.X == P1.X && lGridPos.Y == P1.Y)
                    break;

                // Doubling the error avoids fractions. X steps when e2 > -dy and Y steps when e2 <
                // dx, so a diagonal move steps both.
                int e2 = 2 * error;
                if (e2 > -lDeltaPoint.Y)
                {
                    error -= lDeltaPoint.Y;
                    lGridPos.X += lSign.X;
                }
                if (e2 < lDeltaPoint.X)
                {
                    error += lDeltaPoint.X;
                    lGridPos.Y += lSign.Y;
                }
            }

            if (aResult.Distance == 1e+27f)
                return false;

            // Recomputed from the ray and the distance, which replaces the point copied from a
            // cell hit.
            aResult.CollisionPosition = aRay.Position + aRay.Direction * aResult.Distance;
            return true;
        }
    }
}
