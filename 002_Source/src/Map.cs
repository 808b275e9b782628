using System.Collections.Generic;

using Microsoft.Xna.Framework.Graphics;

using Common;
using Microsoft.Xna.Framework;
using Nemesis3D;

namespace EuphoriaGame
{
    /// <summary>
    /// The game map consists of a PVP map and a grid that allows quick lookup
    /// for certain queries.
    /// The MoveableWorld contains both a
    /// status for moving and non moving object, thus we allow changing the status during the playthrough.
    /// We also utilize a grid twice, one to store the dynamic bounding volume and one the stores the 
    /// "real collision" of the static objects, used for lifting the map.
    /// It exists also a global getY grid that stores all triangles of the static objects.
    /// If lifting the map becomes unstable with a very high grid count for the "real collision" grid, it can 
    /// be changed to store the dynamic objects and utilize the global getY grid for the static game 
    /// objects. At the moment this would be pretty slow, since a lot of unneccesary triangles is acceses.
    /// </summary>
    public class Map
    {
        /// <summary>
        /// Stores all mesh data objects.
        /// </summary>
        public MoveableWorld myMeshData;

        /// <summary>
        /// Each axis spans 700 units over 40 cells, so myGridSize is 17.5 by 17.5.
        /// </summary>
        public Vector2 myMinPos = new Vector2(-300, -300);
        public Vector2 myMaxPos = new Vector2(400, 400);

        private int myGridCount = 40;

        public Vector2 myGridSize;

        public bool myRenderDebug;

        /// <summary>
        /// Constructor.
        /// </summary>
        public Map()
        {
            // Uses the field initialisers above, which have already run at this point.
            myGridSize = (myMaxPos - myMinPos) / myGridCount;
            myMeshData = new MoveableWorld(myMinPos, myMaxPos, myGridCount);
        }

        /// <summary>
        /// Clears the map,
        /// </summary>
        public void Clear()
        {
            // Replaces the whole world, so every object, grid entry and octree has to be added
            // again. The forced collection reclaims the old world at once.
            myMeshData = new MoveableWorld(myMinPos, myMaxPos, myGridCount);
            System.GC.Collect();
        }

        /// <summary>
        /// Updates all dynamic objects.
        /// </summary>
        /// <param name="aElapsedTime">The time lapsed since the last update.</param>
        public void Update(float aElapsedTime)
        {
            myMeshData.Update(aElapsedTime);
        }

        /// <summary>
        /// Adds a dynamic mesh data object.
        /// </summary>
        /// <param name="aMeshInstance">The mesh data instance to add.</param>
        public void AddDynamicObject(MeshDataInstance aMeshInstance)
        {
            myMeshData.AddDynamicObject(aMeshInstance);
        }

        /// <summary>
        /// Calculates the grid position for the given position.
        /// </summary>
        /// <param name="aPosition">The position to calculate.</param>
        /// <param name="aGridPosition">The position to store the result in.</param>
        public void CalcGridPos(Vector3 aPosition, ref Point aGridPosition)
        {
            aGridPosition.X = (int)((aPosition.X - myMinPos.X) / myGridSize.X);
            aGridPosition.Y = (int)((aPosition.Z - myMinPos.Y) / myGridSize.Y);
        }

        /// <summary>
        /// Adds a static ground object for lifting the map.
        /// </summary>
        /// <param name="aMeshInstance">The static mesh data to add.</param>
        public void AddGetY(MeshDataInstance aMeshInstance)
        {
            myMeshData.myGroundObjects.Add(aMeshInstance);
            Point cell, cell2;
            cell = new Point();
            cell2 = new Point();
            BoundingSphere tempSphere = aMeshInstance.mySphere.Transform(aMeshInstance.myOrientation);
            myMeshData.CalcGridPos(tempSphere.Center - new Vector3(tempSphere.Radius, tempSphere.Radius, tempSphere.Radius), ref cell);
            myMeshData.CalcGridPos(tempSphere.Center + new Vector3(tempSphere.Radius, tempSphere.Radius, tempSphere.Radius), ref cell2);
            
            for (int x = cell.X; x <= cell2.X; x++)
            {
                for (int y = cell.Y; y <= cell2.Y; y++)
                {
                    myMeshData.myGroundGrid[x, y].Add(aMeshInstance);

                }
            }
        }

