// XactWriter: the placeholder XACT sound, in the binary forms that MonoGame's AudioEngine, WaveBank and SoundBank
// read, written as sounds.xgs, "Wave Bank.xwb" and "Sound Bank.xsb":
// - the global settings: the one category "Global" and the cue variables Distance and OrientationAngle, which
//   Cue.Apply3D sets;
// - the wave bank "Wave Bank": one short silent wave (16-bit PCM, mono);
// - the sound bank: one simple cue per name, all playing one sound of category Global that sounds that wave.
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ContentGen
{
    public static class XactWriter
    {
        const string ourWaveBankName = "Wave Bank";
        const int ourSampleRate = 22050;
        const int ourSamples = ourSampleRate / 10;

        public static void Save(string aFolder, List<string> someCueNames)
        {
            Directory.CreateDirectory(aFolder);
            File.WriteAllBytes(Path.Combine(aFolder, "sounds.xgs"), GlobalSettings());
            File.WriteAllBytes(Path.Combine(aFolder, ourWaveBankName + ".xwb"), WaveBank());
            File.WriteAllBytes(Path.Combine(aFolder, "Sound Bank.xsb"), SoundBank(someCueNames));
        }

        static BinaryWriter NewWriter(string aMagic)
        {
            BinaryWriter lWriter = new BinaryWriter(new MemoryStream(), Encoding.UTF8);
            lWriter.Write(Encoding.ASCII.GetBytes(aMagic));
            return lWriter;
        }

        // The start of the global settings and of the sound bank: tool version, format version, crc, last
        // modified, platform.
        static BinaryWriter NewSettingsWriter(string aMagic, int aFormatVersion)
        {
            BinaryWriter lWriter = NewWriter(aMagic);
            lWriter.Write((ushort)0);
            lWriter.Write((ushort)aFormatVersion);
            lWriter.Write((ushort)0);
            lWriter.Write(0L);
            lWriter.Write((byte)1);
            return lWriter;
        }

        // Writes aValue as a UInt32 at aPosition and comes back to the end.
        static void Patch(BinaryWriter aWriter, long aPosition, long aValue)
        {
            aWriter.Seek((int)aPosition, SeekOrigin.Begin);
            aWriter.Write((uint)aValue);
            aWriter.Seek(0, SeekOrigin.End);
        }

        static byte[] Bytes(BinaryWriter aWriter)
        {
            aWriter.Flush();
            return ((MemoryStream)aWriter.BaseStream).ToArray();
        }

        static void WriteFixedName(BinaryWriter aWriter, string aName)
        {
            byte[] lName = new byte[64];
            Encoding.UTF8.GetBytes(aName).CopyTo(lName, 0);
            aWriter.Write(lName);
        }

        static byte[] GlobalSettings()
        {
            BinaryWriter lWriter = NewSettingsWriter("XGSF", 42);
            lWriter.Write((ushort)1);   // categories
            lWriter.Write((ushort)2);   // variables
            lWriter.Write(0);           // two unknown shorts
            lWriter.Write((ushort)0);   // RPC curves
            lWriter.Write((ushort)0);   // DSP presets
            lWriter.Write((ushort)0);   // DSP parameters
            // Offsets: categories, variables, -, category name index, -, variable name index, category names,
            // variable names, RPC curves, DSP presets, DSP parameters.
            long lOffsets = lWriter.BaseStream.Position;
            for (int i = 0; i < 11; i++)
            {
                lWriter.Write(0);
            }

            // The category: no instance limit (byte), fade in and out (two UInt16), instance flags (byte), an
            // unknown UInt16, volume 0 dB (byte), visibility public (byte).
            Patch(lWriter, lOffsets, lWriter.BaseStream.Position);
            lWriter.Write(new byte[] { 0xff, 0, 0, 0, 0, 0, 0, 0, 0xb4, 0x02 });

            // The variables: public, per cue instance, reserved; initial value, minimum, maximum.
            Patch(lWriter, lOffsets + 4, lWriter.BaseStream.Position);
            lWriter.Write((byte)0x0d);
            lWriter.Write(0f);
            lWriter.Write(0f);
            lWriter.Write(float.MaxValue);
            lWriter.Write((byte)0x0d);
            lWriter.Write(0f);
            lWriter.Write(0f);
            lWriter.Write(180f);

            Patch(lWriter, lOffsets + 24, lWriter.BaseStream.Position);
            lWriter.Write(Encoding.ASCII.GetBytes("Global\0"));
            Patch(lWriter, lOffsets + 28, lWriter.BaseStream.Position);
            lWriter.Write(Encoding.ASCII.GetBytes("Distance\0OrientationAngle\0"));
            return Bytes(lWriter);
        }

        static byte[] WaveBank()
        {
            BinaryWriter lWriter = NewWriter("WBND");
            lWriter.Write(44);  // version
            lWriter.Write(44);  // header version
            // Five segments (offset, length): bank data, entry metadata, seek tables, entry names, wave data.
            long lSegments = lWriter.BaseStream.Position;
            for (int i = 0; i < 10; i++)
            {
                lWriter.Write(0);
            }

            Patch(lWriter, lSegments, lWriter.BaseStream.Position);
            Patch(lWriter, lSegments + 4, 84);
            lWriter.Write(0);   // flags
            lWriter.Write(1);   // entries
            WriteFixedName(lWriter, ourWaveBankName);
            lWriter.Write(24);  // entry metadata size
            lWriter.Write(0);   // entry name size
            lWriter.Write(4);   // alignment

            // The entry: duration, format (PCM, 1 channel, the rate, block align 2, 16 bits), the wave's offset in
            // the wave data and its length, no loop.
            Patch(lWriter, lSegments + 8, lWriter.BaseStream.Position);
            Patch(lWriter, lSegments + 12, 24);
            lWriter.Write(ourSamples << 4);
            lWriter.Write((1 << 2) | (ourSampleRate << 5) | (2 << 23) | (1 << 31));
            lWriter.Write(0);
            lWriter.Write(ourSamples * 2);
            lWriter.Write(0);
            lWriter.Write(0);

            Patch(lWriter, lSegments + 32, lWriter.BaseStream.Position);
            Patch(lWriter, lSegments + 36, ourSamples * 2);
            lWriter.Write(new byte[ourSamples * 2]);
            return Bytes(lWriter);
        }

        static byte[] SoundBank(List<string> someCueNames)
        {
            byte[] lNames = Encoding.UTF8.GetBytes(string.Join("\0", someCueNames) + "\0");
            BinaryWriter lWriter = NewSettingsWriter("SDBK", 43);
            lWriter.Write((ushort)someCueNames.Count);  // simple cues
            lWriter.Write((ushort)0);                   // complex cues
            lWriter.Write((ushort)0);
            lWriter.Write((ushort)someCueNames.Count);  // all cues
            lWriter.Write((byte)1);                     // wave banks
            lWriter.Write((ushort)1);                   // sounds
            lWriter.Write((ushort)lNames.Length);
            lWriter.Write((ushort)0);
            // Offsets: simple cues, complex cues, cue names, -, variation tables, -, wave bank names, cue name
            // hash table, hash values, sounds.
            long lOffsets = lWriter.BaseStream.Position;
            for (int i = 0; i < 10; i++)
            {
                lWriter.Write(0);
            }

            // The sound: flags simple (byte), category 0 (UInt16), volume 0 dB (byte), pitch 0 (Int16), priority
            // (byte), filter (UInt16), track 0 (UInt16) of wave bank 0 (byte).
            long lSound = lWriter.BaseStream.Position;
            Patch(lWriter, lOffsets + 36, lSound);
            lWriter.Write(new byte[] { 0, 0, 0, 0xb4, 0, 0, 0, 0, 0, 0, 0, 0 });

            // The simple cues: flags, the sound's offset.
            Patch(lWriter, lOffsets, lWriter.BaseStream.Position);
            for (int i = 0; i < someCueNames.Count; i++)
            {
                lWriter.Write((byte)0);
                lWriter.Write((uint)lSound);
            }

            Patch(lWriter, lOffsets + 8, lWriter.BaseStream.Position);
            lWriter.Write(lNames);
            Patch(lWriter, lOffsets + 24, lWriter.BaseStream.Position);
            WriteFixedName(lWriter, ourWaveBankName);
            return Bytes(lWriter);
        }
    }
}
