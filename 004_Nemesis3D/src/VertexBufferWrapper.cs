/*
 * Pairs a vertex buffer with its vertex count; the content serializer skips myBinding.
 */
using Microsoft.Xna.Framework.Graphics;

namespace Nemesis3D
{
    public struct VertexBufferWrapper
    {
        public VertexBuffer myVertexBuffer;

        [Microsoft.Xna.Framework.Content.ContentSerializerIgnore]
        public VertexBufferBinding myBinding;
        public int myNrOfVertices;
    }
}
