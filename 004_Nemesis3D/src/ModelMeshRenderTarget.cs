using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Common;

namespace Nemesis3D
{
    /// <summary>
    /// Represents a proper data structure for <see cref="T:ModelStruct"/> instances.
    /// </summary>
    public struct ModelStruct
    {
        /// <summary>
        /// Represents the data structured <see cref="T:ModelStruct"/> instance.
        /// </summary>
        public Matrix myMatrix;

        /// <summary>
        /// Represents the tint color of the <see cref="T:ModelStruct"/> instance.
        /// </summary>
        public Vector4 myTint;

        /// <summary>
        /// Represents the substance tinting amount, as in how much of the tint vector will be projected onto the diffuse color
        /// of the model mesh.
        /// </summary>
        public float mySubstanceTint;

        /// <summary>
        /// Creates a <see cref="T:ModelStruct"/> instance.
        /// </summary>
        /// <param name="aMatrix">Matrix representing the transform of the <see cref="T:ModelStruct"/>.</param>
        /// <param name="aTint">Tint color of the <see cref="T:ModelStruct"/>.</param>
        public ModelStruct(ref Matrix aMatrix, ref Vector4 aTint, float aSubstanceHint)
        {
            myMatrix = aMatrix;
            myTint = aTint;
            mySubstanceTint = aSubstanceHint;
        }
    }


    /// <summary>
    /// A custom structure containing a matrix which describes the transform information
    /// of the decal and holds the geometry and another struct which contains the inverse
    /// matrix used for scene object depth work and reprojection techniques.
    /// </summary>
    public struct DecalStruct
    {
        public Matrix myMatrix;
        public Matrix myInverseMatrix;
        public Vector4 myTint;

        /// <summary>
        /// Constructs a decal structure instance with a matrix, a custom inverse transformation matrix
        /// for use in projection and decal transformations, and a tint.
        /// </summary>
        /// <param name="aMatrix">Matrix used to transform the decal.</param>
        /// <param name="aInverseMatrix">Matrix transforming the scene position to decal object space.</param>
        /// <param name="aTint">Color tint of the decal.</param>
        public DecalStruct(ref Matrix aMatrix, ref Matrix aInverseMatrix, ref Vector4 aTint)
        {
            myMatrix = aMatrix;
            myInverseMatrix = aInverseMatrix;
            myTint = aTint;
        }
    };

    /// <summary>
    /// A render target for rendering all instances of a single mesh.
    /// </summary>
    public class ModelMeshRenderTarget
    {
        public static VertexDeclaration myInstancedVertexDeclaration;
        public static VertexDeclaration myInstancedDecalVertexDeclaration;

        private bool isDirty = false;

        public ListArray<ModelStruct> myInstanceData;
        public ListArray<DecalStruct> myDecalData;

        public Model_Mesh myModelMesh;

        public EffectWrapper myEffect;

        static ModelMeshRenderTarget()
        {
            // This layout must match ModelStruct field order, since instance arrays are uploaded
            // raw. The matrix is four 16-byte rows at 0 to 48, the tint is at 64 and the substance
            // tint at 80, 84 bytes per instance.
            VertexElement[] elements = new VertexElement[]
            {
                new VertexElement(0, VertexElementFormat.Vector4, VertexElementUsage.BlendWeight, 0),
                new VertexElement(16, VertexElementFormat.Vector4, VertexElementUsage.BlendWeight, 1),
                new VertexElement(32, VertexElementFormat.Vector4, VertexElementUsage.BlendWeight, 2),
                new VertexElement(48, VertexElementFormat.Vector4, VertexElementUsage.BlendWeight, 3),
                new VertexElement(64, VertexElementFormat.Vector4, VertexElementUsage.Color, 0),
                new VertexElement(80, VertexElementFormat.Single, VertexElementUsage.Color, 1),
            };

            myInstancedVertexDeclaration = new VertexDeclaration(elements);



            // Matches DecalStruct: two matrices as eight rows (128 bytes), then the tint at 128,
            // 144 bytes per decal.
            VertexElement[] decalElements = new VertexElement[]
            {
                new VertexElement(0, VertexElementFormat.Vector4, VertexElementUsage.BlendWeight, 0),
                new VertexElement(16, VertexElementFormat.Vector4, VertexElementUsage.BlendWeight, 1),
                new VertexElement(32, VertexElementFormat.Vector4, VertexElementUsage.BlendWeight, 2),
                new VertexElement(48, VertexElementFormat.Vector4, VertexElementUsage.BlendWeight, 3),
                new VertexElement(64, VertexElementFormat.Vector4, VertexElementUsage.BlendWeight, 4),
                new VertexElement(80, VertexElementFormat.Vector4, VertexElementUsage.BlendWeight, 5),
                new VertexElement(96, VertexElementFormat.Vector4, VertexElementUsage.BlendWeight, 6),
                new VertexElement(112, VertexElementFormat.Vector4, VertexElementUsage.BlendWeight, 7),
                new VertexElement(128, VertexElementFormat.Vector4, VertexElementUsage.Color, 8),
            };

            myInstancedDecalVertexDeclaration = new VertexDeclaration(decalElements);
        }

