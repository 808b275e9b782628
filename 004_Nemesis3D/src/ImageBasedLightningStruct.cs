/*
 * Plain data holders for a room-and-portal layout: rooms with bounds, orientation and cube maps,
 * portals as vertex lists joining two rooms by ID, and a set holding both lists with a grid size
 * and byte grid.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Nemesis3D
{
    public class RoomData
    {
        public BoundingBox myRoomConstraints;
        public BoundingBox myExtendedRoomConstraints;
        public Matrix myRoomOrientation;
        public List<PortalData> myPortals;
        public int myID;
        public TextureCube myAmbCube;
        public TextureCube myWorldCube;
    }

    public class PortalData
    {
        public List<Vector3> myPortalVertices = new List<Vector3>();
        public int myFirstRoomID;
        public int mySecondRoomID;
    }

    public class PortalDataSet
    {
        public List<RoomData> myRooms;
        public List<PortalData> myPortals;
        public Vector3 myGridSize;
        public byte[] myGridBuffer;
    }
}
