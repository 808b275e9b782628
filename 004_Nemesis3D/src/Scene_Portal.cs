/*
 * Holds one portal polygon linking two rooms, with its bounds, a face normal and a visited flag
 * for culling passes; GetOtherRoom returns the second room for the first, otherwise the first.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Nemesis3DCommon;

namespace Nemesis3D
{
    public class ScenePortal
    {
        public List<Vector3> myPortalVertices = new List<Vector3>();
        public SceneRoom myFirstRoom;
        public SceneRoom mySecondRoom;
        public BoundingBox myBoundingBox;
        public bool myHasBeenRendered;
        public Vector3 myNormal;

        public SceneRoom GetOtherRoom(SceneRoom aRoom)
        {
            if (aRoom == myFirstRoom)
            {
                return mySecondRoom;
            }
            return myFirstRoom;
        }
    }
}
