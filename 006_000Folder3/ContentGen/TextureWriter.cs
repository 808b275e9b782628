// TextureWriter: textures the content builder has no importer for, in the layout of MonoGame's readers:
//     lut <size> : <asset name>                    an identity colour-grading LUT, a Texture3D of size^3 Color
//                                                  texels (red along x, green along y, blue along z)
//     cube <size> <red> <green> <blue> : <name>    a TextureCube of one plain colour, size x size per face
//     room <size> <red> <green> <blue> <min x y z> <max x y z> : <name>
//                                                  a Nemesis3D.PortalDataSet of one room (that box, no portals)
//                                                  whose ambient and world cubes are plain cubes as above, so
//                                                  that a level needs no light probes baked as it loads
// Texture3DReader reads: format, width, height, depth, mip count, then each level's byte count and bytes.
// TextureCubeReader reads: format, size, mip count, then for each of the 6 faces each level's count and bytes.
// ReflectiveReader reads a class's fields in their order: a value type as it is, an object as its reader's index
// (0 for null) and its data.
using System.IO;

namespace ContentGen
{
    public static class TextureWriter
    {
        const int ourSurfaceFormatColor = 0;

        public static byte[] Build(ManifestLine aLine)
        {
            if (aLine.myKind == "lut")
            {
                aLine.ExpectNumbers(1, "<size>");
                return XnbFile.Build(XnbFile.ourTexture3DReader, IdentityLut(aLine.myNumbers[0]));
            }
            if (aLine.myKind == "cube")
            {
                aLine.ExpectNumbers(4, "<size> <red> <green> <blue>");
                int[] lN = aLine.myNumbers;
                return XnbFile.Build(XnbFile.ourTextureCubeReader, PlainCube(lN[0], lN[1], lN[2], lN[3]));
            }
            if (aLine.myKind == "room")
            {
                aLine.ExpectNumbers(10, "<size> <red> <green> <blue> <min x y z> <max x y z>");
                return OneRoom(aLine.myNumbers);
            }
            throw new ManifestException(aLine.myWhere + ": unknown kind '" + aLine.myKind + "' (lut, cube, room)");
        }

        // PortalDataSet { myRooms, myPortals, myGridSize, myGridBuffer }, RoomData { myRoomConstraints,
        // myExtendedRoomConstraints, myRoomOrientation, myPortals, myID, myAmbCube, myWorldCube }.
        static byte[] OneRoom(int[] someNumbers)
        {
            const int lRoomList = 2, lRoom = 3, lPortalList = 6, lCube = 11;
            byte[] lCubeData = PlainCube(someNumbers[0], someNumbers[1], someNumbers[2], someNumbers[3]);
            MemoryStream lStream = new MemoryStream();
            BinaryWriter lWriter = new BinaryWriter(lStream);
            lWriter.Write7BitEncodedInt(lRoomList);
            lWriter.Write(1);
            lWriter.Write7BitEncodedInt(lRoom);
            for (int lBox = 0; lBox < 2; lBox++)
            {
                for (int i = 4; i < 10; i++)
                {
                    lWriter.Write((float)someNumbers[i]);
                }
            }
            for (int i = 0; i < 16; i++)
            {
                lWriter.Write(i % 5 == 0 ? 1.0f : 0.0f);
            }
            lWriter.Write7BitEncodedInt(lPortalList);
            lWriter.Write(0);
            lWriter.Write(0);
            lWriter.Write7BitEncodedInt(lCube);
            lWriter.Write(lCubeData);
            lWriter.Write7BitEncodedInt(lCube);
            lWriter.Write(lCubeData);
            lWriter.Write7BitEncodedInt(lPortalList);
            lWriter.Write(0);
            for (int i = 0; i < 3; i++)
            {
                lWriter.Write(0.0f);
            }
            lWriter.Write7BitEncodedInt(0);
            lWriter.Flush();
            const string lReader = "Microsoft.Xna.Framework.Content.";
            return XnbFile.Build(lReader + "ReflectiveReader`1[[Nemesis3D.PortalDataSet, Nemesis3D]]", lStream.ToArray(),
                lReader + "ListReader`1[[Nemesis3D.RoomData, Nemesis3D]]",
                lReader + "ReflectiveReader`1[[Nemesis3D.RoomData, Nemesis3D]]",
                lReader + "BoundingBoxReader",
                lReader + "MatrixReader",
                lReader + "ListReader`1[[Nemesis3D.PortalData, Nemesis3D]]",
                lReader + "ReflectiveReader`1[[Nemesis3D.PortalData, Nemesis3D]]",
                lReader + "ListReader`1[[Microsoft.Xna.Framework.Vector3, MonoGame.Framework]]",
                lReader + "Vector3Reader",
                lReader + "Int32Reader",
                XnbFile.ourTextureCubeReader,
                lReader + "ArrayReader`1[[System.Byte, System.Private.CoreLib]]",
                lReader + "ByteReader");
        }

        static byte[] IdentityLut(int aSize)
        {
            MemoryStream lStream = new MemoryStream();
            BinaryWriter lWriter = new BinaryWriter(lStream);
            lWriter.Write(ourSurfaceFormatColor);
            lWriter.Write(aSize);
            lWriter.Write(aSize);
            lWriter.Write(aSize);
            lWriter.Write(1);
            lWriter.Write(aSize * aSize * aSize * 4);
            for (int z = 0; z < aSize; z++)
            {
                for (int y = 0; y < aSize; y++)
                {
                    for (int x = 0; x < aSize; x++)
                    {
                        lWriter.Write(Level(x, aSize));
                        lWriter.Write(Level(y, aSize));
                        lWriter.Write(Level(z, aSize));
                        lWriter.Write((byte)255);
                    }
                }
            }
            lWriter.Flush();
            return lStream.ToArray();
        }

        static byte Level(int aIndex, int aSize)
        {
            return aSize > 1 ? (byte)((aIndex * 255 + (aSize - 1) / 2) / (aSize - 1)) : (byte)0;
        }

        static byte[] PlainCube(int aSize, int aRed, int aGreen, int aBlue)
        {
            MemoryStream lStream = new MemoryStream();
            BinaryWriter lWriter = new BinaryWriter(lStream);
            lWriter.Write(ourSurfaceFormatColor);
            lWriter.Write(aSize);
            lWriter.Write(1);
            for (int lFace = 0; lFace < 6; lFace++)
            {
                lWriter.Write(aSize * aSize * 4);
                for (int i = 0; i < aSize * aSize; i++)
                {
                    lWriter.Write((byte)aRed);
                    lWriter.Write((byte)aGreen);
                    lWriter.Write((byte)aBlue);
                    lWriter.Write((byte)255);
                }
            }
            lWriter.Flush();
            return lStream.ToArray();
        }
    }
}
