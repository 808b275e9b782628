using System;
using Microsoft.Xna.Framework.Graphics;

namespace Nemesis3D
{
    /// <summary>
    /// One draw range of a Model_Mesh: a run of primitives in the mesh's vertex and index buffers, drawn with one material.
    /// </summary>
    public class Surface
    {
        public Material myMaterial;
        public PrimitiveType myPrimitiveType;
        public Int32 myVertexStart;
        public Int32 myIndexStart;
        public Int32 myNrOfTriangles;
        public Int32 myIndexCount;

        /// <summary>
        /// The defaults describe an empty triangle-list range with no material. myMaterial stays
        /// null until a caller assigns one.
        /// </summary>
        public Surface()
        {
            myMaterial = null;
            myPrimitiveType = PrimitiveType.TriangleList;
            myVertexStart = 0;
            myIndexStart = 0;
            myNrOfTriangles = 0;
            myIndexCount = 0;
        }
    }
}
