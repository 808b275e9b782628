// TextureWriter: textures the content builder has no importer for, in the layout of MonoGame's readers:
//     lut <size> : <asset name>                    an identity colour-grading LUT, a Texture3D of size^3 Color
//                                                  texels (red along x, green along y, blue along z)
//     cube <size> <red> <green> <blue> : <name>    a TextureCube of one plain colour, size x size per face
// Texture3DReader reads: format, width, height, depth, mip count, then each level's byte count and bytes.
// TextureCubeReader reads: format, size, mip count, then for each of the 6 faces each level's count and bytes.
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
            throw new ManifestException(aLine.myWhere + ": unknown kind '" + aLine.myKind + "' (lut, cube)");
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
