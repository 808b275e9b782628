// EffectManifest: reads effects.txt, the list of placeholder effects with their parameters and techniques.
// The format is described at the top of effects.txt.
using System;
using System.Collections.Generic;
using System.IO;

namespace ContentGen
{
    // MonoGame's EffectParameterClass and EffectParameterType values, as written in MGFX.
    public enum ParameterClass
    {
        Scalar = 0,
        Vector = 1,
        Matrix = 2,
        /// <summary>
        /// Object is the class of every texture type; SetObject gives it zero rows and columns, and
        /// ParseParameter refuses arrays of it.
        /// </summary>
        Object = 3,
    }

    /// <summary>
    /// SetType picks one of these from a param's type word: Bool and Int32 from 'bool' and 'int',
    /// Single from any word beginning 'float', and the four texture values from 'texture',
    /// 'texture2D', 'texture3D' and 'textureCUBE'.
    /// </summary>
    public enum ParameterType
    {
        Bool = 1,
        Int32 = 2,
        Single = 3,
        Texture = 5,
        Texture2D = 7,
        Texture3D = 8,
        TextureCube = 9,
    }

    /// <summary>
    /// One param line after parsing. myTypeText keeps the type word as written, for AddParameter to
    /// compare; myElementCount is 0 for a single value and N for a name written with [N]; rows and
    /// columns are 1x1 for a scalar, 1xN for a vector, RxC for a matrix and 0x0 for a texture.
    /// </summary>
    public class ParameterDescription
    {
        public string myName;
        public string myTypeText;
        public ParameterClass myClass;
        public ParameterType myType;
        public int myRows;
        public int myColumns;
        public int myElementCount;
    }

    /// <summary>
    /// A technique's name and its pass names in manifest order; AddTechnique gives it one pass
    /// named P0 when the line lists none.
    /// </summary>
    public class TechniqueDescription
    {
        public string myName;
        public List<string> myPasses = new List<string>();
    }

    /// <summary>
    /// One effect with all its sets expanded. myNames starts with the effect's own name and then
    /// adds each alias. Parameters and techniques are unique by name and keep the order in which
    /// they were first met.
    /// </summary>
    public class EffectDescription
    {
        public List<string> myNames = new List<string>();
        public List<ParameterDescription> myParameters = new List<ParameterDescription>();
        public List<TechniqueDescription> myTechniques = new List<TechniqueDescription>();
    }

    public static class EffectManifest
    {
        // An effect or a set as written: its lines, in order, "use" lines unexpanded.
        class Block
        {
            /// <summary>
            /// myLines holds [keyword, rest of line] pairs and myWheres the matching 'file:line' at
            /// the same index; AddBlock reads both by one index, so they must grow together.
            /// </summary>
            public string myName;
            public bool myIsEffect;
            public List<string[]> myLines = new List<string[]>();
            public List<string> myWheres = new List<string>();
        }

        /// <summary>
        /// Two passes: the first groups each line under the effect or set header above it, and the
        /// second expands each effect, so a 'use' may name a set defined further down the file.
        /// Keywords inside a block are only checked when AddBlock expands it, so a set that no
        /// effect uses is never checked.
        /// </summary>
        public static List<EffectDescription> Read(string aPath)
        {
            List<Block> lBlocks = new List<Block>();
            Dictionary<string, Block> lSets = new Dictionary<string, Block>();
            Block lCurrent = null;
            foreach (KeyValuePair<string, string> lEntry in ManifestLine.ReadLines(aPath))
            {
                string lWhere = lEntry.Key;
                string lLine = lEntry.Value;
                // Splitting on whitespace into at most two pieces gives the keyword and the rest:
                // 'param float4x4 World' becomes 'param' and 'float4x4 World'. lWords is never
                // empty because ReadLines keeps only trimmed, non-empty lines.
                string[] lWords = lLine.Split((char[])null, 2, StringSplitOptions.RemoveEmptyEntries);
                string lRest = lWords.Length > 1 ? lWords[1].Trim() : "";
                if (lWords[0] == "effect" || lWords[0] == "set")
                {
                    if (lRest.Length == 0)
                    {
                        throw new ManifestException(lWhere + ": '" + lWords[0] + "' needs a name");
                    }
                    lCurrent = new Block();
                    lCurrent.myName = lRest;
                    lCurrent.myIsEffect = lWords[0] == "effect";
                    lBlocks.Add(lCurrent);
                    if (!lCurrent.myIsEffect)
                    {
                        // Set names must be unique because AddBlock finds a used set by its name
                        // in lSets.
                        if (lSets.ContainsKey(lRest))
                        {
                            throw new ManifestException(lWhere + ": set '" + lRest + "' is defined twice");
                        }
                        lSets[lRest] = lCurrent;
                    }
                    continue;
                }
                if (lCurrent == null)
                {
                    throw new ManifestException(lWhere + ": '" + lWords[0] + "' before any effect or set");
                }
                lCurrent.myLines.Add(new string[] { lWords[0], lRest });
                lCurrent.myWheres.Add(lWhere);
            }

            List<EffectDescription> lEffects = new List<EffectDescription>();
            foreach (Block lBlock in lBlocks)
            {
                // Sets yield nothing by themselves; they only add to the effects that use them.
                // Effects come out in file order.
                if (lBlock.myIsEffect)
                {
                    EffectDescription lEffect = new EffectDescription();
                    lEffect.myNames.Add(lBlock.myName);
                    AddBlock(lEffect, lBlock, lSets, new List<string>());
                    // Checked after expansion, so a technique that comes from a used set counts.
                    if (lEffect.myTechniques.Count == 0)
                    {
                        // The block keeps no location for its header line, so the message names
                        // only the file.
                        throw new ManifestException(aPath + ": effect '" + lBlock.myName + "' has no technique");
                    }
                    lEffects.Add(lEffect);
                }
            }
            return lEffects;
        }