        /// <summary>
        /// Updates the grid data for a ground object.
        /// </summary>
        /// <param name="aMeshInstance">The object to update.</param>
        /// <param name="aOldPosition">The objects previous position for updating the position in the grid.</param>
        public void MoveGetY(MeshDataInstance aMeshInstance, Vector3 aOldPosition)
        {
            // Removed from the list first because AddGetY appends it again. Skipping this would
            // list it twice.
            myMeshData.myGroundObjects.Remove(aMeshInstance);
            Point cell, cell2;
            cell = new Point();
            cell2 = new Point();
            Matrix temp = aMeshInstance.myOrientation;
            temp.Translation = aOldPosition;
            BoundingSphere tempSphere = aMeshInstance.mySphere.Transform(temp);
            myMeshData.CalcGridPos(tempSphere.Center - new Vector3(tempSphere.Radius, tempSphere.Radius, tempSphere.Radius), ref cell);
            myMeshData.CalcGridPos(tempSphere.Center + new Vector3(tempSphere.Radius, tempSphere.Radius, tempSphere.Radius), ref cell2);
            for (int x = cell.X; x <= cell2.X; x++)
            {
                for (int y = cell.Y; y <= cell2.Y; y++)
                {
                    myMeshData.myGroundGrid[x, y].Remove(aMeshInstance);

                }
            }
            AddGetY(aMeshInstance);
        }

        /// <summary>
        /// Renders a mesh data node.
        /// </summary>
        /// <param name="aNode">The mesh data node to render.</param>
        /// <param name="aMatrix">The transformation matrix.</param>
        /// <param name="aRenderColor">The render color.</param>
        private void RenderDebug(MeshDataInstanceNode aNode, Matrix aMatrix, Vector4 aRenderColor)
        {
            RenderDebug(aNode, aMatrix, aRenderColor, Color.Transparent.ToVector4());
        }

        /// <summary>
        /// Renders a mesh data node.
        /// </summary>
        /// <param name="aNode">The mesh data node to render.</param>
        /// <param name="aMatrix">The transformation matrix.</param>
        /// <param name="aRenderColor">The render color.</param>
        /// <param name="aNormalColor">The normal color.</param>
        private void RenderDebug(MeshDataInstanceNode aNode, Matrix aMatrix, Vector4 aRenderColor, Vector4 aNormalColor)
        {
            // The node matrix is applied before the parent's, so child nodes inherit the
            // accumulated transform.
            aMatrix = aNode.myRealMatrix * aMatrix;
            Core.Instance.myLogicRenderer.myDebugRenderer.RenderDebug(aNode.myMeshDataNode, aMatrix, aRenderColor, aNormalColor);
            for (int i = 0; i < aNode.myChildNodes.Count; i++)
            {
                RenderDebug(aNode.myChildNodes[i], aMatrix, aRenderColor, aNormalColor);
            }
        }

