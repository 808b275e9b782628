// VideoWriter: the placeholder video, read by the game's stand-in reader EuphoriaGame.Modes.VideoReader: its
// length in milliseconds, then its width and height (three Int32).
//     video <milliseconds> <width> <height> : <asset name>
using System.IO;

namespace ContentGen
{
    public static class VideoWriter
    {
        const string ourReader = "EuphoriaGame.Modes.VideoReader, EuphoriaGame";

        public static byte[] Build(ManifestLine aLine)
        {
            if (aLine.myKind != "video")
            {
                throw new ManifestException(aLine.myWhere + ": unknown kind '" + aLine.myKind + "' (video)");
            }
            aLine.ExpectNumbers(3, "<milliseconds> <width> <height>");
            MemoryStream lStream = new MemoryStream();
            BinaryWriter lWriter = new BinaryWriter(lStream);
            lWriter.Write(aLine.myNumbers[0]);
            lWriter.Write(aLine.myNumbers[1]);
            lWriter.Write(aLine.myNumbers[2]);
            lWriter.Flush();
            return XnbFile.Build(ourReader, lStream.ToArray());
        }
    }
}