        /// <summary>
        /// Applies a block's lines in order, recursing into a used set at the place of its 'use'
        /// line. aUsing is the chain of sets being expanded right now; a set leaves it when done,
        /// so the same set may be used twice in a row or through two other sets, and its repeated
        /// params and techniques are then merged by AddParameter and AddTechnique.
        /// </summary>
        static void AddBlock(EffectDescription aEffect, Block aBlock, Dictionary<string, Block> aSets, List<string> aUsing)
        {
            for (int i = 0; i < aBlock.myLines.Count; i++)
            {
                string lKeyword = aBlock.myLines[i][0];
                string lRest = aBlock.myLines[i][1];
                string lWhere = aBlock.myWheres[i];
                if (lKeyword == "param")
                {
                    AddParameter(aEffect, ParseParameter(lRest, lWhere), lWhere);
                }
                else if (lKeyword == "technique")
                {
                    AddTechnique(aEffect, lRest, lWhere);
                }
                else if (lKeyword == "use")
                {
                    Block lSet;
                    if (!aSets.TryGetValue(lRest, out lSet))
                    {
                        throw new ManifestException(lWhere + ": no set '" + lRest + "'");
                    }
                    // Example: set A uses B and B uses A; expanding A gives the chain [A], then
                    // [A, B], and B's 'use A' finds A already in it.
                    if (aUsing.Contains(lRest))
                    {
                        throw new ManifestException(lWhere + ": set '" + lRest + "' uses itself");
                    }
                    aUsing.Add(lRest);
                    AddBlock(aEffect, lSet, aSets, aUsing);
                    aUsing.Remove(lRest);
                }
                else if (lKeyword == "alias" && aBlock.myIsEffect)
                {
                    aEffect.myNames.Add(lRest);
                }
                else
                {
                    throw new ManifestException(lWhere + ": unknown line '" + lKeyword + "'");
                }
            }
        }

        /// <summary>
        /// The first definition of a name wins. A later one with the same type text and array
        /// length is dropped quietly, as when two used sets share a param; any other difference is
        /// an error. Types are compared as written, not by their parsed class.
        /// </summary>
        static void AddParameter(EffectDescription aEffect, ParameterDescription aParameter, string aWhere)
        {
            foreach (ParameterDescription lOld in aEffect.myParameters)
            {
                if (lOld.myName == aParameter.myName)
                {
                    if (lOld.myTypeText != aParameter.myTypeText || lOld.myElementCount != aParameter.myElementCount)
                    {
                        throw new ManifestException(aWhere + ": '" + aParameter.myName + "' comes again with another type");
                    }
                    return;
                }
            }
            aEffect.myParameters.Add(aParameter);
        }

        /// <summary>
        /// The first word names the technique and each further word a pass: 'Main P0 P1' gives
        /// technique Main with passes P0 and P1. A name already present is ignored whole, even if
        /// its pass list differs.
        /// </summary>
        static void AddTechnique(EffectDescription aEffect, string aText, string aWhere)
        {
            string[] lWords = aText.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (lWords.Length == 0)
            {
                throw new ManifestException(aWhere + ": 'technique' needs a name");
            }
            foreach (TechniqueDescription lOld in aEffect.myTechniques)
            {
                if (lOld.myName == lWords[0])
                {
                    return;
                }
            }
            TechniqueDescription lTechnique = new TechniqueDescription();
            lTechnique.myName = lWords[0];
            for (int i = 1; i < lWords.Length; i++)
            {
                lTechnique.myPasses.Add(lWords[i]);
            }
            if (lTechnique.myPasses.Count == 0)
            {
                lTechnique.myPasses.Add("P0");
            }
            aEffect.myTechniques.Add(lTechnique);
        }

