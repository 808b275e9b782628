/*
 * Holds a material's shader state as name/value lists, in an opaque set and a transparent set, and
 * writes that state into an XNA Effect before a surface is drawn. Activate chooses a technique,
 * either one of the four stored names picked by pass and instancing or a name the caller gives,
 * and then SetupOpaque or SetupTransparent copies textures, floats and Vector3 arrays into the
 * effect parameters by name. Each ID list pairs by index with its value list, so entry i of an ID
 * list names the parameter that receives entry i of the matching value list.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

namespace Nemesis3D
{
    /// <summary>
    /// Contains data for the shader effect of the mesh. Includes Input Parameters and Texture Samplers. Create with NemeBody. Also includes settings for decals.
    /// </summary>
    public class Material
    {
        /// <summary>
        /// Parameter names for the opaque textures; entry i names the parameter for
        /// myOpaqueTextureList[i], so this list needs at least as many entries as the texture list.
        /// </summary>
        public List<string> myOpaqueIDList;
        public Common.SharedTextureList<Texture2D> myOpaqueTextureList;
        /// <summary>
        /// Float parameter names, paired by index with myOpaqueParameterValueFloatList; the setup
        /// loop runs over this name list, so the value list must be at least as long.
        /// </summary>
        public List<string> myOpaqueParameterIDFloatList;
        public List<float> myOpaqueParameterValueFloatList;

        public List<string> myOpaqueArrayParameterIDList;
        public List<Vector3[]> myOpaqueArrayParameterValueList;

        /// <summary>
        /// Transparent counterparts of the opaque lists above, using the same index pairing.
        /// </summary>
        public List<string> myTransparentIDList;
        public Common.SharedTextureList<Texture2D> myTransparentTextureList;
        public List<string> myTransparentParameterIDFloatList;
        public List<float> myTransparentParameterValueFloatList;

        public List<string> myTransparentArrayParameterIDList;
        public List<Vector3[]> myTransparentArrayParameterValueList;
        /// <summary>
        /// Technique names that the first Activate overload looks up in Effect.Techniques; the
        /// constructor does not assign them.
        /// </summary>
        public string myOpaqueTechnique;
        public string myInstancedOpaqueTechnique;
        public string myTransparentTechnique;
        public string myInstancedTransparentTechnique;
        /// <summary>
        /// NormalRenderHelper draws a surface in its opaque pass only when myHasOpaqueData is set.
        /// </summary>
        public bool myHasOpaqueData;
        public bool myHasTransparentData;
        public bool myIsDecal;
        public int myDecalType;
        /// <summary>
        /// When this is set, NormalRenderHelper passes each instance's world matrix to the god-ray
        /// handler as a sky target.
        /// </summary>
        public bool myIsSky;
        public bool myHasSpecialPass;

        /// <summary>
        /// Setup the effect asset's values inside the effect properties
        /// </summary>
        /// <param name="aEffect">The effect asset</param>
        /// <param name="aIsOpaquePass">Activate opaque pass</param>
        /// <param name="aIsInstanced">Activate instanced rendering</param>
        public void Activate(Effect aEffect, bool aIsOpaquePass, bool aIsInstanced)
        {
            // Pass type and instancing together give four cases, each with its own technique name;
            // the parameters are written after the technique is chosen.
            if (aIsOpaquePass)
            {
                if (aIsInstanced)
                {
                    aEffect.CurrentTechnique = aEffect.Techniques[myInstancedOpaqueTechnique];
                }
                else
                {
                    aEffect.CurrentTechnique = aEffect.Techniques[myOpaqueTechnique];
                }
                SetupOpaque(aEffect);
            }
            else
            {
                if (aIsInstanced)
                {
                    aEffect.CurrentTechnique = aEffect.Techniques[myInstancedTransparentTechnique];
                }
                else
                {
                    aEffect.CurrentTechnique = aEffect.Techniques[myTransparentTechnique];
                }
                SetupTransparent(aEffect);
            }
        }

        /// <summary>
        /// Setup the Transparent pass
        /// </summary>
        /// <param name="aEffect">The current effect asset</param>
        void SetupTransparent(Effect aEffect)
        {
            // The loop bound is the texture count, not the ID count, so an ID with no texture is
            // skipped, but every texture needs an ID at the same index.
            for (int i = 0; i < myTransparentTextureList.Count; i++)
            {
                aEffect.Parameters[myTransparentIDList[i]].SetValue(myTransparentTextureList[i]);
            }

            for (int i = 0; i < myTransparentParameterIDFloatList.Count; i++)
            {
                aEffect.Parameters[myTransparentParameterIDFloatList[i]].SetValue(myTransparentParameterValueFloatList[i]);
            }

            for (int i = 0; i < myTransparentArrayParameterIDList.Count; i++)
            {
                aEffect.Parameters[myTransparentArrayParameterIDList[i]].SetValue(myTransparentArrayParameterValueList[i]);
            }

        }
        /// <summary>
        /// Setup the Opaque pass
        /// </summary>
        /// <param name="aEffect">The current effect asset</param>
        void SetupOpaque(Effect aEffect)
        {
            for (int i = 0; i < myOpaqueTextureList.Count; i++)
            {
                aEffect.Parameters[myOpaqueIDList[i]].SetValue(myOpaqueTextureList[i]);

            }

            for (int i = 0; i < myOpaqueParameterIDFloatList.Count; i++)
            {
                aEffect.Parameters[myOpaqueParameterIDFloatList[i]].SetValue(myOpaqueParameterValueFloatList[i]);
            }

            for (int i = 0; i < myOpaqueArrayParameterIDList.Count; i++)
            {
                aEffect.Parameters[myOpaqueArrayParameterIDList[i]].SetValue(myOpaqueArrayParameterValueList[i]);
            }
        }

        /// <summary>
        /// Setup the effect asset's values inside the effect properties
        /// </summary>
        /// <param name="aEffect">The effect asset</param>
        /// <param name="aTechnique">The Technique for the Pass</param>
        /// <param name="aIsOpaquePass">Activate opaque pass</param>
        public void Activate(Effect aEffect, string aTechnique, bool aIsOpaquePass)
        {
            // The caller supplies the technique here, so the four stored technique names and the
            // instancing choice play no part; only the choice of parameter set depends on
            // aIsOpaquePass.
            aEffect.CurrentTechnique = aEffect.Techniques[aTechnique];
            if (aIsOpaquePass)
            {
                SetupOpaque(aEffect);
            }
            else
            {
                SetupTransparent(aEffect);
            }
        }
        /// <summary>
        /// Initialise the instance
        /// </summary>
        public Material()
        {
            // Every list starts empty, so the setup loops set nothing until the lists are filled;
            // myHasOpaqueData and myHasTransparentData stay false by default.
            myIsSky = false;
            myTransparentIDList = new List<string>();
            myTransparentTextureList = new Common.SharedTextureList<Texture2D>();

            myOpaqueIDList = new List<string>();
            myOpaqueTextureList = new Common.SharedTextureList<Texture2D>();
            myOpaqueParameterIDFloatList = new List<string>();
            myOpaqueParameterValueFloatList = new List<float>();

            myTransparentParameterIDFloatList = new List<string>();
            myTransparentParameterValueFloatList = new List<float>();

            myOpaqueArrayParameterIDList = new List<string>();
            myOpaqueArrayParameterValueList = new List<Vector3[]>();

            myTransparentArrayParameterIDList = new List<string>();
            myTransparentArrayParameterValueList = new List<Vector3[]>();

            myIsDecal = false;
            myDecalType = 0;
        }
    }
}
