/*
 * Pairs an index buffer with the count of indices stored alongside it.
 */
using Microsoft.Xna.Framework.Graphics;

namespace Nemesis3D
{
    public struct IndexBufferWrapper
    {
        public IndexBuffer myIndexBuffer;
        public int myNrOfIndices;
    }
}
