// XnbFile: the .xnb container as MonoGame's ContentManager reads it: "XNB", the platform ('d', DesktopGL),
// format version 5, flags (1 = HiDef, uncompressed), the whole file's size, the list of type readers (name and
// version), the count of shared resources (none), then the object: its reader's 1-based index and its data.
using System;
using System.IO;
using System.Text;

namespace ContentGen
{
    public static class XnbFile
    {
        public const string ourEffectReader = "Microsoft.Xna.Framework.Content.EffectReader";
        public const string ourTexture3DReader = "Microsoft.Xna.Framework.Content.Texture3DReader";
        public const string ourTextureCubeReader = "Microsoft.Xna.Framework.Content.TextureCubeReader";

        const byte ourPlatformDesktopGL = (byte)'d';
        const byte ourFormatVersion = 5;
        const byte ourFlagHiDef = 0x01;

        // An .xnb holding one object read by aReader (version 0), whose data is aPayload; someOtherReaders are
        // listed after it, for the objects the data holds (reader index 2, 3...).
        public static byte[] Build(string aReader, byte[] aPayload, params string[] someOtherReaders)
        {
            MemoryStream lStream = new MemoryStream();
            BinaryWriter lWriter = new BinaryWriter(lStream, Encoding.UTF8);
            lWriter.Write((byte)'X');
            lWriter.Write((byte)'N');
            lWriter.Write((byte)'B');
            lWriter.Write(ourPlatformDesktopGL);
            lWriter.Write(ourFormatVersion);
            lWriter.Write(ourFlagHiDef);
            lWriter.Write(0);
            lWriter.Write7BitEncodedInt(1 + someOtherReaders.Length);
            lWriter.Write(aReader);
            lWriter.Write(0);
            foreach (string lReader in someOtherReaders)
            {
                lWriter.Write(lReader);
                lWriter.Write(0);
            }
            lWriter.Write7BitEncodedInt(0);
            lWriter.Write7BitEncodedInt(1);
            lWriter.Write(aPayload);
            lWriter.Flush();

            byte[] lBytes = lStream.ToArray();
            BitConverter.GetBytes(lBytes.Length).CopyTo(lBytes, 6);
            return lBytes;
        }

        // Writes aBytes as <content folder>/<asset name>.xnb; '\' and repeated separators in the name count as
        // one '/', as they do when the game loads it. Case is kept as written. Returns the file's path.
        public static string Save(string aContentFolder, string aAssetName, byte[] aBytes)
        {
            string[] lParts = aAssetName.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
            string lPath = Path.Combine(aContentFolder, Path.Combine(lParts)) + ".xnb";
            Directory.CreateDirectory(Path.GetDirectoryName(lPath));
            File.WriteAllBytes(lPath, aBytes);
            return lPath;
        }
    }
}
