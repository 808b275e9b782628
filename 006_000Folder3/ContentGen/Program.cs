// ContentGen: writes the placeholder content that the MonoGame content builder can't make here, as .xnb files
// that MonoGame's runtime readers load: effects (MGFX, OpenGL), colour-grading LUTs (Texture3D), cube maps
// (TextureCube), the stand-in videos and the songs; and the XACT sound files, into content/Audio beside the content
// folder. It reads plain manifests (effects.txt, textures.txt, videos.txt, sounds.txt) from the manifest folder.
//
//     dotnet run --project 006_000Folder3/ContentGen -- <manifest folder> <content folder>
using System;
using System.Collections.Generic;
using System.IO;

namespace ContentGen
{
    public static class Program
    {
        /// <summary>
        /// Exit code 2 means wrong arguments, 1 a manifest error with its message on standard
        /// error, 0 success. Each manifest is optional, but at least one must exist. Only
        /// ManifestException is caught; any other exception leaves Main unhandled.
        /// </summary>
        public static int Main(string[] someArgs)
        {
            if (someArgs.Length != 2)
            {
                Console.Error.WriteLine("usage: ContentGen <manifest folder> <content folder>");
                return 2;
            }
            string lManifestFolder = someArgs[0];
            string lContentFolder = someArgs[1];
            try
            {
                // Counts files written: one per effect name, one per texture or video line, two
                // per song (its .xnb and its .ogg) and three for the XACT output.
                int lCount = 0;
                bool lFoundManifest = false;

                string lEffects = Path.Combine(lManifestFolder, "effects.txt");
                if (File.Exists(lEffects))
                {
                    lFoundManifest = true;
                    foreach (EffectDescription lEffect in EffectManifest.Read(lEffects))
                    {
                        // EffectReader reads the byte count of the MGFX data, then the data.
                        byte[] lMgfx = MgfxWriter.Write(lEffect);
                        // Example: 1000 bytes of MGFX give a 1004-byte payload whose first four
                        // bytes hold 1000, laid out as BitConverter writes an Int32 on this
                        // machine.
                        byte[] lPayload = new byte[4 + lMgfx.Length];
                        BitConverter.GetBytes(lMgfx.Length).CopyTo(lPayload, 0);
                        lMgfx.CopyTo(lPayload, 4);
                        byte[] lXnb = XnbFile.Build(XnbFile.ourEffectReader, lPayload);
                        // Every name gets the same bytes, so an effect with two aliases is saved
                        // three times.
                        foreach (string lName in lEffect.myNames)
                        {
                            XnbFile.Save(lContentFolder, lName, lXnb);
                            lCount++;
                        }
                    }
                }

                // Both manifests share ManifestLine's format; in either file a line of kind
                // 'video' goes to VideoWriter and any other kind to TextureWriter.
                foreach (string lManifestName in new string[] { "textures.txt", "videos.txt" })
                {
                    string lManifest = Path.Combine(lManifestFolder, lManifestName);
                    if (File.Exists(lManifest))
                    {
                        lFoundManifest = true;
                        foreach (ManifestLine lLine in ManifestLine.ReadAll(lManifest))
                        {
                            XnbFile.Save(lContentFolder, lLine.myName, lLine.myKind == "video" ? VideoWriter.Build(lLine) : TextureWriter.Build(lLine));
                            lCount++;
                        }
                    }
                }

                string lSounds = Path.Combine(lManifestFolder, "sounds.txt");
                if (File.Exists(lSounds))
                {
                    lFoundManifest = true;
                    // Cue lines only gather names, in file order, for XactWriter; every other line
                    // goes to SongWriter.Save, which accepts only the kind 'song' and writes two
                    // files.
                    List<string> lCues = new List<string>();
                    foreach (ManifestLine lLine in ManifestLine.ReadAll(lSounds))
                    {
                        if (lLine.myKind != "cue")
                        {
                            SongWriter.Save(lContentFolder, lLine);
                            lCount += 2;
                        }
                        else if (lCues.Contains(lLine.myName))
                        {
                            throw new ManifestException(lLine.myWhere + ": cue '" + lLine.myName + "' is named twice");
                        }
                        else
                        {
                            lCues.Add(lLine.myName);
                        }
                    }
                    // AudioManager opens content/Audio/... in the program's folder, the one that holds the content.
                    string lProgramFolder = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(Path.GetFullPath(lContentFolder)));
                    // Example: content folder 'bin/Content/' becomes the full path of bin/Content;
                    // trimming the trailing separator first makes GetDirectoryName return bin
                    // rather than bin/Content itself, so the sound files go to bin/content/Audio.
                    XactWriter.Save(Path.Combine(lProgramFolder, "content", "Audio"), lCues);
                    lCount += 3;
                }

                // Finding no manifest is an error rather than an empty run, so a wrong manifest
                // folder gets reported.
                if (!lFoundManifest)
                {
                    throw new ManifestException(lManifestFolder + ": no effects.txt, textures.txt, videos.txt or sounds.txt");
                }
                Console.WriteLine("ContentGen: wrote " + lCount + " files into " + lContentFolder);
                return 0;
            }
            catch (ManifestException lException)
            {
                Console.Error.WriteLine("ContentGen: " + lException.Message);
                return 1;
            }
        }
    }

    /// <summary>
    /// The one exception type Main catches and turns into exit code 1; most messages begin with the
    /// 'file:line' where the problem was found.
    /// </summary>
    public class ManifestException : Exception
    {
        public ManifestException(string aMessage) : base(aMessage)
        {
        }
    }

    // One line of textures.txt or videos.txt: "<kind> <number>... : <asset name>".
    public class ManifestLine
    {
        public string myKind;
        /// <summary>
        /// The whole numbers between the kind and the colon, in order; their count is checked with
        /// ExpectNumbers, as SongWriter does.
        /// </summary>
        public int[] myNumbers;
        public string myName;
        /// <summary>
        /// The 'file:line' of the source line, used in error messages.
        /// </summary>
        public string myWhere;

        // The lines of a manifest that are neither empty nor comments, each with its "file:line".
        public static List<KeyValuePair<string, string>> ReadLines(string aPath)
        {
            List<KeyValuePair<string, string>> lLines = new List<KeyValuePair<string, string>>();
            string[] lText = File.ReadAllLines(aPath);
            for (int i = 0; i < lText.Length; i++)
            {
                string lLine = lText[i].Trim();
                if (lLine.Length > 0 && !lLine.StartsWith("#"))
                {
                    lLines.Add(new KeyValuePair<string, string>(aPath + ":" + (i + 1), lLine));
                }
            }
            return lLines;
        }

        /// <summary>
        /// Splits at the first colon only, so the asset name may hold further colons. Example:
        /// 'song 1500 : Music/Title' gives kind 'song', numbers [1500] and name 'Music/Title'; a
        /// line with no numbers before the colon gives an empty array.
        /// </summary>
        public static List<ManifestLine> ReadAll(string aPath)
        {
            List<ManifestLine> lLines = new List<ManifestLine>();
            foreach (KeyValuePair<string, string> lEntry in ManifestLine.ReadLines(aPath))
            {
                string lWhere = lEntry.Key;
                string lLine = lEntry.Value;
                int lColon = lLine.IndexOf(':');
                if (lColon < 0)
                {
                    throw new ManifestException(lWhere + ": expected '<kind> <numbers> : <asset name>'");
                }
                string[] lWords = lLine.Substring(0, lColon).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (lWords.Length == 0)
                {
                    throw new ManifestException(lWhere + ": no kind before ':'");
                }
                ManifestLine lItem = new ManifestLine();
                lItem.myKind = lWords[0];
                lItem.myNumbers = new int[lWords.Length - 1];
                for (int w = 1; w < lWords.Length; w++)
                {
                    if (!int.TryParse(lWords[w], out lItem.myNumbers[w - 1]))
                    {
                        throw new ManifestException(lWhere + ": '" + lWords[w] + "' is not a whole number");
                    }
                }
                lItem.myName = lLine.Substring(lColon + 1).Trim();
                lItem.myWhere = lWhere;
                if (lItem.myName.Length == 0)
                {
                    throw new ManifestException(lWhere + ": no asset name after ':'");
                }
                lLines.Add(lItem);
            }
            return lLines;
        }

        /// <summary>
        /// Requires exactly aCount numbers; aMeaning fills the message, so SongWriter's call gives
        /// "'song' takes &lt;milliseconds&gt;".
        /// </summary>
        public void ExpectNumbers(int aCount, string aMeaning)
        {
            if (myNumbers.Length != aCount)
            {
                throw new ManifestException(myWhere + ": '" + myKind + "' takes " + aMeaning);
            }
        }
    }
}
