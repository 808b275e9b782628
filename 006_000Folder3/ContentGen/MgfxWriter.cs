// MgfxWriter: a placeholder effect in MonoGame's MGFX format (version 10, OpenGL profile), as Effect's reader
// takes it: header "MGFX", version, profile, effect key; constant buffers (none); shaders (one GLSL vertex
// and one fragment shader, used by every pass); parameters; techniques with their passes; "MGFX" again.
// The parameters belong to no constant buffer: SetValue keeps their values on the CPU side and Apply uploads
// nothing, so every kind of value can be set and read back, and every pass draws with the trivial shaders.
using System.IO;
using System.Text;

namespace ContentGen
{
    public static class MgfxWriter
    {
        const int ourVersion = 10;
        const int ourProfileOpenGL = 0;
        const int ourVertexShader = 0;
        const int ourPixelShader = 1;
        const byte ourUsagePosition = 0;

        // Position passes through as clip-space position, with MonoGame's usual posFixup lines at the end.
        const string ourVertexGlsl =
            "#ifdef GL_ES\n" +
            "precision highp float;\n" +
            "precision mediump int;\n" +
            "#endif\n" +
            "\n" +
            "uniform vec4 posFixup;\n" +
            "attribute vec4 vs_v0;\n" +
            "\n" +
            "void main()\n" +
            "{\n" +
            "\tgl_Position = vec4(vs_v0.xyz, 1.0);\n" +
            "\tgl_Position.y = gl_Position.y * posFixup.y;\n" +
            "\tgl_Position.xy += posFixup.zw * gl_Position.ww;\n" +
            "\tgl_Position.z = gl_Position.z * 2.0 - gl_Position.w;\n" +
            "}\n";

        // Transparent black: added or blended, it leaves the target as it was.
        const string ourPixelGlsl =
            "#ifdef GL_ES\n" +
            "precision mediump float;\n" +
            "precision mediump int;\n" +
            "#endif\n" +
            "\n" +
            "void main()\n" +
            "{\n" +
            "\tgl_FragColor = vec4(0.0, 0.0, 0.0, 0.0);\n" +
            "}\n";

        public static byte[] Write(EffectDescription aEffect)
        {
            MemoryStream lStream = new MemoryStream();
            BinaryWriter lWriter = new BinaryWriter(lStream, Encoding.UTF8);

            lWriter.Write(0);

            lWriter.Write(2);
            WriteShader(lWriter, true, ourVertexGlsl);
            WriteShader(lWriter, false, ourPixelGlsl);

            lWriter.Write(aEffect.myParameters.Count);
            foreach (ParameterDescription lParameter in aEffect.myParameters)
            {
                WriteParameter(lWriter, lParameter, lParameter.myName, lParameter.myElementCount);
            }

            lWriter.Write(aEffect.myTechniques.Count);
            foreach (TechniqueDescription lTechnique in aEffect.myTechniques)
            {
                lWriter.Write(lTechnique.myName);
                lWriter.Write(0);
                lWriter.Write(lTechnique.myPasses.Count);
                foreach (string lPass in lTechnique.myPasses)
                {
                    lWriter.Write(lPass);
                    lWriter.Write(0);
                    lWriter.Write(ourVertexShader);
                    lWriter.Write(ourPixelShader);
                    lWriter.Write(false);
                    lWriter.Write(false);
                    lWriter.Write(false);
                }
            }

            lWriter.Write(Encoding.ASCII.GetBytes("MGFX"));
            lWriter.Flush();
            byte[] lBody = lStream.ToArray();

            MemoryStream lResult = new MemoryStream();
            BinaryWriter lHeader = new BinaryWriter(lResult);
            lHeader.Write(Encoding.ASCII.GetBytes("MGFX"));
            lHeader.Write((byte)ourVersion);
            lHeader.Write((byte)ourProfileOpenGL);
            // The runtime caches effects by this key, so each different effect needs its own.
            lHeader.Write(Fnv1a(lBody));
            lHeader.Write(lBody);
            lHeader.Flush();
            return lResult.ToArray();
        }

        static void WriteShader(BinaryWriter aWriter, bool aIsVertex, string aGlsl)
        {
            byte[] lCode = Encoding.ASCII.GetBytes(aGlsl);
            aWriter.Write(aIsVertex);
            aWriter.Write(lCode.Length);
            aWriter.Write(lCode);
            aWriter.Write((byte)0);
            aWriter.Write((byte)0);
            if (aIsVertex)
            {
                aWriter.Write((byte)1);
                aWriter.Write("vs_v0");
                aWriter.Write(ourUsagePosition);
                aWriter.Write((byte)0);
                aWriter.Write((short)0);
            }
            else
            {
                aWriter.Write((byte)0);
            }
        }

        // A parameter; an array is written as its element count of unnamed elements, each with its own values.
        static void WriteParameter(BinaryWriter aWriter, ParameterDescription aParameter, string aName, int aElementCount)
        {
            aWriter.Write((byte)aParameter.myClass);
            aWriter.Write((byte)aParameter.myType);
            aWriter.Write(aName);
            aWriter.Write("");
            aWriter.Write(0);
            aWriter.Write((byte)aParameter.myRows);
            aWriter.Write((byte)aParameter.myColumns);

            aWriter.Write(aElementCount);
            for (int i = 0; i < aElementCount; i++)
            {
                WriteParameter(aWriter, aParameter, "", 0);
            }
            aWriter.Write(0);

            // On OpenGL the reader takes the values of every number type (bool and int too) as floats.
            if (aElementCount == 0 && aParameter.myClass != ParameterClass.Object)
            {
                for (int i = 0; i < aParameter.myRows * aParameter.myColumns; i++)
                {
                    aWriter.Write(0.0f);
                }
            }
        }

        static int Fnv1a(byte[] aBytes)
        {
            uint lHash = 2166136261;
            foreach (byte lByte in aBytes)
            {
                lHash = (lHash ^ lByte) * 16777619;
            }
            return (int)lHash;
        }
    }
}
