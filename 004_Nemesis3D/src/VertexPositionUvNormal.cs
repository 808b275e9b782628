/*
 * Defines vertex structs for custom vertex buffers, each with a VertexElement array that tells the
 * graphics device where every field sits. Sequential layout keeps the fields in declared order, so
 * the byte offsets in each array follow the field sizes: 12 bytes for a Vector3 and 8 for a
 * Vector2. Struct and array must change together. Adding, removing or reordering a field without
 * updating the offsets makes the device read the wrong bytes.
 */
using System.Runtime.InteropServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Nemesis3D
{
    /// <summary>
    /// Represents standard vertex type with position, UV-coordinate and normals
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct VertexPositionUvNormalTerrain
    {
        public Vector3 Position;
        public Vector2 TextureCoordinate;
        public Vector3 Normal;
        /// <summary>
        /// Four bytes, described below as Byte4 in texture coordinate set 1, so the shader reads
        /// them as four separate byte components.
        /// </summary>
        public uint TextureWeights;

        /// <summary>
        /// Offsets 0, 12, 20 and 32 follow from 12 bytes of position, 8 of UV and 12 of normal; the
        /// uint ends at byte 36, the size of one vertex.
        /// </summary>
        public static VertexElement[] VertexElements = new VertexElement[]
        {
            new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Position, 0),
            new VertexElement(12, VertexElementFormat.Vector2, VertexElementUsage.TextureCoordinate, 0),
            new VertexElement(20, VertexElementFormat.Vector3, VertexElementUsage.Normal, 0),
            new VertexElement(32, VertexElementFormat.Byte4, VertexElementUsage.TextureCoordinate,1)
        };
    }
    /// <summary>
    /// Represents standard vertex type with position, UV-coordinate and normals
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct VertexPositionUvNormal
    {
        public Vector3 Position;
        public Vector2 TextureCoordinate;
        public Vector3 Normal;

        /// <summary>
        /// Same first three elements as the terrain vertex, giving a 32-byte vertex.
        /// </summary>
        public static VertexElement[] VertexElements = new VertexElement[]
        {
            new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Position, 0),
            new VertexElement(12, VertexElementFormat.Vector2, VertexElementUsage.TextureCoordinate, 0),
            new VertexElement(20, VertexElementFormat.Vector3, VertexElementUsage.Normal, 0)
        };
    }
    /// <summary>
    /// Represents vertex type with position, UV-coordinate, normals and tangents
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct VertexPositionUvNormalTangent
    {
        public Vector3 Position;
        public Vector2 TextureCoordinate;
        public Vector3 Normal;
        public Vector3 Tangent;

        /// <summary>
        /// The tangent starts at 32, after position, UV and normal, giving a 44-byte vertex.
        /// </summary>
        public static VertexElement[] VertexElements = new VertexElement[]
        {
            new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Position, 0),
            new VertexElement(12, VertexElementFormat.Vector2, VertexElementUsage.TextureCoordinate, 0),
            new VertexElement(20, VertexElementFormat.Vector3, VertexElementUsage.Normal, 0),
            new VertexElement(32, VertexElementFormat.Vector3, VertexElementUsage.Tangent, 0),

        };
    }
    /// <summary>
    /// Used for instanced rendering
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct VertexPositionTextureIndex
    {
        public Vector3 myPosition;
        /// <summary>
        /// Declared below as a Vector3 texture coordinate at offset 12, making the vertex 24 bytes.
        /// </summary>
        public Vector3 myTexCoordAndCornerIndex;

        public static VertexElement[] VertexElements = new VertexElement[]
        {
            new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Position, 0),
            new VertexElement(12, VertexElementFormat.Vector3, VertexElementUsage.TextureCoordinate, 0),
        };
    }
    /// <summary>
    /// Simple position-only vertex
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct VertexPosition
    {
        public Vector3 Position;
        /// <summary>
        /// A single 12-byte position at offset 0.
        /// </summary>
        public static VertexElement[] VertexElements = new VertexElement[]
        {
            new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Position, 0)
        };
    }
}
