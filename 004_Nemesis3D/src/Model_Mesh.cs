/*
 * Represents a renderable mesh: a vertex buffer, an index buffer and a list of surfaces, each with
 * a material and its own index and triangle range, all drawn with one Effect. Each new mesh takes
 * the next ID from a static counter and stores itself at that index in a static list. LoadEffects
 * must run before Render. It picks technique variants for the graphics level, builds the vertex
 * binding, loads the effect once, and registers the buffers and material textures with
 * Common.Root. Render then binds the buffers and draws each surface once per pass of the requested
 * technique.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Common;
using Nemesis3DCommon;


namespace Nemesis3D
{
    public class Model_Mesh
    {
        #region Fields

        [ContentSerializerIgnore] private const Int32 MaxShaderMatrices = 50;
        [ContentSerializerIgnore] private const Int32 MaxLightMatrices = 30;
        public String myEffectFile;
        /// <summary>
        /// Filled by LoadEffects and not serialized; Render needs it to be loaded.
        /// </summary>
        [ContentSerializerIgnore] public Effect myEffect = null;
        public Boolean myIsDecal = false;
        public Int32 myDecalType = -1;
        public Boolean myHasTransparentPasses = false;
        public Boolean myHasOpaquePasses = false;
        [ContentSerializerIgnore]
		public Boolean myIsInizialisedFlag = false;
		[ContentSerializerIgnore]
        public int myModelMeshID;
        [ContentSerializerIgnore]
		public static int myHiddenModelMeshCounter = 0;
        [ContentSerializerIgnore]
		public static System.Collections.Generic.List<Model_Mesh> ourModelMeshes = new System.Collections.Generic.List<Model_Mesh>();

        public VertexBufferWrapper myVertexData;
        public IndexBufferWrapper myIndexData;
        public List<Surface> mySurfaces;
        public bool myIsShadowCastingFlag;
        public bool myIsDrawnInMapFlag;
        #endregion

        #region Constructor

        public Model_Mesh()
        {
            mySurfaces = new List<Surface>();
            myModelMeshID = myHiddenModelMeshCounter++;
            // Pads the shared list with nulls until index myModelMeshID exists. For example, ID 3
            // with 1 entry adds 3 nulls.
            while (myModelMeshID >= ourModelMeshes.Count)
                ourModelMeshes.Add(null);
			
            ourModelMeshes[myModelMeshID] = this;
            myIsShadowCastingFlag = true;
            myIsDrawnInMapFlag = true;
        }

        #endregion

        #region Methods

        #region Effect loading

        public void LoadEffects()
        {
            // On Low or Medium, only surfaces whose opaque technique is exactly
            // "DepthNormalAlbedo" get the suffix, for example "DepthNormalAlbedoLow". The
            // instanced technique of the same surface gets the same suffix.
            if(Core.Instance.myGraphicsLevel == Core.GraphicsLevel.Low)
            {
                for(int i = 0; i < mySurfaces.Count;i++)
                {
                    if(mySurfaces[i].myMaterial.myOpaqueTechnique == "DepthNormalAlbedo")
                    {
                        mySurfaces[i].myMaterial.myOpaqueTechnique += "Low";
                        mySurfaces[i].myMaterial.myInstancedOpaqueTechnique += "Low";
                    }
                }
            }
            if(Core.Instance.myGraphicsLevel == Core.GraphicsLevel.Medium)
            {
                for(int i = 0; i < mySurfaces.Count;i++)
                {
                    if(mySurfaces[i].myMaterial.myOpaqueTechnique == "DepthNormalAlbedo")
                    {
                        mySurfaces[i].myMaterial.myOpaqueTechnique += "Medium";
                        mySurfaces[i].myMaterial.myInstancedOpaqueTechnique += "Medium";
                    }
                }
            }
			// The binding is rebuilt on every call, while the loading and registration below
			// happen only while myEffect is still null.
			myVertexData.myBinding = new VertexBufferBinding(myVertexData.myVertexBuffer);
            if (myEffect == null)
            {
                myEffect = Core.Instance.myContent.Load<Effect>(myEffectFile);
				Common.Root.Instance.AddIndexBufferTexture(this.myIndexData.myIndexBuffer);
				Common.Root.Instance.AddVertexBufferTexture(this.myVertexData.myVertexBuffer);
				for(int i=0;i<mySurfaces.Count;i++)
				{
					for(int j=0;j<mySurfaces[i].myMaterial.myOpaqueTextureList.Count;j++)
					{
						Common.Root.Instance.AddTexture(mySurfaces[i].myMaterial.myOpaqueTextureList[j]);
					}
					for(int j=0;j<mySurfaces[i].myMaterial.myTransparentTextureList.Count;j++)
					{
						Common.Root.Instance.AddTexture(mySurfaces[i].myMaterial.myTransparentTextureList[j]);
					}
				}
                Core.Instance.myEffectManager.GetWrapper(myEffect);
            }
        }

        #endregion

        #region Rendering
        public void Render(string aTechnique)
        {
            GraphicsDevice device = Core.Instance.myDevice;
            device.SetVertexBuffer(myVertexData.myVertexBuffer);
            device.Indices = myIndexData.myIndexBuffer;
            // The technique is looked up by name, so aTechnique must exist in the loaded effect.
            myEffect.CurrentTechnique = myEffect.Techniques[aTechnique];
            for (int i = 0; i < mySurfaces.Count; i++)
            {
                // Each surface activates its material for the technique before that surface's
                // passes are applied.
                mySurfaces[i].myMaterial.Activate(myEffect, aTechnique, true);
                foreach (EffectPass pass in myEffect.CurrentTechnique.Passes)
                {
                    pass.Apply();
                    // myVertexStart is the base vertex added to each index, and the vertex range
                    // is the whole buffer from 0.
                    device.DrawIndexedPrimitives(
                                    mySurfaces[i].myPrimitiveType,
                                    mySurfaces[i].myVertexStart, 0, myVertexData.myNrOfVertices,
                                    mySurfaces[i].myIndexStart, mySurfaces[i].myNrOfTriangles);
                }
            }
            
        }
        #endregion

        #region GetTriAndVertCount

        public void GetTriAndVertCount(out int aTriCount, out int aVertCount)
        {
            int vertCount = 0;
            int NumTri = 0;
            // The vertex count is the whole shared buffer, while triangles are summed over all
            // surfaces; for example, surfaces of 10 and 20 triangles give 30.
            vertCount = myVertexData.myNrOfVertices;
            for (int i = 0; i < mySurfaces.Count; ++i)
                NumTri += mySurfaces[i].myNrOfTriangles;
            aTriCount = NumTri;
            aVertCount = vertCount;

        }
        #endregion
        #endregion
    }
}