        /// <summary>
        /// Renders the mesh data instance hierarchy.
        /// </summary>
        public void RenderDebug()
        {
            if (myRenderDebug)
            {
                for (int i = 0; i < myMeshData.myGroundObjects.Count; i++)
                {
                    RenderDebug(myMeshData.myGroundObjects[i].myHierarchy, myMeshData.myGroundObjects[i].myOrientation, Color.Red.ToVector4());
                }
                for (int i = 0; i < myMeshData.myObjects.Count; i++)
                {
                    // Only objects within 50 units of the player avatar are drawn.
                    Vector3 myClipOffset = myMeshData.myObjects[i].myOrientation.Translation - Root.Instance.myCommandHandler.myIngamePlayer.myPlayerAvatar.myPosition;
                    if (myClipOffset.Length() < 50)
                    {
                        RenderDebug(myMeshData.myObjects[i].myHierarchy, myMeshData.myObjects[i].myOrientation, Color.Green.ToVector4());
                    }
                    if (myMeshData.myObjects[i].myCameraHierarchy != null)
                    {
                        if ((myMeshData.myObjects[i].myOrientation.Translation - Root.Instance.myCommandHandler.myIngamePlayer.myPlayerAvatar.myPosition).Length() < 50)
                        {
                            RenderDebug(myMeshData.myObjects[i].myCameraHierarchy, myMeshData.myObjects[i].myOrientation, Color.Blue.ToVector4(), Color.AntiqueWhite.ToVector4());
                        }
                    }
                }
                for (int i = 0; i < myMeshData.myDynamicObstacles.Count; i++)
                {
                    RenderDebug(myMeshData.myDynamicObstacles[i].myHierarchy, myMeshData.myDynamicObstacles[i].myOrientation, Color.Blue.ToVector4());
                }
                myMeshData.myOctree.RenderDebug(Core.Instance.myLogicRenderer.myDebugRenderer);
            }
        }

        /// <summary>
        /// Adds a given static object with the given mesh data as obstacles.
        /// </summary>
        /// <param name="aMeshInstance">The mesh instance that contains all necessary data.</param>
        /// <param name="anEnableConvexHull">Weather or not to calculate the convex hulls for the mesh.</param>
        public void AddCollision(MeshDataInstance aMeshInstance, bool anEnableConvexHull = true)
        {
            // Always listed in myObjects, and in myAnimatedObjects too when dynamic.
            if (anEnableConvexHull)
            {
                aMeshInstance.CreateConvexHull();
            }
            myMeshData.myObjects.Add(aMeshInstance);
            if (aMeshInstance.myIsDynamic)
            {
                myMeshData.myAnimatedObjects.Add(aMeshInstance);
            }
            Point cell, cell2;
            cell = new Point();
            cell2 = new Point();
            // The centre cell is indexed without clamping, so the translation must lie inside the
            // map bounds.
            CalcGridPos(aMeshInstance.myOrientation.Translation, ref cell);
            myMeshData.myGrid[cell.X, cell.Y].Add(aMeshInstance);
            // This box uses the raw sphere radius around the translation, padded by one cell on
            // each side and clamped to 0..39. For example, radius 10 at the origin covers cells
            // 16..17, which padding widens to 15..18.
            CalcGridPos(aMeshInstance.myOrientation.Translation - new Vector3(aMeshInstance.mySphere.Radius, aMeshInstance.mySphere.Radius, aMeshInstance.mySphere.Radius), ref cell);
            CalcGridPos(aMeshInstance.myOrientation.Translation + new Vector3(aMeshInstance.mySphere.Radius, aMeshInstance.mySphere.Radius, aMeshInstance.mySphere.Radius), ref cell2);
            cell.X = System.Math.Max(0, cell.X - 1);
            cell.Y = System.Math.Max(0, cell.Y - 1);
            cell2.X = System.Math.Min(myGridCount - 1, cell2.X + 1);
            cell2.Y = System.Math.Min(myGridCount - 1, cell2.Y + 1);

            for (int x = cell.X; x <= cell2.X; x++)
            {
                for (int y = cell.Y; y <= cell2.Y; y++)
                {
                    myMeshData.myRealGrid[x, y].Add(aMeshInstance);

                }
            }
        }

        /// <summary>
        /// Adds a static mesh object to the octree used for the global get y
        /// calculation.
        /// </summary>
        /// <param name="aMeshInstance">The object to add.</param>
        public void AddGetYGlobal(MeshDataInstance aMeshInstance)
        {
            myMeshData.myOctree = new MeshOctree(aMeshInstance.mySphere, aMeshInstance.myHierarchy.myMeshDataNode);
            for (int i = 0; i < aMeshInstance.myHierarchy.myMeshDataNode.myTriangles.Count; i++)
            {
                myMeshData.myOctree.Add(aMeshInstance.myHierarchy.myMeshDataNode.myTriangles[i]);
            }
        }
    }
}
