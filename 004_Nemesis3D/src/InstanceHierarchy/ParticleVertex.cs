/*
 * Fixes the memory layout of one particle vertex, so the GPU reads each field at its own byte
 * offset.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Graphics.PackedVector;

namespace Nemesis3D.InstanceHierarchy
{
    /// <summary>
    /// Custom vertex declaration for drawing particle point sprites.
    /// </summary>
    struct ParticleVertex
    {
        public const int SizeInBytes = 36;
        public Short2 Corner;
        public Vector3 Position;
        public Vector3 Velocity;
        public Color Random;
        public float Time;

        /// <summary>
        /// Offsets follow field order: Corner at 0 (4 bytes), Position at 4, Velocity at 16, Random
        /// at 28 and Time at 32, ending at 36, which is SizeInBytes. Velocity reaches the shader as
        /// Normal0 and Time as TexCoord0, so reordering fields means changing both lists.
        /// </summary>
        public static readonly VertexDeclaration VertexDeclaration = new VertexDeclaration
        (
            new VertexElement(0, VertexElementFormat.Short2, VertexElementUsage.Position, 0),
            new VertexElement(4, VertexElementFormat.Vector3, VertexElementUsage.Position, 1),
            new VertexElement(16, VertexElementFormat.Vector3, VertexElementUsage.Normal, 0),
            new VertexElement(28, VertexElementFormat.Color, VertexElementUsage.Color, 0),
            new VertexElement(32, VertexElementFormat.Single, VertexElementUsage.TextureCoordinate, 0)
        );
    }
}