        public ModelMeshRenderTarget(int aMesh)
        {
            // IDs at or beyond the registered mesh list leave myModelMesh null. The slot is then
            // marked dirty and gets its list later in SetModelMesh.
            if (aMesh < Model_Mesh.ourModelMeshes.Count)
            {
            myModelMesh = Model_Mesh.ourModelMeshes[aMesh];
            }

            if (myModelMesh != null)
            {
                // A slot holds only the list for its mesh kind: decal data for decal meshes,
                // instance data otherwise.
                if (myModelMesh.myIsDecal == true) myDecalData = new ListArray<DecalStruct>();
                else myInstanceData = new ListArray<ModelStruct>();
            }
            else
            {
                this.isDirty = true;
            }

            // The mesh only chooses the list. It is cleared so DynamicModelRenderTarget treats the
            // slot as unregistered until SetModelMesh.
            this.myModelMesh = null;
        }

        /// <summary>
        /// Adds a new instance to the modelmesh render target
        /// </summary>
        /// <param name="aMatrix">Transform matrix of this instance</param>
        /// <param name="aTint">Color tint of this instance</param>
        public void AddInstance(ref Matrix aMatrix, ref Vector4 aTint, float aSubstanceHint)
        {
            // Valid only for non-decal slots that have been through SetModelMesh. Otherwise
            // myInstanceData is null.
            myInstanceData.Add(new ModelStruct(ref aMatrix, ref aTint, aSubstanceHint));

        }

        /// <summary>
        /// Adds a new instance to the decal render target
        /// </summary>
        /// <param name="aMatrix">Transform matrix of this instance</param>
        /// <param name="aTint">Color tint of this instance</param>
        public void AddDecal(ref Matrix aMatrix, ref Matrix aInverseMatrix, ref Vector4 aTint)
        {
            // Valid only for decal slots that have been through SetModelMesh. Otherwise
            // myDecalData is null.
            myDecalData.Add(new DecalStruct(ref aMatrix, ref aInverseMatrix, ref aTint));
        }

        /// <summary>
        /// Clear all non-permamens instances from the rendertarget
        /// </summary>
        public void Clear()
        {
            // Either list may be null, as a slot holds at most one of them.
            if (myInstanceData != null)
            {
                myInstanceData.Clear();
            }
            if (myDecalData != null)
            {
                myDecalData.Clear();
            }
        }

        /// <summary>
        /// Sets the modelmesh that should be used for rendering
        /// </summary>
        /// <param name="aMesh">ModelMesh to use for rendering</param>
        public void SetModelMesh(Model_Mesh aMesh, EffectWrapper aEffect)
        {
            myModelMesh = aMesh;
            myEffect = aEffect;
            // Only slots built before their mesh existed allocate here. A slot built from a known
            // mesh keeps the list chosen in the constructor.
            if (isDirty == true)
            {
                if (aMesh != null)
                {
                    if (myModelMesh.myIsDecal == true) myDecalData = new ListArray<DecalStruct>();
                    else myInstanceData = new ListArray<ModelStruct>();
                    isDirty = false;
                }
                else
                {
                    // A dirty slot cannot choose a list without a mesh, so a null mesh is
                    // rejected.
                    throw new Exception("WTF");
                }
            }
        }
    }
}