        // "<type> <name>" or "<type> <name>[<count>]".
        static ParameterDescription ParseParameter(string aText, string aWhere)
        {
            // Type and name must be exactly two words, so 'float4 Color[4]' parses but 'float4
            // Color [4]' does not.
            string[] lWords = aText.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (lWords.Length != 2)
            {
                throw new ManifestException(aWhere + ": expected 'param <type> <name>'");
            }
            ParameterDescription lParameter = new ParameterDescription();
            lParameter.myTypeText = lWords[0];
            lParameter.myName = lWords[1];
            // Example: 'Lights[8]' gives the count text '8', an element count of 8 and the name
            // 'Lights'. 'Lights[8' fails the EndsWith test, 'Lights[]' fails the parse and
            // 'Lights[0]' fails the lower bound.
            int lBracket = lParameter.myName.IndexOf('[');
            if (lBracket >= 0)
            {
                string lCount = lParameter.myName.Substring(lBracket + 1).TrimEnd(']');
                if (!lParameter.myName.EndsWith("]") || !int.TryParse(lCount, out lParameter.myElementCount) || lParameter.myElementCount < 1)
                {
                    throw new ManifestException(aWhere + ": bad array length in '" + lParameter.myName + "'");
                }
                lParameter.myName = lParameter.myName.Substring(0, lBracket);
            }
            if (!SetType(lParameter, lParameter.myTypeText))
            {
                throw new ManifestException(aWhere + ": unknown type '" + lParameter.myTypeText + "'");
            }
            // This runs after SetType because the class is only known then.
            if (lParameter.myClass == ParameterClass.Object && lParameter.myElementCount > 0)
            {
                throw new ManifestException(aWhere + ": arrays of textures are not supported");
            }
            return lParameter;
        }

        /// <summary>
        /// The text after 'float' is the shape: 'float' alone is a scalar, 'float3' a vector,
        /// 'float4x4' a matrix. Any other word returns false and ParseParameter reports it.
        /// </summary>
        static bool SetType(ParameterDescription aParameter, string aType)
        {
            switch (aType)
            {
                case "texture":
                    return SetObject(aParameter, ParameterType.Texture);
                case "texture2D":
                    return SetObject(aParameter, ParameterType.Texture2D);
                case "texture3D":
                    return SetObject(aParameter, ParameterType.Texture3D);
                case "textureCUBE":
                    return SetObject(aParameter, ParameterType.TextureCube);
                case "bool":
                    return SetNumbers(aParameter, ParameterType.Bool, "");
                case "int":
                    return SetNumbers(aParameter, ParameterType.Int32, "");
            }
            if (aType.StartsWith("float"))
            {
                return SetNumbers(aParameter, ParameterType.Single, aType.Substring(5));
            }
            return false;
        }

        static bool SetObject(ParameterDescription aParameter, ParameterType aType)
        {
            aParameter.myClass = ParameterClass.Object;
            aParameter.myType = aType;
            // MgfxWriter writes default values only for classes other than Object, so these zeros
            // only fill the rows and columns bytes.
            aParameter.myRows = 0;
            aParameter.myColumns = 0;
            return true;
        }

        // aShape is "" (scalar), "N" (vector of N) or "RxC" (matrix), each from 1 to 4.
        static bool SetNumbers(ParameterDescription aParameter, ParameterType aType, string aShape)
        {
            // myType is set before the shape is checked; on a false return the caller throws, so
            // the half-filled description is not used. Example: shape '3x4' gives a Matrix of 3
            // rows and 4 columns, since '3' - '0' is 3, and MgfxWriter then writes 12 zero floats
            // for it. Shapes such as '5', '0' or '4x' return false.
            aParameter.myType = aType;
            if (aShape.Length == 0)
            {
                aParameter.myClass = ParameterClass.Scalar;
                aParameter.myRows = 1;
                aParameter.myColumns = 1;
                return true;
            }
            if (aShape.Length == 1 && aShape[0] >= '1' && aShape[0] <= '4')
            {
                aParameter.myClass = ParameterClass.Vector;
                aParameter.myRows = 1;
                aParameter.myColumns = aShape[0] - '0';
                return true;
            }
            if (aShape.Length == 3 && aShape[1] == 'x' && aShape[0] >= '1' && aShape[0] <= '4' && aShape[2] >= '1' && aShape[2] <= '4')
            {
                aParameter.myClass = ParameterClass.Matrix;
                aParameter.myRows = aShape[0] - '0';
                aParameter.myColumns = aShape[2] - '0';
                return true;
            }
            return false;
        }
    }
}
