// SongWriter: a placeholder song, as MonoGame DesktopGL plays it: an .xnb that SongReader reads (the path of the
// clip beside it, then the length in milliseconds as an Int32 object) and the clip, a silent Ogg Vorbis stream.
//     song <milliseconds> : <asset name>
// The Vorbis stream is mono with one mode of short blocks; each audio packet marks its channel unused, which
// decodes to silence.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ContentGen
{
    public static class SongWriter
    {
        const string ourSongReader = "Microsoft.Xna.Framework.Content.SongReader";
        const string ourInt32Reader = "Microsoft.Xna.Framework.Content.Int32Reader";
        const int ourSampleRate = 22050;
        const int ourShortBlock = 256;

        public static void Save(string aContentFolder, ManifestLine aLine)
        {
            if (aLine.myKind != "song")
            {
                throw new ManifestException(aLine.myWhere + ": unknown kind '" + aLine.myKind + "' (cue, song)");
            }
            aLine.ExpectNumbers(1, "<milliseconds>");
            string lClip = Path.GetFileName(aLine.myName.Replace('\\', '/')) + ".ogg";
            MemoryStream lStream = new MemoryStream();
            BinaryWriter lWriter = new BinaryWriter(lStream);
            lWriter.Write(lClip);
            lWriter.Write7BitEncodedInt(2);
            lWriter.Write(aLine.myNumbers[0]);
            lWriter.Flush();
            string lXnb = XnbFile.Save(aContentFolder, aLine.myName, XnbFile.Build(ourSongReader, lStream.ToArray(), ourInt32Reader));
            File.WriteAllBytes(Path.Combine(Path.GetDirectoryName(lXnb), lClip), SilentOgg(aLine.myNumbers[0]));
        }

        // Bits packed from the lowest bit of each byte up, as Vorbis reads them.
        class BitPacker
        {
            public List<byte> myBytes = new List<byte>();
            int myBit = 8;

            public BitPacker Put(long aValue, int aBits)
            {
                for (int i = 0; i < aBits; i++)
                {
                    if (myBit == 8)
                    {
                        myBytes.Add(0);
                        myBit = 0;
                    }
                    myBytes[myBytes.Count - 1] |= (byte)(((aValue >> i) & 1) << myBit);
                    myBit++;
                }
                return this;
            }

            public BitPacker PutHeader(int aType)
            {
                Put(aType, 8);
                foreach (byte lByte in Encoding.ASCII.GetBytes("vorbis"))
                {
                    Put(lByte, 8);
                }
                return this;
            }
        }

        static byte[] SilentOgg(int aMilliseconds)
        {
            BitPacker lIdentification = new BitPacker().PutHeader(1).Put(0, 32).Put(1, 8).Put(ourSampleRate, 32);
            lIdentification.Put(0, 32).Put(0, 32).Put(0, 32).Put(8, 4).Put(11, 4).Put(1, 1);

            BitPacker lComment = new BitPacker().PutHeader(3).Put(0, 32).Put(0, 32).Put(1, 1);

            BitPacker lSetup = new BitPacker().PutHeader(5);
            // One codebook: dimension 1, two entries of length 1, no lookup.
            lSetup.Put(0, 8).Put(0x564342, 24).Put(1, 16).Put(2, 24).Put(0, 1).Put(0, 1).Put(0, 5).Put(0, 5).Put(0, 4);
            // One time domain transform (0), one floor of type 1 with no partitions (multiplier 2, range bits 8).
            lSetup.Put(0, 6).Put(0, 16).Put(0, 6).Put(1, 16).Put(0, 5).Put(1, 2).Put(8, 4);
            // One residue of type 0 over nothing, one classification, no books.
            lSetup.Put(0, 6).Put(0, 16).Put(0, 24).Put(0, 24).Put(0, 24).Put(0, 6).Put(0, 8).Put(0, 3).Put(0, 1);
            // One mapping: one submap, no coupling, floor 0 and residue 0; one mode: short blocks, mapping 0.
            lSetup.Put(0, 6).Put(0, 16).Put(0, 1).Put(0, 1).Put(0, 2).Put(0, 8).Put(0, 8).Put(0, 8);
            lSetup.Put(0, 6).Put(0, 1).Put(0, 16).Put(0, 16).Put(0, 8).Put(1, 1);

            // Each short block after the first adds half a block of samples.
            long lSamples = (long)aMilliseconds * ourSampleRate / 1000;
            int lPackets = (int)((lSamples + ourShortBlock / 2 - 1) / (ourShortBlock / 2)) + 1;
            MemoryStream lStream = new MemoryStream();
            WritePage(lStream, 0x02, 0, 0, new List<byte[]> { lIdentification.myBytes.ToArray() });
            WritePage(lStream, 0x00, 0, 1, new List<byte[]> { lComment.myBytes.ToArray(), lSetup.myBytes.ToArray() });
            int lSequence = 2;
            for (int lFirst = 0; lFirst < lPackets; lFirst += 255)
            {
                int lCount = Math.Min(255, lPackets - lFirst);
                List<byte[]> lAudio = new List<byte[]>();
                for (int i = 0; i < lCount; i++)
                {
                    lAudio.Add(new byte[1]);
                }
                bool lLast = lFirst + lCount == lPackets;
                long lGranule = lLast ? lSamples : (long)(lFirst + lCount - 1) * (ourShortBlock / 2);
                WritePage(lStream, lLast ? 0x04 : 0x00, lGranule, lSequence++, lAudio);
            }
            return lStream.ToArray();
        }

        // An Ogg page of whole packets, each shorter than 255 bytes: "OggS", version 0, the flags (2 first page,
        // 4 last page), the granule position, the stream's serial number, the page's number, its CRC, the segment
        // table (one length per packet), then the packets.
        static void WritePage(Stream aStream, int aFlags, long aGranule, int aSequence, List<byte[]> somePackets)
        {
            MemoryStream lPage = new MemoryStream();
            BinaryWriter lWriter = new BinaryWriter(lPage);
            lWriter.Write(Encoding.ASCII.GetBytes("OggS"));
            lWriter.Write((byte)0);
            lWriter.Write((byte)aFlags);
            lWriter.Write(aGranule);
            lWriter.Write(1);
            lWriter.Write(aSequence);
            lWriter.Write(0);
            lWriter.Write((byte)somePackets.Count);
            foreach (byte[] lPacket in somePackets)
            {
                lWriter.Write((byte)lPacket.Length);
            }
            foreach (byte[] lPacket in somePackets)
            {
                lWriter.Write(lPacket);
            }
            lWriter.Flush();
            byte[] lBytes = lPage.ToArray();

            // CRC-32 with the polynomial 0x04C11DB7, most significant bit first, starting from 0.
            uint lCrc = 0;
            foreach (byte lByte in lBytes)
            {
                lCrc ^= (uint)lByte << 24;
                for (int i = 0; i < 8; i++)
                {
                    lCrc = (lCrc & 0x80000000) != 0 ? (lCrc << 1) ^ 0x04C11DB7 : lCrc << 1;
                }
            }
            BitConverter.GetBytes(lCrc).CopyTo(lBytes, 22);
            aStream.Write(lBytes, 0, lBytes.Length);
        }
    }
}
